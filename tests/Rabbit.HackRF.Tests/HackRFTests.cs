/*
 * Each test sets HACKRF_STUB_* variables to describe the boards and, where needed, a carrier
 * frequency, then checks the units and records that the library returns. Recorder starts a sweep
 * on a worker task, copies each record and counts errors and stops. It waits on Stopped, which
 * only StoppedCallback sets. StartAndCatch installs RecordingContext around StartSweep, so an
 * exception thrown before sweeping is captured rather than lost. The variables are process-wide,
 * so each test overwrites what the previous one set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The tests set the HACKRF_STUB_* variables that the stand-in tools inherit, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rabbit.HackRF.Tests;

/// <summary>
/// Runs the library against the stand-in tools in stubs/, which must come first on PATH.
/// </summary>
public class HackRFTests
{
	private const string Serial = "0000000000000000457863c8234e925f";

	private const string OldSerial = "00000000000000001234567812345678";

	[Fact]
	public async Task ListsEachUnitWithItsState()
	{
		// Units are space-separated "serial@version" entries. A bare "busy" entry gives a unit
		// with no serial number, so its SerialNumber is null.
		Environment.SetEnvironmentVariable("HACKRF_STUB_BOARDS", $"{Serial}@1.08 {OldSerial}@1.04 busy");
		List<HackRFDevice> devices = await HackRFDevice.GetAllDeviceAsync();
		Assert.Equal(new[] { 0, 1, 2 }, devices.Select((HackRFDevice d) => d.Index));
		Assert.Equal(new[] { Serial, OldSerial, null }, devices.Select((HackRFDevice d) => d.SerialNumber));
		Assert.Equal(new[] { false, false, true }, devices.Select((HackRFDevice d) => d.IsBusy));
		Assert.Equal(new[] { true, false, false }, devices.Select((HackRFDevice d) => d.IsSupportSweep));
		Assert.Equal(new[] { false, true, false }, devices.Select((HackRFDevice d) => d.IsNeedToUpdate));
		Assert.Equal(new[] { $"Device: 0 ({Serial})", $"Device: 1 ({OldSerial})", "The device is busy. Device: 2" }, devices.Select((HackRFDevice d) => d.ToString()));
	}

	[Fact]
	public void ListsNothingWithoutUnits()
	{
		// An empty value would remove the variable, which the tool reads as one default unit.
		Environment.SetEnvironmentVariable("HACKRF_STUB_BOARDS", " ");
		Assert.Empty(HackRFDevice.GetAllDevice());
	}

	[Fact]
	public void BinarySweepDeliversCorrectedSpectraPerSweep()
	{
		Environment.SetEnvironmentVariable("HACKRF_STUB_BOARDS", $"{Serial}@1.08");
		Environment.SetEnvironmentVariable("HACKRF_STUB_CARRIER_HZ", "915300000");
		SweepConfig config = new SweepConfig { NumberSweeps = 2, GainOffset = 1.5f };
		config.SweepRanges.Add(new SweepRange(2400, 2420));
		config.SweepRanges.Add(new SweepRange(900, 930));
		Recorder run = Recorder.Sweep(HackRFDevice.GetAllDevice().Single().SerialNumber, config);
		// Each pass yields three records: one for 2400-2420 and two for 900-930, which start at
		// 900 and 920. The first pass is numbered 0 and the second 1.
		Assert.Equal(new ulong[] { 0, 0, 0, 1, 1, 1 }, run.Numbers);
		Assert.Equal(new ulong[] { 2400, 900, 920, 2400, 900, 920 }, run.Data.Select((SweepData d) => d.Low_edge / 1000000));
		Assert.All(run.Data, (SweepData d) => Assert.Equal(d.Low_edge + 20000000, d.High_edge));
		// 20 bins of 1 MHz from 900 MHz: the carrier at 915.3 MHz lies in bin 15.
		float[] powers = run.Data[4].Powers;
		// GainOffset is added to every bin: the carrier gives -30 + 1.5 = -28.5 and every other
		// bin gives -90 + 1.5 = -88.5.
		Assert.Equal(-30f + 1.5f, powers[15], 3);
		Assert.All(powers.Where((float p, int i) => i != 15), (float p) => Assert.Equal(-90f + 1.5f, p, 3));
		// A sweep that ends after NumberSweeps still gives exactly one ErrorCallback and one
		// StoppedCallback.
		Assert.Equal(1, run.Errors);
		Assert.Equal(1, run.Stops);
	}

	[Fact]
	public void StopSweepEndsAnEndlessSweep()
	{
		// A null serial is passed to Create here.
		Environment.SetEnvironmentVariable("HACKRF_STUB_BOARDS", null);
		SweepConfig config = new SweepConfig();
		config.SweepRanges.Add(new SweepRange(100, 200));
		Recorder run = new Recorder();
		HackRFSweep sweep = run.Start(null, config);
		// StartSweep gives its caller back while the binary sweep goes on.
		Assert.True(run.Worker.Wait(5000));
		// The test waits up to 5 s for the first record, so it can show the sweep is still running
		// before it is stopped.
		Assert.True(SpinWait.SpinUntil(() => run.Data.Count > 0, 5000));
		Assert.False(run.Stopped.IsSet);
		sweep.StopSweep();
		// IsSet is checked without waiting, so StopSweep must not return until StoppedCallback has
		// run.
		Assert.True(run.Stopped.IsSet);
	}

	[Fact]
	public void StartSweepRejectsInvalidConfigs()
	{
		SweepConfig valid = new SweepConfig();
		valid.SweepRanges.Add(new SweepRange(2400, 2500));
		SweepConfig zeroWidth = new SweepConfig();
		zeroWidth.SweepRanges.Add(new SweepRange(2400, 2400));
		// The rejected cases are, in order: no ranges, a zero-width range, no SweepCallback, and a
		// serial with extra argument text appended.
		Assert.IsType<ArgumentException>(StartAndCatch(Serial, new SweepConfig(), true));
		Assert.IsType<ArgumentException>(StartAndCatch(Serial, zeroWidth, true));
		Assert.IsType<ArgumentException>(StartAndCatch(Serial, valid, false));
		Assert.IsType<ArgumentException>(StartAndCatch(Serial + " -N", valid, true));
	}

	[Fact]
	public void FftSizeIsPaddedForTheTool()
	{
		Environment.SetEnvironmentVariable("HACKRF_STUB_BOARDS", null);
		SweepConfig config = new SweepConfig { FFTSize = 24, NumberSweeps = 1 };
		config.SweepRanges.Add(new SweepRange(2400, 2440));
		Recorder run = Recorder.Sweep(null, config);
		// StartSweep writes the padded size back into the caller's config. The 40 MHz range
		// arrives as two records of 28 bins each.
		Assert.Equal(28u, config.FFTSize);
		Assert.Equal(2, run.Data.Count);
		Assert.All(run.Data, (SweepData d) => Assert.Equal(28, d.Powers.Length));
	}

	[Fact]
	public void UnknownSerialReportsAnErrorAndStops()
	{
		Environment.SetEnvironmentVariable("HACKRF_STUB_BOARDS", $"{Serial}@1.08");
		SweepConfig config = new SweepConfig();
		config.SweepRanges.Add(new SweepRange(2400, 2440));
		// A serial that matches no unit yields no records but still one error and one stop.
		Recorder run = Recorder.Sweep(OldSerial, config);
		Assert.Empty(run.Data);
		Assert.Equal(1, run.Errors);
		Assert.Equal(1, run.Stops);
	}

	[Fact]
	public void TextSweepDeliversEachRecordAndEndsWithTheTool()
	{
		Environment.SetEnvironmentVariable("HACKRF_STUB_BOARDS", $"{Serial}@1.08");
		Environment.SetEnvironmentVariable("HACKRF_STUB_CARRIER_HZ", "2427300000");
		SweepConfig config = new SweepConfig { BinaryData = false, NumberSweeps = 1 };
		config.SweepRanges.Add(new SweepRange(2400, 2440));
		Recorder run = Recorder.Sweep(HackRFDevice.GetAllDevice().Single().SerialNumber, config);
		// Text records are 5 MHz wide and arrive in the interleaved order 2400, 2410, 2405, 2415,
		// so index 6 is the record from 2425 MHz.
		Assert.Equal(new ulong[] { 2400, 2410, 2405, 2415, 2420, 2430, 2425, 2435 }, run.Data.Select((SweepData d) => d.Low_edge / 1000000));
		Assert.All(run.Data, (SweepData d) => Assert.Equal(d.Low_edge + 5000000, d.High_edge));
		Assert.All(run.Data, (SweepData d) => Assert.Equal(5, d.Powers.Length));
		// The record from 2425 MHz has 1 MHz bins, the carrier in bin 2 at the tool's level -30 + 20 + 16 - 26.
		Assert.Equal(new[] { -80f, -80f, -20f, -80f, -80f }, run.Data[6].Powers);
		Assert.Equal(1, run.Errors);
		Assert.Equal(1, run.Stops);
	}

	/// <summary>
	/// StartSweep is async void: what it throws before sweeping is posted to the caller's context,
	/// and running that post rethrows it.
	/// </summary>
	private static Exception StartAndCatch(string serial, SweepConfig config, bool withCallback)
	{
		HackRFSweep sweep = HackRFSweep.Create(serial);
		if (withCallback)
		{
			sweep.SweepCallback = (ulong sweepNumber, SweepData data) => { };
		}
		RecordingContext context = new RecordingContext();
		SynchronizationContext previous = SynchronizationContext.Current;
		// The finally block restores the previous context even if StartSweep throws synchronously,
		// so later code on this thread does not post into the recorder.
		SynchronizationContext.SetSynchronizationContext(context);
		try
		{
			sweep.StartSweep(config);
		}
		finally
		{
			SynchronizationContext.SetSynchronizationContext(previous);
		}
		(SendOrPostCallback callback, object state) = Assert.Single(context.Posted);
		return Record.Exception(() => callback(state));
	}

	private sealed class RecordingContext : SynchronizationContext
	{
		public readonly List<(SendOrPostCallback, object)> Posted = new List<(SendOrPostCallback, object)>();

		/// <summary>
		/// Posts are stored and never run, so the exception surfaces only when StartAndCatch
		/// invokes the callback.
		/// </summary>
		public override void Post(SendOrPostCallback d, object state)
		{
			Posted.Add((d, state));
		}
	}

	/// <summary>
	/// Runs StartSweep on a worker and keeps a copy of each SweepData, since the library reuses it.
	/// </summary>
	private sealed class Recorder
	{
		/// <summary>
		/// Numbers and Data grow together, so the same index pairs a sweep number with its record.
		/// </summary>
		public readonly List<ulong> Numbers = new List<ulong>();
		public readonly List<SweepData> Data = new List<SweepData>();
		public readonly ManualResetEventSlim Stopped = new ManualResetEventSlim();
		/// <summary>
		/// Errors and Stops are raised through Interlocked because the callbacks may run on threads
		/// other than the test's.
		/// </summary>
		public int Errors;
		public int Stops;
		/// <summary>
		/// Worker completes when StartSweep returns control to its caller, not when the sweep ends.
		/// </summary>
		public Task Worker;

		public static Recorder Sweep(string serial, SweepConfig config)
		{
			Recorder run = new Recorder();
			run.Start(serial, config);
			// The run fails after 5 s if the sweep never reports that it stopped.
			Assert.True(run.Stopped.Wait(5000), "StoppedCallback did not fire");
			return run;
		}

		public HackRFSweep Start(string serial, SweepConfig config)
		{
			HackRFSweep sweep = HackRFSweep.Create(serial);
			sweep.SweepCallback = (ulong sweepNumber, SweepData data) =>
			{
				// A consumer that takes its time, so records are still waiting when the tool ends.
				Thread.Sleep(10);
				Numbers.Add(sweepNumber);
				// Each record is copied, Powers included, because the library reuses the SweepData
				// instance it passes in.
				Data.Add(new SweepData { Low_edge = data.Low_edge, High_edge = data.High_edge, Powers = (float[])data.Powers.Clone() });
			};
			sweep.ErrorCallback = (object sender, Exception e) => Interlocked.Increment(ref Errors);
			sweep.StoppedCallback = (object sender, EventArgs e) =>
			{
				Interlocked.Increment(ref Stops);
				Stopped.Set();
			};
			// Running StartSweep on a pool thread keeps the test thread free to wait on Stopped or
			// to call StopSweep.
			Worker = Task.Run(() => sweep.StartSweep(config));
			return sweep;
		}
	}
}
