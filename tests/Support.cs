/*
 * Supports process-level tests on Linux: it finds the repository root by walking up to a folder
 * holding stubs, makes unique temp folders, finds processes by scanning /proc, and polls
 * conditions. Child starts a program in stubs and collects its stdout and stderr lines into one
 * list that is guarded and signalled through its own monitor. WaitLine blocks on that list, and
 * Mark lets callers skip output that came before an action. Cloud starts the server script, waits
 * for its "listening" line, writes events to its stdin, and reads event and ack lines back as
 * parsed JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class Repo
    {
        public static readonly string Root = FindRoot();
        public static string Stubs => Path.Combine(Root, "stubs");

        static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // TrimEnd makes GetDirectoryName go up one level; for example, "/r/bin/" becomes
            // "/r/bin" and then "/r".
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public static string TempDir()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call gets a new folder.
            var dir = Path.Combine(Path.GetTempPath(), "wnc-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Ids of the processes whose command line (arguments joined by spaces) holds the text.
        /// </summary>
        public static List<int> Pids(string commandLine)
        {
            var pids = new List<int>();
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                try
                {
                    // TryParse skips non-numeric entries such as "self". cmdline separates
                    // arguments with NULs, and turning them into spaces lets multi-word text
                    // match. A process that exits mid-scan makes the read throw an IOException,
                    // and that process is skipped.
                    if (int.TryParse(Path.GetFileName(dir), out pid) && File.ReadAllText(dir + "/cmdline").Replace('\0', ' ').Contains(commandLine))
                        pids.Add(pid);
                }
                catch (IOException) { }
            }
            return pids;
        }

        public static bool WaitUntil(Func<bool> condition, int seconds = 20)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            // The condition is tested before the deadline, so it runs at least once even when
            // seconds is 0.
            while (!condition())
            {
                if (DateTime.Now > deadline) return false;
                Thread.Sleep(200);
            }
            return true;
        }
    }

    /// <summary>
    /// A program started from stubs/, whose output lines (stdout and stderr) are kept.
    /// </summary>
    class Child : IDisposable
    {
        public readonly Process Process;
        /// <summary>
        /// Output handlers run on reader threads, so this list is both the store and the lock that
        /// WaitLine waits on.
        /// </summary>
        readonly List<string> lines = new List<string>();

        public Child(string file, string arguments, IDictionary<string, string> environment = null)
        {
            // Stdin is redirected so Cloud can type commands. Relative script names resolve
            // against stubs.
            Process = new Process { StartInfo = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Repo.Stubs } };
            foreach (var variable in environment ?? new Dictionary<string, string>())
                Process.StartInfo.EnvironmentVariables[variable.Key] = variable.Value;
            DataReceivedEventHandler keep = (s, e) =>
            {
                // A null Data marks the end of a stream.
                if (e.Data == null) return;
                lock (lines)
                {
                    lines.Add(e.Data);
                    Monitor.PulseAll(lines);
                }
            };
            // Both streams feed one list, in arrival order.
            Process.OutputDataReceived += keep;
            Process.ErrorDataReceived += keep;
            Process.Start();
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        /// <summary>
        /// Pass this as "from" to look only at lines that arrive later.
        /// </summary>
        public int Mark
        {
            get { lock (lines) return lines.Count; }
        }

        /// <summary>
        /// The first line from index "from" on that fits, waiting for it; null after the timeout.
        /// </summary>
        public string WaitLine(Func<string, bool> match, int from = 0, int seconds = 20)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            lock (lines)
            {
                // i carries over between waits, so checked lines are not matched again.
                // Monitor.Wait releases the lock so handlers can add lines, and a pulse or the
                // timeout restarts the scan.
                for (int i = from; ; )
                {
                    for (; i < lines.Count; i++)
                        if (match(lines[i])) return lines[i];
                    var left = deadline - DateTime.Now;
                    if (left <= TimeSpan.Zero) return null;
                    Monitor.Wait(lines, left);
                }
            }
        }

        public void Dispose()
        {
            try { Process.Kill(); } catch (Exception) { }
        }
    }

    /// <summary>
    /// The stand-in cloud server: Send types an event on its console, Event and Ack read what the
    /// daemon sent back.
    /// </summary>
    class Cloud : Child
    {
        /// <summary>
        /// The upload path sits in a fresh temp folder. The constructor fails the test if
        /// "listening" does not appear within 20 seconds.
        /// </summary>
        public Cloud(int port, string options = "") : base("node", "cloud-server.js " + port + " " + Path.Combine(Repo.TempDir(), "upload.bin") + " " + options)
        {
            Assert.NotNull(WaitLine(l => l.StartsWith("listening")));
        }

        public void Send(string name, object data)
        {
            // For example, Send("ping", new { a = 1 }) writes: ping {"a":1}
            Process.StandardInput.WriteLine(name + " " + JsonConvert.SerializeObject(data));
        }

        public JToken Event(string name, int from, Func<JToken, bool> match = null, int seconds = 20)
        {
            return Parsed("event " + name + " ", from, match, seconds);
        }

        /// <summary>
        /// The daemon's answer to the event: {error, data}.
        /// </summary>
        public JToken Ack(string name, int from, int seconds = 20)
        {
            return Parsed("ack " + name + " ", from, null, seconds);
        }

        JToken Parsed(string prefix, int from, Func<JToken, bool> match, int seconds)
        {
            // Each candidate's JSON is parsed once for match, then the chosen line is parsed
            // again. For example, "ack ping {"error":null}" gives {"error":null}.
            var line = WaitLine(l => l.StartsWith(prefix) && (match == null || match(JToken.Parse(l.Substring(prefix.Length)))), from, seconds);
            Assert.True(line != null, "no " + prefix + "from the daemon");
            return JToken.Parse(line.Substring(prefix.Length));
        }
    }
}
