/*
 * Runs hackrf_sweep.exe for one device and turns its output into SweepData callbacks. StartSweep
 * validates the config, resets the per-run counters, builds the command line and starts the
 * process. It then loops, reading one unit of output per pass (binary records on the thread pool
 * or text lines asynchronously), until isSweeping is cleared. StopSweep clears that flag, kills
 * and disposes the process and raises StoppedCallback; it is also called before each new start and
 * after the loop ends. Read failures, including end of stream, end the loop and reach
 * ErrorCallback, and the same SweepData instance is refilled and passed to every callback of a
 * run.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Rabbit.HackRF;

/// <summary>
/// sweepNumber counts returns to the lowest frequency, starting at 0 in binary mode and at 1 in
/// text mode.
/// </summary>
public delegate void HackRFSweepDataCallback(ulong sweepNumber, SweepData data);

public class HackRFSweep
{
	private readonly string deviceSerialNumber;

	private Process process;

	private bool isSweeping;

	public long MinFrequency { get; private set; } = 10000000L;

	public long MaxFrequency { get; private set; } = 6200000000L;

	private ulong totalBytesRead;

	private ulong numberSweeps;

	private int dataReceived;

	private bool newSweepStart;

	private uint checkRecordLength;

	/// <summary>
	/// Sized from the first binary record's length and then reused, so every later record is read
	/// at that same size.
	/// </summary>
	private byte[] recordBuffer;

	/// <summary>
	/// Receives the 4-byte length prefix read before each binary record.
	/// </summary>
	private readonly byte[] bufForLength = new byte[4];

	/// <summary>
	/// Low edge of the first data seen; a later block starting at it marks a new sweep.
	/// </summary>
	private ulong minFrequencyOfSweep;

	private SweepData sweepData = new SweepData();

	private HackRFSweep(string deviceSerialNumber)
	{
		this.deviceSerialNumber = deviceSerialNumber;
		ReadAsBinary = true;
	}

	public static HackRFSweep Create(string deviceSerialNumber)
	{
		return new HackRFSweep(deviceSerialNumber);
	}

	public HackRFSweepDataCallback SweepCallback { get; set; }

	public EventHandler<Exception> ErrorCallback { get; set; }

	public EventHandler StoppedCallback { get; set; }

	/// <summary>
	/// Set true by the constructor and replaced by config.BinaryData on every start.
	/// </summary>
	public bool ReadAsBinary { get; private set; }

	/// <summary>
	/// Being async void, it returns to the caller at its first await and cannot be awaited, so
	/// results arrive only through the callbacks.
	/// </summary>
	public async void StartSweep(SweepConfig config)
	{
		if (config == null)
		{
			throw new ArgumentNullException("config");
		}
        // check user settings
        if (config.SweepRanges.Count == 0)
        {
	        throw new ArgumentException("At least one frequency range is required");
        }
        foreach (SweepRange sweepRange in config.SweepRanges)
        {
	        if (sweepRange.StartFrequencyInMhz >= sweepRange.EndFrequencyInMhz)
	        {
		        throw new ArgumentException("Start frequency must be less than End frequency");
	        }
        }
        
		if (SweepCallback == null)
		{
			throw new ArgumentException("Please set Device.SweepCallback property");
		}
        if (config == null)
        {
	        throw new ArgumentException("Please set Device.SweepCallback property");
        }
        // Pads FFTSize up so that FFTSize + 4 is a multiple of 8: 24 becomes 28 and 30 becomes 36.
        if ((config.FFTSize + 4) % 8 != 0)
        {
	        config.FFTSize += 8 - (config.FFTSize + 4) % 8;
        }
        ReadAsBinary = config.BinaryData;
		// Resetting these makes each run number sweeps from scratch and allocate its record buffer
		// from the new record size.
		totalBytesRead = 0uL;
		numberSweeps = 0uL;
		dataReceived = 0;
		minFrequencyOfSweep = 0uL;
		newSweepStart = false;
		sweepData = new SweepData();
		recordBuffer = null;
		// Padding keeps FFTSize at least 4, so this never divides by zero; the default 20 needs no
		// padding and gives -w 1000000, while 28 gives 714285 after integer division.
		uint fftBinWidth = 20000000 / config.FFTSize; 
		// Kills any process left from an earlier run, which raises StoppedCallback if one existed.
		StopSweep();
		process = new Process();
		process.StartInfo.UseShellExecute = false;
		process.StartInfo.RedirectStandardError = true;
		process.StartInfo.RedirectStandardOutput = true;
		process.StartInfo.StandardOutputEncoding = Encoding.UTF8;
		process.StartInfo.CreateNoWindow = true;
		process.StartInfo.FileName = "hackrf_sweep.exe";
		process.ErrorDataReceived += OnProcessErrorDataReceived;
		foreach (SweepRange sweepRange in config.SweepRanges)
		{
			// A new Process starts with empty Arguments, so each range simply appends its own -f
			// start:end option in MHz.
			process.StartInfo.Arguments += $"-f {sweepRange.StartFrequencyInMhz}:{sweepRange.EndFrequencyInMhz} ";
		}
		process.StartInfo.Arguments += $"-w {fftBinWidth} -l {config.LNAGain} -g {config.VGAGain} -a {(config.AmpEnable ? 1 : 0)} -p {(config.AntPower ? 1 : 0)}";
		if (deviceSerialNumber != null)
		{
			// Only letters and digits are accepted because the serial is appended straight to the
			// command line; an empty serial also matches and adds a bare -d.
			if (!Regex.IsMatch(deviceSerialNumber, "^[0-9A-Za-z]*$"))
			{
				throw new ArgumentException("Invalid device serial number");
			}
			process.StartInfo.Arguments += " -d " + deviceSerialNumber;
		}
		if (ReadAsBinary)
		{
			process.StartInfo.Arguments += " -B";
		}
		// Zero leaves -N out of the arguments.
		if (config.NumberSweeps > 0)
		{
			process.StartInfo.Arguments += $" -N {config.NumberSweeps}";
		}
		if (process.Start())
		{
			process.BeginErrorReadLine();
			process.PriorityBoostEnabled = true;
			process.PriorityClass = ProcessPriorityClass.High;
			isSweeping = true;
			try
			{
				Stopwatch.StartNew();
				// Each pass handles one record or one line; the loop exits when StopSweep clears
				// isSweeping or a reader throws.
				while (isSweeping)
				{
					if (ReadAsBinary)
					{
						// Binary reads block on the stream, so they run on the thread pool.
						await Task.Run(() => ProcessDataInBinaryView(config));
					}
					else
					{
						await ProcessDataInStringViewAsync();
					}
				}
			}
			catch (Exception ex)
			{
				// End of output arrives here as an exception too, because both readers throw when
				// the stream is exhausted.
				ErrorCallback?.Invoke(this, ex);
			}
			StopSweep();
		}
	}

	private void OnProcessOutputDataReceived(object sender, DataReceivedEventArgs e)
	{
	}

	private void OnProcessErrorDataReceived(object sender, DataReceivedEventArgs e)
	{
	}

	public void StopSweep()
	{
		// Returning early without raising StoppedCallback means the StopSweep after the loop does
		// not fire it a second time after an external stop.
		if (process == null)
		{
			return;
		}
		isSweeping = false;
		try
		{
			// Failures from Kill or Dispose are swallowed so StoppedCallback still runs.
			process?.Kill();
			process?.Dispose();
			process = null;
		}
		catch (Exception)
		{
		}
		StoppedCallback?.Invoke(this, EventArgs.Empty);
	}

	private int ProcessDataInBinaryView(SweepConfig config)
	{
		int bytesRead = 0;
		// With throwOnEndOfStream false, ReadAtLeast returns fewer than 4 bytes at end of stream,
		// which falls through to the exception at the end.
		if (process != null && process.StandardOutput.BaseStream.ReadAtLeast(bufForLength, bufForLength.Length, false) == bufForLength.Length)
		{
			totalBytesRead += 4uL;
			// The prefix is decoded in the machine's byte order and must not exceed 32736 bytes.
			uint recordLength = BitConverter.ToUInt32(bufForLength, 0);
			if (recordLength > 32736)
			{
				throw new Exception("Unexpected record length");
			}
			if (recordBuffer == null)
			{
				recordBuffer = new byte[recordLength];
			}
			while (bytesRead < recordBuffer.Length)
			{
				int chunkLength = process.StandardOutput.BaseStream.Read(recordBuffer, bytesRead, recordBuffer.Length - bytesRead);
				if (chunkLength == 0)
				{
					throw new Exception("Hackrf_sweep. Premature end of stream.");
				}
				bytesRead += chunkLength;
				totalBytesRead += (uint)chunkLength;
			}
			dataReceived++;
			byte[] record = recordBuffer;
			// A record is two 8-byte edges followed by 4-byte floats, so a 96-byte record holds 20
			// bins.
			int binsPerRecord = (record.Length - 16) / 4;
			// Four consecutive records fill one SweepData; BlockCopy offsets are in bytes, so with
			// 20 bins per record Powers has 80 floats and records one to four land at floats 0,
			// 40, 20 and 60.
			if (dataReceived % 4 == 1)
			{
				sweepData.Low_edge = BitConverter.ToUInt64(record, 0);
				sweepData.Powers ??= new float[binsPerRecord * 4];
				Buffer.BlockCopy(record, 16, sweepData.Powers, 0, record.Length - 16);
				if (dataReceived == 1)
				{
					minFrequencyOfSweep = sweepData.Low_edge;
				}
				else
				{
					// After the first record, a group whose low edge equals the first one's marks
					// a new sweep; the first group itself is not counted.
					newSweepStart = sweepData.Low_edge == minFrequencyOfSweep;
				}
				if (newSweepStart)
				{
					numberSweeps++;
				}
			}
			if (dataReceived % 4 == 2)
			{
				Buffer.BlockCopy(record, 16, sweepData.Powers, binsPerRecord * 2 * 4, record.Length - 16);
			}
			if (dataReceived % 4 == 3)
			{
				Buffer.BlockCopy(record, 16, sweepData.Powers, binsPerRecord * 4, record.Length - 16);
			}
			if (dataReceived % 4 == 0)
			{
				// The high edge comes from the fourth record, so Step spans the whole group: edges
				// 2400000000 and 2420000000 over 80 bins give 250000.
				sweepData.High_edge = BitConverter.ToUInt64(record, 8);
				Buffer.BlockCopy(record, 16, sweepData.Powers, binsPerRecord * 3 * 4, record.Length - 16);
				sweepData.Step = (double)(sweepData.High_edge - sweepData.Low_edge) / sweepData.Powers.Length;
				for (int i = 0; i < sweepData.Powers.Length; i++)
				{
					// Removes the configured gain from every bin; with defaults LNA 20, VGA 16,
					// amp off and offset 0, each value drops by 20 + 16 - 26 = 10.
					sweepData.Powers[i] -= (float)config.LNAGain + config.VGAGain + (config.AmpEnable ? 10 : 0) - config.GainOffset - 26f;
				}
				SweepCallback?.Invoke(numberSweeps, sweepData);
			}
			return bytesRead;
		}
		throw new Exception("Hackrf_sweep. Process has terminated or the end of stream has reached.");
	}

	private async Task ProcessDataInStringViewAsync()
	{
		string line;
		// Reads one text line per call; a null line means the output has ended.
		if (process != null && (line = await process.StandardOutput.ReadLineAsync()) != null)
		{
			// Fields 2 to 5 hold low edge, high edge, bin step and sample count, and every field
			// from 6 on is a power value.
			string[] fields = line.Split(", ");
			sweepData.Low_edge = ulong.Parse(fields[2]);
			sweepData.High_edge = ulong.Parse(fields[3]);
			sweepData.Step = double.Parse(fields[4], CultureInfo.InvariantCulture);
			int sampleCount = int.Parse(fields[5]);
			// A new array is allocated per line, sized to a quarter of the sample count.
			sweepData.Powers = new float[sampleCount / 4];
			int powerIndex = 0;
			for (int i = 6; i < fields.Length; i++)
			{
				sweepData.Powers[powerIndex] = float.Parse(fields[i], CultureInfo.InvariantCulture);
				powerIndex++;
			}
			if (dataReceived == 0)
			{
				minFrequencyOfSweep = sweepData.Low_edge;
			}
			// Uses <= so any line at or below the first low edge counts as a new sweep; the very
			// first line matches itself, so numbering starts at 1.
			newSweepStart = sweepData.Low_edge <= minFrequencyOfSweep;
			if (newSweepStart)
			{
				numberSweeps++;
			}
			SweepCallback?.Invoke(numberSweeps, sweepData);
			dataReceived++;
			return;
		}
		throw new Exception("Hackrf_sweep. Process has terminated or the end of stream has reached.");
	}
}
