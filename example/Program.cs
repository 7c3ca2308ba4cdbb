/*
 * Parses the arguments into a SweepConfig after printing every unit, starts a sweep on the first
 * unit that is neither busy nor unable to sweep, and prints the strongest bin of each record it
 * receives. Main then blocks on an event that only StoppedCallback sets. A pool task waiting for a
 * console line is the only path that calls StopSweep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Rabbit.HackRF.Example;

/// <summary>
/// Lists the units that hackrf_info reports; given ranges "START:END" in MHz, sweeps them on the first
/// free unit that can sweep, until Enter is pressed or the tool ends after --sweeps N.
/// </summary>
public static class Program
{
	public static void Main(string[] args)
	{
		List<HackRFDevice> devices = HackRFDevice.GetAllDevice();
		foreach (HackRFDevice device in devices)
		{
			Console.WriteLine($"{device}: {device.DeviceVersion}, supports sweep: {device.IsSupportSweep}, needs update: {device.IsNeedToUpdate}");
		}
		SweepConfig config = new SweepConfig();
		// "--sweeps" takes the next argument through ++i. Any argument that is not a flag must be
		// START:END, or Split and uint.Parse throw.
		for (int i = 0; i < args.Length; i++)
		{
			if (args[i] == "--text")
			{
				config.BinaryData = false;
			}
			else if (args[i] == "--sweeps")
			{
				config.NumberSweeps = uint.Parse(args[++i]);
			}
			else
			{
				string[] range = args[i].Split(':');
				config.SweepRanges.Add(new SweepRange(uint.Parse(range[0]), uint.Parse(range[1])));
			}
		}
		// With no ranges the program only lists the units.
		if (config.SweepRanges.Count == 0)
		{
			return;
		}
		HackRFDevice free = devices.FirstOrDefault((HackRFDevice a) => !a.IsBusy && a.IsSupportSweep);
		if (free == null)
		{
			Console.WriteLine("No free device that supports sweeping.");
			return;
		}
		HackRFSweep sweep = HackRFSweep.Create(free.SerialNumber);
		ManualResetEventSlim stopped = new ManualResetEventSlim();
		sweep.SweepCallback = (ulong sweepNumber, SweepData data) =>
		{
			// Array.IndexOf finds the first bin holding the maximum. With Low_edge 900 MHz, a 1
			// MHz Step and peak 15, it prints 915.000 MHz.
			int peak = Array.IndexOf(data.Powers, data.Powers.Max());
			Console.WriteLine($"Sweep {sweepNumber}: {data.Low_edge / 1e6}-{data.High_edge / 1e6} MHz, strongest {(data.Low_edge + peak * data.Step) / 1e6:F3} MHz at {data.Powers[peak]:F1} dBm");
		};
		sweep.ErrorCallback = (object sender, Exception e) => Console.WriteLine(e.Message);
		sweep.StoppedCallback = (object sender, EventArgs e) => stopped.Set();
		sweep.StartSweep(config);
		Task.Run(() =>
		{
			// ReadLine returns null once input is closed, and then the sweep is not stopped here.
			if (Console.ReadLine() != null)
			{
				sweep.StopSweep();
			}
		});
		stopped.Wait();
	}
}
