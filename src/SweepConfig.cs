/*
 * Carries the options StartSweep turns into hackrf_sweep arguments, defaulting to FFTSize 20, LNA
 * gain 20, VGA gain 16 and binary output.
 */
using System.Collections.Generic;

namespace Rabbit.HackRF;

public class SweepConfig
{
	public List<SweepRange> SweepRanges { get; }

	public uint FFTSize { get; set; }
	public uint LNAGain { get; set; }
	public uint VGAGain { get; set; }
	public bool AmpEnable { get; set; }
	public bool AntPower { get; set; }
	public uint NumberSweeps { get; set; }
	public bool BinaryData { get; set; }
	public float GainOffset { get; set; }

	public SweepConfig()
	{
		SweepRanges = new List<SweepRange>();
		FFTSize = 20u;
		LNAGain = 20u;
		VGAGain = 16u;
		BinaryData = true;
	}
}

/// <summary>
/// Values are in MHz, and StartSweep requires start below end.
/// </summary>
public class SweepRange(uint start, uint end)
{
	public uint StartFrequencyInMhz { get; set; } = start;
	public uint EndFrequencyInMhz { get; set; } = end;
}
