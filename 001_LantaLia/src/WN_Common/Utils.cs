using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using NLog;

namespace WN_Common
{
    public static class Utils
    {
        /// <summary>
        /// Three platforms; the other names are the spellings the callers use for them.
        /// </summary>
        public enum Platform
        {
            Windows,
            Linux,
            Mac,
            WINDOWS = Windows,
            windows = Windows,
            linux = Linux,
            MACOS = Mac,
            macOSX = Mac
        }

        // Found once: the callers ask on every message and worker start.
        public static readonly Platform RunningPlatform = FindPlatform();

        private static Platform FindPlatform()
        {
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Unix:
                    // Mono reports macOS as Unix too; only macOS has these folders.
                    if (Directory.Exists("/Applications") && Directory.Exists("/System") && Directory.Exists("/Users"))
                        return Platform.Mac;
                    return Platform.Linux;
                case PlatformID.MacOSX:
                    return Platform.Mac;
                default:
                    return Platform.Windows;
            }
        }

        public static string SendPostRequest(string url, JObject data)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.Encoding = Encoding.UTF8;
                return client.UploadString(url, data.ToString());
            }
        }

        public static string SendGetRequest(string url)
        {
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                return client.DownloadString(url);
            }
        }

        private static long[] lastCpuTimes;
        private static PerformanceCounter cpuCounter;

        /// <summary>
        /// Load of all processors in percent since the previous call (since boot on the first).
        /// </summary>
        public static float GetCPUUsage(Logger logger)
        {
            try
            {
                if (RunningPlatform == Platform.Windows)
                {
                    if (cpuCounter == null)
                        cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                    return cpuCounter.NextValue();
                }

                // First line of /proc/stat: "cpu user nice system idle iowait irq softirq steal ..."
                var times = File.ReadLines("/proc/stat").First().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Skip(1).Take(8).Select(long.Parse).ToArray();
                long idle = times[3] + times[4], total = times.Sum();
                if (lastCpuTimes != null)
                {
                    idle -= lastCpuTimes[0];
                    total -= lastCpuTimes[1];
                }
                lastCpuTimes = new[] { times[3] + times[4], times.Sum() };
                return total > 0 ? 100f * (total - idle) / total : 0f;
            }
            catch (Exception e)
            {
                logger.Error("Reading the CPU usage failed: " + e.Message);
                return 0f;
            }
        }

        /// <summary>
        /// A process that runs the command through the platform's shell; not started yet.
        /// </summary>
        public static Process CreateShellProcess(string command)
        {
            bool windows = RunningPlatform == Platform.Windows;
            return new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = windows ? "cmd.exe" : "/bin/sh",
                    Arguments = windows ? "/c " + command : "-c \"" + command.Replace("\"", "\\\"") + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
        }

        /// <summary>
        /// The "api" and "ws" urls of an app, built from the cloud's base address, for example
        /// "http://localhost:8000" gives "http://localhost:8000/api/wnc" and
        /// "ws://localhost:8000/socketcluster/".
        /// </summary>
        public static Dictionary<string, string> GetEnvironmentUrls(string environment, string app)
        {
            var baseUrl = environment.TrimEnd('/');
            return new Dictionary<string, string>
            {
                { "api", baseUrl + "/api/" + app },
                { "ws", "ws" + baseUrl.Substring(4) + "/socketcluster/" }
            };
        }
    }
}
