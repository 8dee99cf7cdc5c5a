/*
 * Reads NVIDIA GPU names and utilisation by running nvidia-smi's XML query and matching each
 * output line against tag patterns. Poll collects each tag's values in output order and pairs them
 * by position into one entry per GPU. It then swaps the finished list in, and the getters read
 * that list by index. The constructor polls once.
 */
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System;
using System.Diagnostics;

namespace LantaLia {
	class GPU {
		Regex productNameRegex = new Regex("<product_name>(.*)<\\/product_name>");
		Regex gpuUtilRegex = new Regex("<gpu_util>(\\d*)\\s*%<\\/gpu_util>");
		Regex decoderUtilRegex = new Regex("<decoder_util>(\\d*)\\s*%<\\/decoder_util>");
		Regex encoderUtilRegex = new Regex("<encoder_util>(\\d*)\\s*%<\\/encoder_util>");

		List<UsageInfo> usageInformation = new List<UsageInfo>();

		public GPU() {
			Poll();
		}

		public int GetNumGpus() {
			return usageInformation.Count;
		}

		/// <summary>
		/// gpuIndex must be below GetNumGpus(), or the list indexer throws.
		/// </summary>
		public int GetGpuUsage(int gpuIndex) {
			return usageInformation[gpuIndex].gpuUtil;
		}

		/// <summary>
		/// Takes the higher of the two values, so encoder 30 and decoder 55 give 55. The result is
		/// -1 if both failed to parse.
		/// </summary>
		public int GetVpuUsage(int gpuIndex) {
			return Math.Max(usageInformation[gpuIndex].encoderUtil, usageInformation[gpuIndex].decoderUtil);
		}

		public string GetGpuName(int gpuIndex) {
			return usageInformation[gpuIndex].productName;
		}

		/// <summary>
		/// Any failure is swallowed and the previous readings stay, so an instance on a machine
		/// without nvidia-smi reports 0 GPUs.
		/// </summary>
		public void Poll() {
			try {
				Process process = CreateProcess();

				List<string> productNames = new List<string>();
				List<int> gpuUtils = new List<int>();
				List<int> encoderUtils = new List<int>();
				List<int> decoderUtils = new List<int>();

				List<UsageInfo> usages = new List<UsageInfo>();

				while (!process.StandardOutput.EndOfStream) {
					var line = process.StandardOutput.ReadLine();
					var match = productNameRegex.Match(line);
					if (match.Success) {
						try {
							productNames.Add(match.Groups[1].Value);
						}
						catch (Exception) {
							productNames.Add("");
						}
					}

					match = gpuUtilRegex.Match(line);
					if (match.Success) {
						try {
							// "<gpu_util>15 %</gpu_util>" gives 15. Empty digits make int.Parse
							// throw, which stores -1.
							gpuUtils.Add(int.Parse(match.Groups[1].Value));
						}
						catch (Exception) {
							gpuUtils.Add(-1);
						}
					}

					match = decoderUtilRegex.Match(line);
					if (match.Success) {
						try {
							decoderUtils.Add(int.Parse(match.Groups[1].Value));
						}
						catch (Exception) {
							decoderUtils.Add(-1);
						}
					}

					match = encoderUtilRegex.Match(line);
					if (match.Success) {
						try {
							encoderUtils.Add(int.Parse(match.Groups[1].Value));
						}
						catch (Exception) {
							encoderUtils.Add(-1);
						}
					}
				}
				process.Dispose();

				// The count is the shortest list, so 2 names but only 1 decoder value give 1
				// entry.
				var nGpus = Math.Min(productNames.Count,
					Math.Min(decoderUtils.Count,
						Math.Min(gpuUtils.Count,
							encoderUtils.Count)));

				for (int i = 0; i < nGpus; i++) {
					usages.Add(new UsageInfo {
						productName = productNames[i],
						gpuUtil = gpuUtils[i],
						decoderUtil = decoderUtils[i],
						encoderUtil = encoderUtils[i]
					});
				}

				usageInformation = usages;
			}
			catch (Exception) {
			}
		}

		Process CreateProcess() {
			var process = new Process() {
				StartInfo = new ProcessStartInfo {
					FileName = "nvidia-smi",
					Arguments = "--xml-format -q",
					UseShellExecute = false,
					RedirectStandardOutput = true,
					CreateNoWindow = true
				}
			};

			process.Start();
			return process;
		}

		struct UsageInfo {
			public string productName;

			public int gpuUtil;

			public int encoderUtil;

			public int decoderUtil;
		}
	}
}
