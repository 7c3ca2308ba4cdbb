/*
 * Holds one reported spectrum block: edges, bin step and power values.
 */
namespace Rabbit.HackRF;

public class SweepData
{
	public ulong Low_edge;

	public ulong High_edge;

	public double Step;

	public float[] Powers;
}
