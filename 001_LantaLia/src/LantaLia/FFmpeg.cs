/*
 * Lists capture devices on Windows and macOS by running ffmpeg's device listing against dummy
 * input and parsing its stderr log lines into the shared AudioDevices and VideoDevices lists. For
 * each platform, frameWorks gives the input format, the section headers and the line pattern.
 * Windows lines are matched one by one, while macOS lines go to video or audio according to the
 * last header seen. FetchDevices clears and refills the lists, so read them only after it returns.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using WN_Common;

namespace LantaLia
{
	public static class FFmpeg
	{
		// pattern for detecting device info:
		static Dictionary<Utils.Platform, Framework> frameWorks = new()
		{
			{
				Utils.Platform.windows, new Framework {
					name = "dshow",
					videoHeader = "",
					audioHeader = "",
					regex = new Regex(@"(?<=\"")(([^\""]+))\""\s+\((video|audio)\)", RegexOptions.Compiled),
				}
			},
			{
				// mac
				Utils.Platform.macOSX, new Framework {
										   
					name = "avfoundation",
					videoHeader = "AVFoundation video devices",
					audioHeader = "AVFoundation audio devices",
					regex = new Regex(@"\[(\d+)\]\s+(.*)", RegexOptions.Compiled)
				}
			},
		};

		public static List<DeviceInfo> AudioDevices = new();
		public static List<DeviceInfo> VideoDevices = new();

		enum FetchDevicesState {
			Searching,
			VideoDevices,
			AudioDevices
		}

		public class DeviceInfo {
			public string label;
			public string value;
		}


		public static bool FetchDevices() {
			// Linux has no frameWorks entry, so this returns before the lookup and leaves the
			// lists as they were.
			if (Utils.RunningPlatform == Utils.Platform.linux) {
				return false;
			}

			var capturingProcess = new Process() {
				StartInfo = new ProcessStartInfo {
					FileName = "ffmpeg" + (Utils.RunningPlatform == Utils.Platform.windows ? ".exe" : ""),
					Arguments = "-list_devices true -f " + frameWorks[Utils.RunningPlatform].name + " -i dummy",
					UseShellExecute = false,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					CreateNoWindow = true
				},
				EnableRaisingEvents = true
			};

			FetchDevicesState state = FetchDevicesState.Searching;
			AudioDevices.Clear();
			VideoDevices.Clear();

			// each log line will call this action:
			capturingProcess.ErrorDataReceived += (s, e) => {
				string line = e.Data;
				if (line == null) return;

				if (Utils.RunningPlatform == Utils.Platform.windows) {
					// on windows no state is neccesary
					// all devices will be included, but mostly video only
					var match = frameWorks[Utils.RunningPlatform].regex.Match(line);
					// A line ending "HD Camera" (video) puts the name in groups 1 and 2 and the
					// type in group 3, so value and label are both the name.
					if (match.Success) {
						if (match.Groups[3].ToString() == "video") {
							VideoDevices.Add(new DeviceInfo {
								value = match.Groups[1].ToString(),
								label = match.Groups[2].ToString()
							});
						} else if (match.Groups[3].ToString() == "audio") {
							AudioDevices.Add(new DeviceInfo {
								value = match.Groups[2].ToString(),
								label = match.Groups[2].ToString()
							});
						}
					}
				}
				else if (Utils.RunningPlatform == Utils.Platform.macOSX) {
					switch (state) {
						case FetchDevicesState.VideoDevices:
							if (!line.Contains("Alternative name") && !line.Contains("dummy")) {
								var match = frameWorks[Utils.RunningPlatform].regex.Match(line);
								// A line with "[0] USB Camera" gives value 0 and label "USB
								// Camera". Audio entries use the name as their value instead.
								if (match.Success) {
									VideoDevices.Add(new DeviceInfo {
										value = match.Groups[1].ToString(),
										label = match.Groups[2].ToString()
									});
								}
							}
							break;

						case FetchDevicesState.AudioDevices:
							if (!line.Contains("Alternative name") && !line.Contains("dummy")) {
								var match = frameWorks[Utils.RunningPlatform].regex.Match(line);
								if (match.Success) {
									AudioDevices.Add(new DeviceInfo {
										value = match.Groups[2].ToString(),
										label = match.Groups[2].ToString()
									});
								}
							}
							break;
					}

					// Simple state shifting
					if (line.Contains(frameWorks[Utils.RunningPlatform].audioHeader)) {
						state = FetchDevicesState.AudioDevices;
					}
					if (line.Contains(frameWorks[Utils.RunningPlatform].videoHeader)) {
						state = FetchDevicesState.VideoDevices;
					}
				}

			};

			try {
				if (!capturingProcess.Start()) {
					return false;
				}

				capturingProcess.BeginErrorReadLine();
				capturingProcess.BeginOutputReadLine();

				// The parameterless WaitForExit also waits for the async stderr reads to finish,
				// so the lists are complete here. Returning true only means ffmpeg ran, whatever
				// its exit code.
				capturingProcess.WaitForExit();
				return true;
			}
			catch (Exception e) {
				FenlerioDaemon.Logger.Error("FetchDevices failed: " + e);
				return false;
			}
			finally {
				capturingProcess.Dispose();
			}
		}

		private class Framework {
			public string name;
			public string videoHeader;
			public string audioHeader;
			public Regex regex;
		}
	}
}
