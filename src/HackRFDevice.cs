/*
 * Finds attached HackRF boards by running hackrf_info.exe and parsing its text output into one
 * object per board. GetAllDevice gets every output line from GetDeviceInfo and returns an empty
 * list unless some line starts with "Found HackRF". It then walks the lines in order: an "Index:"
 * line opens a new device, and each labelled line after it fills a property of that most recent
 * device. The firmware line also yields an API version, which drives the sweep-support and update
 * checks. GetAllDeviceAsync runs the same scan on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Rabbit.HackRF;

public class HackRFDevice
{
	public int Index { get; private set; }
	public string SerialNumber { get; private set; }
	/// <summary>
	/// Reports busy when no serial number was parsed for this index.
	/// </summary>
	public bool IsBusy => string.IsNullOrEmpty(SerialNumber);
	public string BoardId { get; private set; }
	public string FirmwareVersion { get; private set; }
	public Version FirmwareVersionValue { get; private set; }
	/// <summary>
	/// Compares the API version, not the firmware string; Version.Parse("1.06") is major 1, minor
	/// 6, so a line with API:1.04 gives 1.4 and returns false.
	/// </summary>
	public bool IsSupportSweep
	{
		get
		{
			if (FirmwareVersionValue != null && FirmwareVersionValue >= Version.Parse("1.06"))
			{
				return true;
			}
			return false;
		}
	}

	/// <summary>
	/// A missing API tag parses to Version 0.0, which is non-null and below 1.8, so such a device
	/// reports true here and false for sweep support.
	/// </summary>
	public bool IsNeedToUpdate
	{
		get
		{
			if (FirmwareVersionValue != null && FirmwareVersionValue < Version.Parse("1.08"))
			{
				return true;
			}
			return false;
		}
	}

	public string PartIdNumber { get; private set; }
	public string HardwareRevision { get; private set; }
	public string HardwareInfo { get; private set; }

	public string DeviceVersion => FirmwareVersion + " " + HardwareRevision;

	public static List<HackRFDevice> GetAllDevice()
	{
		List<HackRFDevice> devices = new List<HackRFDevice>();
		List<string> deviceInfo = GetDeviceInfo();
		if (!deviceInfo.Any(line => line.StartsWith("Found HackRF")))
		{
			return devices;
		}
		HackRFDevice hackRFDevice = null;
		foreach (string line in deviceInfo)
		{
			if (line.StartsWith("Index:"))
			{
				hackRFDevice = new HackRFDevice();
				// Takes the second space-separated token, so "Index: 0" yields 0.
				hackRFDevice.Index = int.Parse(line.Split(' ')[1]);
				devices.Add(hackRFDevice);
			}
			if (line.StartsWith("Serial number:"))
			{
				hackRFDevice.SerialNumber = line.Replace("Serial number: ", "");
			}
			if (line.StartsWith("Board ID Number:"))
			{
				hackRFDevice.BoardId = line.Replace("Board ID Number: ", "");
			}
			if (line.StartsWith("Firmware Version:"))
			{
				hackRFDevice.FirmwareVersion = line.Replace("Firmware Version: ", "");
				// The whole line is passed so the regex can find the API:x.y tag anywhere in it.
				hackRFDevice.FirmwareVersionValue = GetApiVersionFromString(line);
			}
			if (line.StartsWith("Part ID Number:"))
			{
				hackRFDevice.PartIdNumber = line.Replace("Part ID Number: ", "");
			}
			if (line.StartsWith("Hardware Revision:"))
			{
				hackRFDevice.HardwareRevision = line.Replace("Hardware Revision: ", "");
			}
			if (line.StartsWith("Hardware does:"))
			{
				// Keeps the whole line, label included, unlike the other fields.
				hackRFDevice.HardwareInfo = line;
			}
		}
		return devices;
	}

	public static Task<List<HackRFDevice>> GetAllDeviceAsync()
	{
		return Task.Run(() => GetAllDevice());
	}

	private static Version GetApiVersionFromString(string input)
	{
		// First isolates the API tag, then the digits inside it; only major.minor is captured, so
		// API:1.08 becomes Version 1.8.
		Match match = Regex.Match(input, "API:\\d+\\.\\d+");
		if (match.Success)
		{
			string apiText = match.Value;
			Match versionMatch = Regex.Match(apiText, "\\d+\\.\\d+");
			if (versionMatch.Success)
			{
				return Version.Parse(versionMatch.Value);
			}
		}
		// Falls back to 0.0 rather than null when no tag is found.
		return new Version();
	}

	private static List<string> GetDeviceInfo()
	{
		List<string> lines = new List<string>();
		using Process process = new Process();
		process.StartInfo.FileName = "hackrf_info.exe";
		process.StartInfo.UseShellExecute = false;
		process.StartInfo.RedirectStandardOutput = true;
		process.StartInfo.CreateNoWindow = true;
		process.StartInfo.StandardOutputEncoding = Encoding.UTF8;
		// Output is read to end of stream before the process is killed, so the scan blocks until
		// hackrf_info stops writing.
		if (process.Start())
		{
			string line;
			while ((line = process.StandardOutput.ReadLine()) != null)
			{
				lines.Add(line);
			}
			process.Kill();
		}
		return lines;
	}

	private async Task CheckDeviceWatcher()
	{
	}

	public override string ToString()
	{
		if (IsBusy)
		{
			return $"The device is busy. Device: {Index}";
		}
		return $"Device: {Index} ({SerialNumber})";
	}
}
