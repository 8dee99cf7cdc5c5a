/*
 * Launches and supervises external worker processes for NDI transport, recording, file transfer,
 * free audio and zoom meetings, and relays what they print as named messages to callbacks.
 * StartNdiSlave turns a parameter JObject into a command line with one of the CreateCmdLine
 * builders and starts the process through CreateProcess. It stores the worker in the shared slaves
 * map under the parameters' _key and runs three threads per worker: a watcher that handles route
 * targets and kills workers with no sign of life for over 20 s, and stdout and stderr readers that
 * match known lines and JSON objects. When a worker exits, Slave_Exited restarts it only if its
 * key is still in slaves, so removing the key is how the code keeps a stopped or failed worker
 * from coming back. Later commands such as stream slots, credentials and on-air changes reach
 * running workers as JSON lines on stdin, while two background threads finalize recordings with
 * ffmpeg and purge exited workers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net;
using System.Globalization;
using static LantaLia.FenlerioDaemon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WN_Common;

namespace LantaLia
{
    public class NdiCloudApp
    {
        /// <summary>
        /// Both properties read FenlerioDaemon's statics on every access, so code here always sees
        /// the daemon's current Settings and server object rather than a copy taken at startup.
        /// </summary>
        private static Settings Settings => FenlerioDaemon.Settings;
        private static NdiCloudServer NdiCloudServer => FenlerioDaemon.NdiCloudServer;

        /// <summary>
        /// Mutable box used inside the Slave struct. Slave values are copied into and out of the
        /// slaves map, but every copy keeps the same Ref instance, so a value written by a worker's
        /// reader thread, such as utcTimestamp, is seen through the copy stored in slaves.
        /// </summary>
        public class Ref<T>
        {
            public T Value;

            public Ref(T v)
            {
                Value = v;
            }
        }
        /// <summary>
        /// Callback that receives a message name such as "srtConnected" or "stats" plus an optional
        /// parsed JSON payload; the reader threads call it for each recognized worker line.
        /// </summary>
        public delegate void SlaveMessageCallback(string message, JObject data = null);
        /// <summary>
        /// Variant that gets the JSON line as a raw string; when one is provided, the reader
        /// threads use it for preview images and statistics and skip parsing those lines.
        /// </summary>
        public delegate void SlaveRawMessageCallback(string message, string rawJsonData);
        /// <summary>
        /// Per-worker record kept in slaves. It is a struct, so slaves holds a copy made at
        /// insertion; fields assigned later on a local variable do not reach that copy, while the
        /// Ref fields are shared by all copies.
        /// </summary>
        public struct Slave
        {
            /// <summary>
            /// Backing field for lastRouteTargets; null until the property is first read.
            /// </summary>
            private IReadOnlyDictionary<string, NdiCloudServer.RouteTarget> _lastRouteTargets;

            /// <summary>
            /// The parameters the worker was started with; the same JObject the caller passed, so
            /// later writes such as ndiSource updates change the caller's object too. Slave_Exited
            /// reuses it to restart the worker.
            /// </summary>
            public JObject arguments;
            /// <summary>
            /// The running worker; null in the default entry that FirstOrDefault or a failed
            /// TryGetValue yields, and callers test for null to mean no worker.
            /// </summary>
            public Process process;
            /// <summary>
            /// Reader and watcher threads are assigned on the local Slave after insertion into
            /// slaves, so the stored copy keeps the values it had when added.
            /// </summary>
            public Thread messageLoopStdout;
            public Thread messageLoopStderr;
            public Thread watcherLoop;
            /// <summary>
            /// UTC ticks of the last sign of life from the worker; the watcher thread kills the
            /// worker when this is more than 20 s old.
            /// </summary>
            public long aliveTime;
            /// <summary>
            /// Last utcTimestamp the worker reported, 0 until then; used to pick the lowest
            /// timestamp in its utcGroupId.
            /// </summary>
            public Ref<long> utcTimestamp;
            /// <summary>
            /// Last utcDelay the worker reported; -1 means none yet, and GetUtcDelays leaves such
            /// workers out.
            /// </summary>
            public Ref<long> utcDelay;
            /// <summary>
            /// NDI sender name parsed from the worker's "NDI sender:" line; null until that line
            /// arrives.
            /// </summary>
            public Ref<string> ndiOutputName;
            public SlaveMessageCallback slaveMessageCallback;
            public SlaveRawMessageCallback slaveRawMessageCallback;

            /// <summary>
            /// Returns an empty dictionary on first read, so the watcher's reference comparison
            /// against NdiCloudServer.RouteTargets differs on its first pass and a route target
            /// that is already listed gets requested.
            /// </summary>
            public IReadOnlyDictionary<string, NdiCloudServer.RouteTarget> lastRouteTargets
            {
                get { return _lastRouteTargets ?? (_lastRouteTargets = new Dictionary<string, NdiCloudServer.RouteTarget>()); }
                set { _lastRouteTargets = value; }
            }
        }
        /// <summary>
        /// True when this daemon runs under the XS app name; it selects the default worker binary
        /// below.
        /// </summary>
        public static bool isXS = SharedData.DaemonInfo.AppName == SharedData.Constants.AppNameWNNDICloudXSd;
        /// <summary>
        /// Direct binding to the libc kill call, used by KillSlave to send a chosen signal instead
        /// of calling Process.Kill.
        /// </summary>
        [DllImport("libc", EntryPoint = "kill", SetLastError = true)]
        private static extern int sys_kill(int pid, int sig);

        /// <summary>
        /// Indexed by the integer connectType parameter: 0 gives rendezvous, 1 caller, 2 listener;
        /// any other value throws IndexOutOfRangeException while building a command line.
        /// </summary>
        private static string[] connectTypes = { "rendezvous", "caller", "listener" };
        /// <summary>
        /// Default binary for NDI workers and for the listing helpers; StartNdiSlave picks other
        /// binaries for zoom, free audio, file transfer and WebRTC.
        /// </summary>
        public static string workerName = isXS ? "meldefen_cloud_xs_worker" : "meldefen_connect_worker";

        /// <summary>
        /// Running workers keyed by the parameters' _key. A key's presence decides whether
        /// Slave_Exited restarts the worker on exit, so removing the key marks a worker as stopped
        /// on purpose.
        /// </summary>
        private static IDictionary<int, Slave> slaves = new ConcurrentDictionary<int, Slave>();
        /// <summary>
        /// Processes started by GetNdiSources while they run, so Shutdown can kill a listing that
        /// is still in progress.
        /// </summary>
        private static ThreadSafeList<Process> listSourcesSlaves = new ThreadSafeList<Process>();

        /// <summary>
        /// Set once by Shutdown; ends every background loop and makes Slave_Exited return at once
        /// so nothing is restarted during shutdown.
        /// </summary>
        private static bool exiting = false;
        private static Thread recordingsWatcher = null;
        private static Thread deadSlavesCleaner = null;
        /// <summary>
        /// Last seen size of each .processing file on non-Windows hosts; only the recording watcher
        /// thread reads or writes it.
        /// </summary>
        private static Dictionary<string, long> fileSizes = new Dictionary<string, long>();
        /// <summary>
        /// Filled by HandleAddStream and trimmed by HandleRemoveStream; kept even with no worker
        /// running, so a worker can be sent every slot of its channel once its stdin thread reports
        /// started.
        /// </summary>
        public static Dictionary<string, Dictionary<int, StreamInfo>> slots = new Dictionary<string, Dictionary<int, StreamInfo>>(); // "kinesisChannelName" -> ("slotNumber" -> {clientId, "streamName"})

        /// <summary>
        /// DateTime.Now ticks of the most recent worker exit; the dead-slave cleaner skips its pass
        /// while this is under 30 s old.
        /// </summary>
        private static long lastSlaveExitedTime = 0L;
        /// <summary>
        /// Last meeting state per key, so a repeated StartNdiSlave call for a running zoom worker
        /// can replay zoomConnected and the participant list.
        /// </summary>
        private static Dictionary<int, bool> zoomConnected = new Dictionary<int, bool>(); // "_key" -> "state"
        /// <summary>
        /// Last participants JSON per key as reported by the worker, replayed together with
        /// zoomConnected.
        /// </summary>
        private static Dictionary<int, JObject> zoomParticipants = new Dictionary<int, JObject>(); // "_key" -> instance

        /// <summary>
        /// One entry of slots, sent to the worker as an addStream command.
        /// </summary>
        public struct StreamInfo
        {
            public string clientId;
            public string name;
            public bool outgoing;
            public bool incoming;
        }

        /// <summary>
        /// Runs once on first use of the class, so the dead-slave cleaner exists before any worker
        /// can be started.
        /// </summary>
        static NdiCloudApp()
        {
            StartDeadSlavesCleaner();
        }

        /// <summary>
        /// Builds but does not start the Process, so callers can still change StartInfo
        /// (StartNdiSlave sets WorkingDirectory for file transfers) before Start.
        /// </summary>
        public static Process CreateProcess(string processName, string arguments)
        {
            // The zoom worker also needs its bundled folder on PATH, added below.
            bool needsZoom = processName == "meldefen_connect_zoom_worker";

            // Example: "meldefen_connect_worker" becomes "meldefen_connect_worker.exe" on Windows
            // and stays unchanged elsewhere; a name already ending in .exe is left alone. All
            // three standard streams are redirected because workers are driven by JSON lines on
            // stdin and report through stdout and stderr.
            var proc = new Process
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                             ? processName
                             : processName
                             + (Environment.OSVersion.Platform == PlatformID.Win32NT ||
                                Environment.OSVersion.Platform == PlatformID.Win32Windows
                                ? ".exe"
                                : ""),
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    CreateNoWindow = true
                }
            };

            // Non-Windows hosts: the worker inherits the daemon's library path plus the current
            // directory, and PulseAudio output is pointed at a fixed sink through PULSE_SINK.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT && Environment.OSVersion.Platform != PlatformID.Win32Windows)
            {
                // make the program lib path available for 'dotnet test' etc.
                string ld_lib_path = Environment.GetEnvironmentVariable("LD_LIBRARY_PATH");
                string runpath = Directory.GetCurrentDirectory();
                // Appending keeps any inherited entries ahead of the current directory, so they
                // are searched first.
                ld_lib_path = ld_lib_path + ":" + runpath;
                proc.StartInfo.EnvironmentVariables["LD_LIBRARY_PATH"] = ld_lib_path;

                proc.StartInfo.EnvironmentVariables["PULSE_SINK"] = "alsa_output.platform-sound.stereo-fallback";
            }
            else
            {
                // On Windows the worker runs in the daemon executable's directory; on other
                // platforms WorkingDirectory stays unset.
                proc.StartInfo.WorkingDirectory = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            }

            // Asks CUDA to number devices by PCI bus ID instead of its default ordering, for every
            // worker on every platform.
            proc.StartInfo.EnvironmentVariables["CUDA_DEVICE_ORDER"] = "PCI_BUS_ID";
            if (needsZoom)
            {
                string oldPath = Environment.GetEnvironmentVariable("PATH");
                string zoomPath = Path.Combine(proc.StartInfo.WorkingDirectory, "zoom");
                // Prepends the zoom folder under WorkingDirectory to PATH, with ";" as the
                // separator.
                proc.StartInfo.EnvironmentVariables["PATH"] = zoomPath + ";" + oldPath;
            }
            return proc;
        }

        //File is recording or transmitting, we need to fix duration
        private static void FixVideoDuration(string filePath)
        {
            // Example: "clip.mp4.processing" gives "clip.mp4" and then "mp4", which is used as the
            // ffmpeg output format name; "ts" maps to ffmpeg's "mpegts" format.
            string fileExtension = filePath.Replace(".processing", "");
            fileExtension = fileExtension.Substring(fileExtension.LastIndexOf(".") + 1);
            if (fileExtension == "ts")
            {
                fileExtension = "mpegts";
            }
            // Renaming away from .processing first takes the file out of the watcher's
            // "*.processing" scan, so the next pass does not start a second conversion of the same
            // file.
            File.Move(filePath, filePath.Replace(".processing", ".encoding"));
            var proc = new Process();
            // ffmpeg remuxes without re-encoding (-c copy) into "<name>.encoding.out"; for formats
            // other than webm and flv, "-map 0 -dn" keeps all input streams except data streams.
            var arguments = "-i " + '"' + filePath.Replace(".processing", ".encoding") + '"'
                + " -c copy -f " + fileExtension
                + ((fileExtension == "webm" || fileExtension == "flv") ? String.Empty : " -map 0 -dn")
                + " " + '"' + filePath.Replace(".processing", ".encoding.out") + '"';

            proc.StartInfo = new ProcessStartInfo
            {
                FileName = "ffmpeg" + ((Environment.OSVersion.Platform == PlatformID.Win32NT || Environment.OSVersion.Platform == PlatformID.Win32Windows)
                                       ? ".exe"
                                       : ""),
                Arguments = arguments,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            // The conversion runs asynchronously: Exited fires when ffmpeg ends and its handler
            // does the renames, while this method returns right after Start.
            proc.EnableRaisingEvents = true;
            proc.Exited += (s, e) =>
            {
                // Success: the remuxed output takes the final name without any suffix (clip.mp4)
                // and the renamed input is deleted.
                if (proc.ExitCode == 0)
                {
                    File.Move(
                        filePath.Replace(".processing", ".encoding.out"),
                        filePath.Replace(".processing", "")
                    );
                    File.Delete(filePath.Replace(".processing", ".encoding"));
                }
                else
                {
                    // Failure: the input is kept as "<name>.failed", the partial output is
                    // removed, and the server gets recordingConversionError with the final path.
                    try
                    {
                        File.Move(
                            filePath.Replace(".processing", ".encoding"),
                            filePath.Replace(".processing", ".failed")
                        );
                    }
                    catch (Exception) { }
                    try
                    {
                        File.Delete(filePath.Replace(".processing", ".encoding.out"));
                    }
                    catch (Exception) { }
                    Logger.Error("fixing duration failed for: " + filePath);
                    NdiCloudServer.EmitMessage("recordingConversionError", new { localPath = filePath.Replace(".processing", "") });
                }
                // The handler disposes the Process itself, since the method keeps no reference
                // after Start.
                proc.Dispose();
            };
            proc.Start();
        }

        //Handles a slave that has exited; restarts it if it is still registered
        private static void Slave_Exited(object sender, EventArgs e)
        {
            // During Shutdown workers are killed on purpose; returning here avoids restarting
            // them.
            if (exiting) return;

            var proc = (Process)sender;
            // Recorded so the dead-slave cleaner waits until 30 s after the latest exit before
            // purging.
            lastSlaveExitedTime = DateTime.Now.Ticks;
            KeyValuePair<int, Slave> entry;
            // Looks up the map entry that owns this process, retrying if enumeration throws. When
            // no entry matches, entry is the default struct, whose process is null.
            while (true)
            {
                try
                {
                    entry = slaves.FirstOrDefault(i => i.Value.process == proc);
                    break;
                }
                catch (Exception) { } // collection changed, try again
            }
            Logger.Info("slave exited with exit code: " + proc.ExitCode);

            // A matching entry means nobody removed the key before the exit, so the exit was not
            // requested and the worker is restarted below, file transfers excepted.
            if (entry.Value.process != null)
            { // we are still in slaves - auto-restart
                // Re-checks the key, since another thread may have removed it after the lookup
                // above.
                if (!slaves.ContainsKey(entry.Key))
                {
                    Logger.Info("slave " + entry.Key + " already removed, skipping restart");
                    try { proc.Dispose(); } catch (Exception) { }
                    return;
                }
                // File transfers are never restarted. On the receiving side the worker wrote to
                // "<name>.transferring" (see CreateCmdLineFileTransfer); this moves it onto the
                // final name in the recording directory, deleting any older file of that name
                // first.
                if (entry.Value.arguments["fileTransfer"] != null && (bool)entry.Value.arguments["fileTransfer"])
                {
                    if ((string)entry.Value.arguments["role"] == "rx")
                    {
                        string sourceFile = (string)entry.Value.arguments["sourceFile"];
                        // Path.ChangeExtension replaces the last extension: "movie.mp4" becomes
                        // "movie.transferring", the same name the receiving command line wrote to.
                        string tempName = Path.ChangeExtension(sourceFile, ".transferring");
                        try
                        {
                            File.Delete(Settings.RecordingDirectory + "/" + sourceFile);
                            File.Move(Settings.RecordingDirectory + "/" + tempName,
                                Settings.RecordingDirectory + "/" + sourceFile);
                        }
                        catch (Exception)
                        {
                            Logger.Error("Failed to rename transferred file: " + sourceFile);
                        }
                    }
                    // The entry is dropped without a restart whether the rename worked or not.
                    slaves.Remove(entry.Key);
                    return;
                }
                // Without the server connection a restarted worker could not report, so the entry
                // is dropped instead.
                if (!NdiCloudServer.wsOpen)
                {
                    Logger.Info("skipping slave restart: socketcluster not connected");
                    slaves.Remove(entry.Key);
                    try { proc.Dispose(); } catch (Exception) { }
                    return;
                }
                Logger.Info("restarting slave: " + entry.Key);
                // force=true bypasses the already-running check, so StartNdiSlave kills and
                // replaces the stale entry for this key; reallyDo is false when the arguments
                // contain "offline", and then StartNdiSlave only re-sends status and leaves the
                // entry in place.
                StartNdiSlave(entry.Value.arguments,
                    entry.Value.slaveMessageCallback,
                    !entry.Value.arguments.ContainsKey("offline"),
                    true,
                    entry.Value.slaveRawMessageCallback);
                // The exited Process is disposed only after its replacement has been started.
                try { proc.Dispose(); } catch (Exception) { }
                return;
            }

            if (entry.Value.watcherLoop != null)
            { // slave was removed by us
                try { entry.Value.watcherLoop.Abort(); } catch (Exception) { }
            }
        }

        //Requests creation of a route target output
        public static bool RouteTargetRequest(JObject arguments, SlaveMessageCallback onSlaveMessage, string routeTargetSourceName)
        {
            // Stays false unless the HTTP request completes, so the routingStatus sent below
            // reports false when there is no routeTarget, the target is not listed, or the request
            // fails.
            bool routed = false;
            if (arguments.ContainsKey("routeTarget"))
            {
                // routeTarget must be an object with name and channel.
                var routeTarget = arguments["routeTarget"];
                string routeTargetName = (string)routeTarget["name"];
                string channel = (string)routeTarget["channel"];
                // NdiCloudServer.RouteTargets maps target names to entries carrying an ip; a name
                // not listed there is not requested.
                if (NdiCloudServer.RouteTargets.ContainsKey(routeTargetName))
                {
                    try
                    {
                        // The source name and channel go into the query unencoded; callers pass
                        // the source name "None" to clear the channel when a target disappears or
                        // a worker stops.
                        string alphaUrl = "http://" + NdiCloudServer.RouteTargets[routeTargetName].ip
                            + ":8080/connectTo/?sourcename=" + routeTargetSourceName
                            + "&ChNum=" + channel;
                        var webRequest = WebRequest.Create(alphaUrl);
                        // A 200 ms timeout keeps callers, including the worker reader thread that
                        // calls this on "NDI sender:", from blocking long on an unreachable
                        // target.
                        webRequest.Timeout = 200;
                        using (var response = (HttpWebResponse)webRequest.GetResponse())
                        using (var reader = new StreamReader(response.GetResponseStream()))
                        {
                            // The body must parse as JSON for routed to become true; its content
                            // is not used.
                            var json = JObject.Parse(reader.ReadToEnd());
                        }
                        routed = true;
                    }
                    catch (WebException)
                    {
                        Logger.Error("Route target request failed");
                    }
                }
            }
            // Sent whether or not routing happened, so the client always learns the current state.
            onSlaveMessage?.Invoke("routingStatus", new JObject { { "routed", routed } });
            return routed;
        }

        //Recording and transmitting watcher for fixing duration
        public static void StartRecordingDirectoryWatcher()
        {
            // Polls every 3 s until exiting is set. A .processing file is finalized only once it
            // looks finished: on Windows when it can be opened for writing, elsewhere when its
            // size is unchanged between two passes.
            recordingsWatcher = new Thread(() =>
            {
                Logger.Info("recording watcher thread started");
                while (!exiting)
                {
                    Thread.Sleep(3000);
                    // With no recording directory configured the loop keeps polling, so a later
                    // setting is picked up.
                    if (string.IsNullOrEmpty(Settings.RecordingDirectory))
                        continue;
                    var recordingsDir = new DirectoryInfo(Settings.RecordingDirectory);
                    foreach (FileInfo file in recordingsDir.GetFiles("*.processing"))
                    {
                        try
                        {
                            if (Utils.RunningPlatform == Utils.Platform.WINDOWS)
                            {
                                // Opening for write throws while the recorder still holds the
                                // file; the catch below swallows it and the file is tried again on
                                // the next pass.
                                file.OpenWrite().Dispose(); // will fail if file is being used by another process
                                if (file.Length == 0)
                                { // if it's 0 bytes (no data was recorded), delete it
                                    // A zero-length file means nothing was recorded, so it is
                                    // deleted instead of converted; this check runs on Windows
                                    // only.
                                    file.Delete();
                                    continue;
                                }
                            }
                            else
                            { // linux supports write locks and writing while in use, so let's just watch file size
                                // Example: 100 bytes on the first pass is stored and skipped; 200
                                // bytes three seconds later updates the entry and skips; 200 again
                                // on the next pass removes the entry and lets the file through, so
                                // a file waits at least two polls, about 6 s.
                                long size = file.Length;
                                if (fileSizes.ContainsKey(file.FullName))
                                {
                                    if (fileSizes[file.FullName] != size)
                                    {
                                        fileSizes[file.FullName] = size;
                                        continue;
                                    }
                                    else
                                    {
                                        fileSizes.Remove(file.FullName);
                                    }
                                }
                                else
                                {
                                    fileSizes.Add(file.FullName, size);
                                    continue;
                                }
                            }
                            // An .mpg recording only has its .processing suffix dropped, without
                            // running ffmpeg.
                            if (file.Name.Contains(".mpg") && file.Extension == ".processing")
                            {
                                // workaround for vanilla ffmpeg -t flag on mpg file
                                File.Move(
                                    file.FullName,
                                    file.FullName.Replace(".processing", "")
                                );
                            }
                            else
                            {
                                Logger.Info("fixing duration for: " + file.FullName);
                                // FixVideoDuration renames the file at once, so it will not match
                                // on the next pass.
                                FixVideoDuration(file.FullName);
                            }
                        }
                        catch (Exception) { }
                    }
                }
            });
            recordingsWatcher.Start();
        }

        /// <summary>
        /// Any exception from Abort, including a null field when no watcher was ever started, is
        /// swallowed.
        /// </summary>
        public static void StopRecordingDirectoryWatcher()
        {
            try { recordingsWatcher.Abort(); } catch (Exception) { }
            Logger.Info("recording watcher thread stopped");
        }

        /// <summary>
        /// Reports whether a watcher was ever created; StopRecordingDirectoryWatcher does not clear
        /// the field, so this stays true after a stop.
        /// </summary>
        public static bool HasRecordingWatcher()
        {
            return recordingsWatcher != null;
        }

        private static void StartDeadSlavesCleaner()
        {
            // Every 60 s, unless a worker exited within the last 30 s, finds entries whose process
            // has exited, aborts their threads, then disposes and removes them. Keys are collected
            // first and removed afterwards so removal stays out of the enumeration.
            deadSlavesCleaner = new Thread(() =>
            {
                while (!exiting)
                {
                    Thread.Sleep(60000);
                    // Example: an exit 10 s before this check skips the pass, leaving Slave_Exited
                    // time to restart or remove the entry itself; an exit 45 s earlier lets the
                    // pass run.
                    if ((DateTime.Now.Ticks - lastSlaveExitedTime) / TimeSpan.TicksPerSecond >= 30L)
                    {
                        var removeSlaves = new List<int>();
                        try
                        {
                            foreach (KeyValuePair<int, Slave> entry in slaves)
                            {
                                // A null process throws here; the catch ends the scan, but keys
                                // collected so far are still removed below.
                                if (entry.Value.process.HasExited)
                                {
                                    if (entry.Value.messageLoopStdout != null) entry.Value.messageLoopStdout.Abort();
                                    if (entry.Value.messageLoopStderr != null) entry.Value.messageLoopStderr.Abort();
                                    if (entry.Value.watcherLoop != null) entry.Value.watcherLoop.Abort();
                                    removeSlaves.Add(entry.Key);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            Logger.Debug("collection modified");
                        }
                        foreach (int key in removeSlaves)
                        {
                            // TryGetValue guards against the entry having been removed between the
                            // scan and now.
                            if (slaves.TryGetValue(key, out Slave slave))
                            {
                                try { slave.process.Dispose(); } catch (Exception) { }
                            }
                            bool removed = slaves.Remove(key);
                            // Logs whether Remove actually found the key.
                            Logger.Debug("force removed slave: " + key + " " + removed);
                        }
                    }
                }
            });
            deadSlavesCleaner.Start();
        }

        //Returns a List of NDI source names
        public static List<string> GetNdiSources(int timeout)
        {
            // Blocks the caller until the worker closes stdout; the timeout only reaches the
            // worker as --ndi-find-timeout.
            Process proc = CreateProcess(workerName, "--list-ndi-sources" + " --ndi-find-timeout " + timeout);
            // Registered while running so Shutdown can kill it.
            listSourcesSlaves.Add(proc);
            proc.Start();
            List<string> ndiSources = new List<string>();
            bool isBeginning = false;
            while (!proc.StandardOutput.EndOfStream)
            {
                var line = proc.StandardOutput.ReadLine();
                // Output before the exact line "NDI sources: " (with its trailing space) is
                // ignored; every line after it, empty ones included, becomes one source name.
                // Without that marker the list comes back empty.
                if (!isBeginning && line == "NDI sources: ")
                {
                    isBeginning = true;
                }
                else if (isBeginning)
                {
                    ndiSources.Add(line);
                }
            }
            listSourcesSlaves.Remove(proc);
            // stdout is already at its end, so the process is normally exiting; the wait is capped
            // at 5 s.
            try { proc.WaitForExit(5000); } catch (Exception) { }
            try { proc.Dispose(); } catch (Exception) { }
            return ndiSources;
        }

        //Executes a binary
        public static JArray GetDanteInterfaces()
        {
            // Returns the first stdout line that parses as a JSON array, or null if none does;
            // lines that fail to parse are skipped.
            Process proc = CreateProcess(workerName, "--list-dante-interfaces");
            proc.Start();
            JArray obj = null;
            while (!proc.StandardOutput.EndOfStream)
            {
                var line = proc.StandardOutput.ReadLine();

                try
                {
                    obj = JArray.Parse(line);
                    // Reading stops at the first array, so later lines are never read.
                    break;
                }
                catch (Exception) { }
            }
            // After an array is found the rest of the output is left unread; the wait is capped at
            // 5 s before disposal.
            try { proc.WaitForExit(5000); } catch (Exception) { }
            try { proc.Dispose(); } catch (Exception) { }
            return obj;
        }

        // List available Blackmagic capture inputs as reported by the worker.
        // Returns null if the worker printed no JSON array.
        public static JArray GetBlackMagicInputs()
        {
            // Same parsing as GetDanteInterfaces: the first line that parses as a JSON array wins
            // and later lines are not read.
            Process proc = CreateProcess(workerName, "--list-bm-inputs");
            proc.Start();
            JArray obj = null;
            while (!proc.StandardOutput.EndOfStream)
            {
                var line = proc.StandardOutput.ReadLine();

                try
                {
                    obj = JArray.Parse(line);
                    break;
                }
                catch (Exception) { }
            }
            try { proc.WaitForExit(5000); } catch (Exception) { }
            try { proc.Dispose(); } catch (Exception) { }
            return obj;
        }

        // Reads MemTotal from /proc/meminfo in MB; 0 if it is not available.
        private static long GetTotalMemoryMb()
        {
            try
            {
                var memInfo = File.ReadAllText("/proc/meminfo");
                // /proc/meminfo reports kB, so dividing by 1024 gives MB: "MemTotal: 2048000 kB"
                // yields 2000. Where the file cannot be read, 0 comes back, which CreateCmdLine
                // treats as not low-resource.
                var match = Regex.Match(memInfo, @"MemTotal:\s+(\d+)");
                if (match.Success)
                {
                    return long.Parse(match.Groups[1].Value) / 1024;
                }
            }
            catch (Exception) { }
            // Also returned when the file has no MemTotal line.
            return 0;
        }

        //Assembles the command line arguments to pass, then executes the ndi slave
        public static StartSlaveResult StartNdiSlave(JObject parameters, SlaveMessageCallback onSlaveMessage, bool reallyDo, bool force = false, SlaveRawMessageCallback onSlaveRawMessage = null)
        {
            // _key identifies the worker in slaves, zoomConnected and zoomParticipants; a missing
            // or non-integer _key throws.
            int key = (int)parameters["_key"];

            // Worker kind, checked in this order below: a meetingId means zoom, then the
            // freeAudio, fileTransfer and webRtc flags; anything else uses the default worker.
            bool isZoom = parameters["meetingId"] != null,
                 isFileTransfer = parameters["fileTransfer"] != null && (bool)parameters["fileTransfer"],
                 isFreeAudio = parameters["freeAudio"] != null && (bool)parameters["freeAudio"],
                 isWebRtc = parameters["webRtc"] != null && (bool)parameters["webRtc"];

            // Acts only for zoom workers and needs slaves[key] to exist. It sends the participant
            // list and sends setNdiReceiver only when ndiSource differs from the stored arguments.
            // On a fresh start the stored arguments are this same JObject, so no setNdiReceiver
            // goes out; on a repeated call for a running worker the stored JObject is the older
            // one, so a change is sent.
            Action updateArguments = () =>
            {
                if (isZoom)
                {
                    // outputParticipants is read as an int array and sent inside a start command.
                    if (parameters["outputParticipants"] != null)
                    {
                        var outputParticipants = parameters["outputParticipants"].ToObject<int[]>();
                        WriteToSlave(slaves[key], JsonConvert.SerializeObject(new
                        {
                            command = "start",
                            participants = outputParticipants
                        }));
                    }

                    string ndiSource = (string)parameters["ndiSource"];
                    // thumbs is required on this path; a missing value throws.
                    bool thumbs = (bool)parameters["thumbs"];

                    if (ndiSource != (string)slaves[key].arguments["ndiSource"])
                    {
                        WriteToSlave(slaves[key], JsonConvert.SerializeObject(new
                        {
                            command = "setNdiReceiver",
                            thumbs = thumbs,
                            name = ndiSource
                        }));
                    }

                    // Updates the stored arguments in place, so later comparisons and restarts use
                    // the new values.
                    slaves[key].arguments["ndiSource"] = ndiSource;
                    slaves[key].arguments["thumbs"] = thumbs;
                }
            };

            // Taken when reallyDo is false, or when the key is already running and force is false.
            // Example: reallyDo=true, key present, force=false enters here and returns Failed
            // without starting anything. This branch reads slaves[key], so it expects the key to
            // be present.
            if (!(reallyDo && !(slaves.ContainsKey(key) && !force)))
            {
                // slave already started, just send the routing status and update the arguments
                if (slaves[key].arguments.ContainsKey("route"))
                {
                    string route = (string)slaves[key].arguments["route"];
                    onSlaveMessage("routerOutput", new JObject() {
                            { "route", route },
                            { "outSource", slaves[key].ndiOutputName.Value }
                    });
                }

                // Meeting state and participants are replayed only while the meeting is marked
                // connected; updateArguments then pushes any changed ndiSource and thumbs to the
                // running worker.
                if (zoomConnected.ContainsKey(key) && zoomConnected[key])
                {
                    onSlaveMessage("zoomConnected");
                    onSlaveMessage("zoomParticipants", zoomParticipants[key]);
                    updateArguments();
                }

                // Failed here means nothing new was started, not that the worker is down.
                return StartSlaveResult.Failed;
            }
            // start the slave
            // if it's a receiver and we are using browser sender, we need to handle browser only having 1 device at a time
            if ((string)parameters["role"] == "rx" && isWebRtc && !force)
            {
                // Any running worker with webRtc true, sender or receiver, blocks a new receiving
                // webRtc worker unless force is set. Otherwise the MeldeFenRunner service is
                // stopped first; StopNdiSlave starts it again when a webRtc receiver stops.
                if (slaves.Values.Any(_slave => _slave.arguments.ContainsKey("webRtc") && _slave.arguments["webRtc"].ToObject<bool>()))
                {
                    return StartSlaveResult.MaxConnectionsReached;
                }
                // Blocks until the service has stopped; see StartStopMeldeFenRunner.
                StartStopMeldeFenRunner(true);
            }

            // Same priority as the flags above: zoom, then free audio, then file transfer; webRtc
            // workers use the general builder.
            string cmdLine = isZoom ? CreateCmdLineZoom(parameters)
                : isFreeAudio ? CreateCmdLineFreeAudio(parameters)
                : isFileTransfer ? CreateCmdLineFileTransfer(parameters)
                : CreateCmdLine(parameters);

            // connectionType 5 is the "proxy" mode in CreateCmdLine. For a receiver the daemon is
            // told the port and NDI output are in use; StopNdiSlave reports the same port as
            // released.
            if (parameters["connectionType"] != null && (int)parameters["connectionType"] == 5 && (string)parameters["role"] == "rx")
            {
                // An absent ndiOutput is reported as an empty string.
                string output = parameters["ndiOutput"] != null ? ((string)parameters["ndiOutput"]) : "";
                FenlerioDaemon.OnProxyConnectionsUpdated((int)parameters["port"], output, true);
            }
            // Shadows the static workerName; the default binary is still read through
            // NdiCloudApp.workerName.
            string workerName = isZoom    ? "meldefen_connect_zoom_worker"
                : isFreeAudio    ? "ndi-free-audio"
                : isFileTransfer ? "srt-file-transmit"
                : isWebRtc       ? "meldefen_connect_webstream_worker"
                : NdiCloudApp.workerName;
            Process proc = CreateProcess(workerName, cmdLine);
            if (isFileTransfer)
            {
                if ((string)parameters["role"] == "rx")
                {
                    // Receivers run in the recording directory, where the relative target name of
                    // the transfer is written.
                    proc.StartInfo.WorkingDirectory = Settings.RecordingDirectory;
                }
                else if ((string)parameters["role"] == "tx" && Utils.RunningPlatform == Utils.Platform.WINDOWS)
                {
                    // On Windows a sending transfer runs from the drive root of its source path:
                    // "D:\clips\a.mp4" gives "D:\".
                    proc.StartInfo.WorkingDirectory = ((string)parameters["sourceFile"]).Substring(0, 3);
                }
            }

            // Lets the process report HasExited; the stdout thread polls it before calling
            // Slave_Exited.
            proc.EnableRaisingEvents = true;
            if (proc.Start())
            {
                // With force, or on a restart, an older worker under the same key is killed and
                // its entry dropped first, so Add below does not find the key taken.
                if (slaves.ContainsKey(key))
                { // remove slave if it already exists
                    try
                    {
                        // KillSlave throws on a default or already disposed process; the catch
                        // lets the replacement go on and the entry is removed regardless.
                        KillSlave(slaves[key]);
                        if (slaves[key].messageLoopStdout != null) slaves[key].messageLoopStdout.Abort();
                        if (slaves[key].messageLoopStderr != null) slaves[key].messageLoopStderr.Abort();
                        if (slaves[key].watcherLoop != null) slaves[key].watcherLoop.Abort();
                    }
                    catch (Exception) { }
                    slaves.Remove(key);
                }

                // Copied into slaves by Add below. Fields assigned afterwards (aliveTime and the
                // three threads) change only this local variable, which the thread lambdas capture
                // and share; the stored copy keeps the values set here.
                var slave = new Slave
                {
                    process = proc,
                    arguments = parameters,
                    slaveMessageCallback = onSlaveMessage,
                    slaveRawMessageCallback = onSlaveRawMessage,
                    aliveTime = 0,
                    utcTimestamp = new Ref<long>(0),
                    utcDelay = new Ref<long>(-1),
                    ndiOutputName = new Ref<string>(null)
                };
                // Add throws if the key is already present; the removal above makes room.
                slaves.Add(key, slave);

                // Runs after Add because updateArguments reads slaves[key].
                updateArguments();

                // Starts the 20 s liveness window from now, so the watcher's check below is active
                // from the first pass.
                slave.aliveTime = DateTime.UtcNow.Ticks;

                // Checks once a second. When the server's RouteTargets object has been replaced, a
                // newly listed target triggers a request with this worker's NDI output name and a
                // target that disappeared triggers one with "None". With no sign of life for more
                // than 20 s the process is killed and the loop ends; the stdout thread then
                // handles the exit.
                slave.watcherLoop = new Thread(() =>
                {
                    while (!exiting)
                    {
                        // Compares references, not contents, so this fires only when RouteTargets
                        // is replaced by a new dictionary.
                        if (NdiCloudServer.RouteTargets != slave.lastRouteTargets && slave.arguments.ContainsKey("routeTarget"))
                        {
                            // The request uses the latest NDI output name, which is null until the
                            // worker prints it.
                            string routeTargetName = (string)slave.arguments["routeTarget"]["name"];
                            if (NdiCloudServer.RouteTargets.ContainsKey(routeTargetName)
                                && !slave.lastRouteTargets.ContainsKey(routeTargetName))
                            {
                                // New route target is available
                                RouteTargetRequest(slave.arguments, slave.slaveMessageCallback, slave.ndiOutputName.Value);
                            }
                            else if (!NdiCloudServer.RouteTargets.ContainsKey(routeTargetName)
                                    && slave.lastRouteTargets.ContainsKey(routeTargetName))
                            {
                                // Route target lost
                                RouteTargetRequest(slave.arguments, slave.slaveMessageCallback, "None");
                            }

                            // Remembers the current dictionary so the same change is not acted on
                            // twice.
                            slave.lastRouteTargets = NdiCloudServer.RouteTargets;
                        }

                        if (slave.aliveTime > 0)
                        {
                            // 200,000,000 ticks of 100 ns each are 20 s.
                            if (DateTime.UtcNow.Ticks - slave.aliveTime > 200000000L)
                            {
                                // A null process just ends the loop.
                                if (slave.process == null)
                                {
                                    break;
                                }
                                try
                                {
                                    slave.process.Kill();
                                    Logger.Info("Killing dead slave");
                                }
                                catch (Exception) { }
                                // The loop ends after a single kill attempt; exit handling is left
                                // to the stdout thread.
                                break;
                            }
                        }
                        Thread.Sleep(1000);
                    }
                });
                slave.watcherLoop.Start();
                slave.messageLoopStdout = new Thread(() =>
                {
                    // The first SRT statistics line (window_congestion) is dropped and only the
                    // ones after it are forwarded, in both the raw and the parsed paths.
                    bool firstStats = false; // SRT statistics workaround
                    // connectionType 6 is the "retransmit" mode; its realFps lines are sent as
                    // routerStats with the first NDI source name attached.
                    bool isRouterStats = (int?)slave.arguments["connectionType"] == 6;
                    while (true)
                    {
                        // A null line means the worker closed stdout, which ends the loop.
                        var line = proc.StandardOutput.ReadLine();
                        if (line == null) break;
                        // Frequent statistics, image and free-audio lines are kept out of the log.
                        if (!line.Contains("avg_time") && !line.Contains("sid") && !line.Contains("\"image\"")
                            && !isFreeAudio)
                        {
                            Logger.Debug(line);
                        }
                        // Status lines are matched in order and the first match wins; every line
                        // also reaches the JSON handling below unless a branch continues or
                        // breaks.
                        if (line == "connected")
                        {
                            onSlaveMessage("srtConnected");
                        }
                        else if (line == "srt_connect: error")
                        {
                            // A connect timeout is final for this worker: the key is removed so
                            // its exit is not followed by a restart.
                            var data = new JObject();
                            data["message"] = "Connect timed out";
                            onSlaveMessage("srtConnectionFailed", data);
                            slaves.Remove(key);
                        }
                        else if (line == "srt receive timeout reached")
                        {
                            onSlaveMessage("srtReceiveTimeoutReached");
                        }
                        else if (line == "rtmp connected")
                        {
                            onSlaveMessage("rtmpConnected");
                        }
                        else if (line == "rist connected")
                        {
                            onSlaveMessage("ristConnected");
                        }
                        else if (line.Contains("Could not open rtmp stream"))
                        {
                            onSlaveMessage("rtmpConnectionFailed");
                            slaves.Remove(key);
                        }
                        else if (line == "webrtc signed in")
                        {
                            onSlaveMessage("webRtcConnected");
                        }
                        else if (line == "webrtc error")
                        {
                            onSlaveMessage("webRtcError");
                        }
                        else if (line.Contains("ICEConnectionState"))
                        {
                            // Example: "ICEConnectionState: 3" splits into "ICEConnectionState"
                            // and " 3", giving state 3; a non-numeric value sends nothing.
                            string[] arr = line.Split(':');
                            if (arr.Length >= 2)
                            {
                                if (int.TryParse(arr[1].Trim(), out int iceState))
                                {
                                    onSlaveMessage("iceConnectionState", new JObject {
                                        { "state", iceState }
                                    });
                                }
                            }
                        }
                        else if (line.Contains("recording started"))
                        {
                            onSlaveMessage("recordingStarted");
                        }
                        else if (line.Contains("thumbs started"))
                        {
                            onSlaveMessage("thumbsStarted");
                        }
                        else if (line.Contains("multiview running"))
                        {
                            onSlaveMessage("multiviewStarted");
                        }
                        else if (line.Contains("NDI sender:"))
                        {
                            // "NDI sender: " is 12 characters, so "NDI sender: Studio Out" yields
                            // "Studio Out", which assumes the prefix starts the line. The name is
                            // then used to request the route target and to report routerOutput,
                            // and an ndiError with a null message is sent alongside.
                            slave.ndiOutputName.Value = line.Substring(12, line.Length - 12);
                            RouteTargetRequest(slave.arguments, onSlaveMessage, slave.ndiOutputName.Value);
                            onSlaveMessage("ndiError", new JObject {
                                { "message", null }
                            });
                            if (slave.arguments.ContainsKey("route"))
                            {
                                string route = (string)slave.arguments["route"];
                                onSlaveMessage("routerOutput", new JObject() {
                                    { "route", route },
                                    { "outSource", slave.ndiOutputName.Value }
                                });
                            }
                        }
                        else if (line.Contains("NDI source not found:"))
                        {
                            // A missing NDI source ends this worker: the error is reported and the
                            // key removed, so its exit does not restart it. The fatal lines
                            // further down follow the same pattern.
                            onSlaveMessage("ndiError", new JObject {
                                { "message", line }
                            });
                            slaves.Remove(key);
                        }
                        else if (line == ("No NDI sources found"))
                        {
                            onSlaveMessage("ndiError", new JObject {
                                {"message", line}
                            });
                            slaves.Remove(key);
                        }
                        else if (line.Contains("Could not create NDI source:"))
                        {
                            onSlaveMessage("ndiError", new JObject {
                                { "message", line }
                            });
                            slaves.Remove(key);
                        }
                        else if (line == ("Did not receive NDI frames for 10s"))
                        {
                            onSlaveMessage("ndiError", new JObject {
                                { "message", line }
                            });
                            slaves.Remove(key);
                        }
                        else if (line.Contains("Could not create dante instance"))
                        {
                            onSlaveMessage("danteError", new JObject {
                                { "message", line }
                            });
                            slaves.Remove(key);
                        }
                        else if (line.Contains("Failed to create BM"))
                        {
                            onSlaveMessage("blackmagicError", new JObject {
                                { "message", line }
                            });
                            slaves.Remove(key);
                        }
                        else if (line == "failed to get webcontrol url")
                        {
                            onSlaveMessage("ndiError", new JObject {
                                { "message", "Web UI not found" }
                            });
                            slaves.Remove(key);
                        }
                        else if (line.StartsWith("failed to bind:"))
                        {
                            // The last character is read as a digit and added to the configured
                            // port: port 9000 and a line ending in "2" report "Failed to listen:
                            // 9002". The key is removed even when that character is not a digit,
                            // though no message is sent then.
                            if (int.TryParse(line.Substring(line.Length - 1, 1), out int offset))
                            {
                                onSlaveMessage("ndiError", new JObject {
                                    { "message", "Failed to listen: " + ((int)slave.arguments["port"] + offset) }
                                });
                            }
                            slaves.Remove(key);
                        }
                        else if (!isWebRtc && line.Contains("overloaded")
                            && (line.StartsWith("encoder") || line.StartsWith("decoder")))
                        {
                            var data = new JObject();
                            // The first word names the overloaded side: "encoder..." reports tx,
                            // "decoder..." rx. WebRTC workers never send this message.
                            data["side"] = line.StartsWith("encoder") ? "tx" : "rx";
                            onSlaveMessage("codecOverloaded", data);
                        }
                        else if (line.Contains("CUDA init failed. Exiting"))
                        {
                            onSlaveMessage("ndiError", new JObject {
                                { "message", "CUDA not supported" }
                            });
                            slaves.Remove(key);
                        }
                        else if (line.Contains("ATEM socket connected"))
                        {
                            // ATEM lines are reported with their full text; neither branch removes
                            // the key.
                            onSlaveMessage("atemConnected", new JObject{
                                { "message", line }
                            });
                        }
                        else if (line.Contains("ATEM socket timed out"))
                        {
                            onSlaveMessage("atemError", new JObject{
                                {"message", line}
                            });
                        }
                        else if (line.StartsWith("onMeetingStatusChanged:"))
                        {
                            // Only the first number is used: 3 marks the meeting connected and 7
                            // disconnected, other values change nothing. zoomConnected keeps the
                            // state for repeated StartNdiSlave calls.
                            Match match = Regex.Match(line, @"onMeetingStatusChanged:\s+(\d+)\s+(\d+)");
                            int newStatus = int.Parse(match.Groups[1].Value);

                            if (newStatus == 3)
                            {
                                onSlaveMessage("zoomConnected");
                                zoomConnected[key] = true;
                            }
                            else if (newStatus == 7)
                            {
                                onSlaveMessage("zoomDisconnected");
                                zoomConnected[key] = false;
                            }
                        }
                        else if (line.Contains("InitSDK failed") || line.Contains("Join meeting failed") || line.Contains("Auth failed"))
                        {
                            // Keeps the text before the first colon: "Auth failed: 5" is sent as
                            // "Auth failed".
                            int i = line.IndexOf(':');
                            if (i > 0) line = line.Substring(0, i);
                            onSlaveMessage("zoomError", new JObject {
                                {"message", line}
                            });
                            slaves.Remove(key);
                            zoomConnected[key] = false;
                        }
                        else if (line.Contains("Driver does not support")
                            || line.Contains("Cannot load nvcuda.dll")
                            || line.Contains("No NVENC capable devices found")
                            || line.Contains("Cannot load NvEncodeAPIGetMaxSupportedVersion")
                            || line.Contains("Cannot load libcuda.so"))
                        {
                            // Names the codec when the line mentions it: a line with "hevc_nvenc"
                            // gives "NVENC H265 not supported", one with neither codec gives
                            // "NVENC not supported".
                            string msg = "NVENC ";
                            if (line.Contains("hevc_nvenc")) msg += "H265 ";
                            else if (line.Contains("h264_nvenc")) msg += "H264 ";
                            msg += "not supported";
                            onSlaveMessage("ndiError", new JObject {
                                {"message", msg}
                            });
                            slaves.Remove(key);
                        }
                        else if (line.Contains("OpenEncodeSessionEx failed: out of memory"))
                        {
                            // Same codec naming as above, reporting that the limit on concurrent
                            // encoder sessions was hit.
                            string msg = "NVENC ";
                            if (line.Contains("hevc_nvenc")) msg += "H265 ";
                            else if (line.Contains("h264_nvenc")) msg += "H264 ";
                            msg += "maximum number of concurrent streams reached";
                            onSlaveMessage("ndiError", new JObject {
                                {"message", msg}
                            });
                            slaves.Remove(key);
                        }
                        else if (line.Contains("Error: videotoolbox does not support"))
                        {
                            onSlaveMessage("ndiError", new JObject {
                                {"message", line}
                            });
                            slaves.Remove(key);
                        }
                        else if (line.Contains("The hardware encoder may be busy, or not supported"))
                        {
                            onSlaveMessage("ndiError", new JObject {
                                { "message", "Hardware encoder is not supported" }
                            });
                            slaves.Remove(key);
                        }
                        else if (line.Contains("Error initializing an internal MFX session")
                            || line.Contains("qsv not supported"))
                        {
                            onSlaveMessage("ndiError", new JObject {
                                { "message", "QuickSync encoder is not supported" }
                            });
                            slaves.Remove(key);
                            // Besides removing the key, this branch leaves the read loop at once
                            // and goes straight to the exit wait below.
                            break;
                        }
                        else if (line.Contains("Interlaced alpha not supported for"))
                        {
                            onSlaveMessage("ndiError", new JObject {
                                { "message", line }
                            });
                            slaves.Remove(key);
                        }
                        else if (line.Contains("No video frames received"))
                        {
                            onSlaveMessage("ndiError", new JObject {
                                { "message", line }
                            });
                            slaves.Remove(key);
                        }
                        else if ((line.StartsWith("Whip") || line.StartsWith("Whep"))
                            && (line.Contains("failed to connect") || line.Contains("failed to get turn server")))
                        {
                            onSlaveMessage("ndiError", new JObject {
                                { "message", line }
                            });
                            slaves.Remove(key);
                        }
                        else if (line.Contains("Video codecs do not match")
                            || line.Contains("Audio codecs do not match")
                            || line.Contains("Unsupported NDI source")
                            || line.Contains("NDI source has"))
                        {
                            onSlaveMessage("ndiError", new JObject {
                                { "message", line }
                            });
                            slaves.Remove(key);
                        }
                        else if (Regex.IsMatch(line, "Failed to (config|parse) filter graph"))
                        {
                            onSlaveMessage("ndiError", new JObject {
                                { "message", line }
                            });
                            slaves.Remove(key);
                        }
                        else if (line.StartsWith("remove ignored"))
                        {
                            // Keeps the text after ": ": "remove ignored: slot 4" is sent as "slot
                            // 4". The key stays, so the worker keeps running.
                            int i = line.IndexOf(':');
                            if (i > 0) line = line.Substring(i + 2);
                            onSlaveMessage("removeFailed", new JObject {
                                { "message", line }
                            });
                        }
                        else if (line.Contains("kinesis stdInThread started"))
                        {
                            // Empty strings leave the stored credentials unchanged, so this
                            // resends the ones saved in the arguments. Every slot recorded for the
                            // worker's channel is then replayed as addStream, so a restarted
                            // worker learns streams added before it started.
                            SendKinesisCredentialsToSlave(slave, "", "", "");

                            if (slots.TryGetValue((string)slave.arguments["kinesisChannelName"], out var obj))
                            {
                                foreach (var k in obj)
                                {
                                    WriteToSlave(slave, JsonConvert.SerializeObject(new
                                    {
                                        command = "addStream",
                                        clientId = k.Value.clientId,
                                        name = k.Value.name,
                                        slot = k.Key,
                                        outgoing = k.Value.outgoing,
                                        incoming = k.Value.incoming
                                    }));
                                }
                            }
                        }
                        else
                        {
                            // Lines that matched none of the branches above get free-audio
                            // handling here; for other workers they only reach the JSON handling
                            // below.
                            if (isFreeAudio)
                            {
                                // Free-audio workers print lines beginning with "[" while running;
                                // each one counts as a sign of life for the watcher.
                                if (line.StartsWith("["))
                                {
                                    slave.aliveTime = DateTime.UtcNow.Ticks;
                                }
                                else if (Regex.IsMatch(line, "No (input|output) device found"))
                                {
                                    onSlaveMessage("ndiError", new JObject {
                                        { "message", line }
                                    });
                                    slaves.Remove(key);
                                    continue;
                                }
                            }
                        }

                        // Fast path when a raw callback exists: JSON lines are recognized by
                        // substring and passed on unparsed. Lines not matched here fall through to
                        // the full parse below.
                        if (onSlaveRawMessage != null && line.StartsWith("{"))
                        {
                            // One trailing comma is dropped, so a line like {"a":1}, is forwarded
                            // as {"a":1}.
                            string json = line.EndsWith(",") ? line.Substring(0, line.Length - 1) : line;
                            if (json.Contains("\"image\""))
                            {
                                slave.aliveTime = DateTime.UtcNow.Ticks;
                                onSlaveRawMessage("previewImage", json);
                                // continue skips the full parse, so these lines reach only the raw
                                // callback.
                                continue;
                            }
                            else if (!isRouterStats && json.Contains("\"realFps\""))
                            {
                                slave.aliveTime = DateTime.UtcNow.Ticks;
                                onSlaveRawMessage("stats", json);
                                continue;
                            }
                            else if (json.Contains("\"window_congestion\""))
                            {
                                slave.aliveTime = DateTime.UtcNow.Ticks;
                                if (firstStats)
                                {
                                    // Pulls rtt out of the text without parsing; "rtt":45.5 gives
                                    // 45.5, read with the invariant culture so a decimal point
                                    // works under any locale.
                                    Match match = Regex.Match(json, @"""rtt"":(\d+\.?\d*)");
                                    if (match.Success)
                                    {
                                        double rtt = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                                        // Example: latency 120 gives 40, so an rtt of 45 logs a
                                        // warning while 30 does not; the statistics are forwarded
                                        // either way.
                                        double latency = (double)slave.arguments["latency"] / 3.0;
                                        if (rtt > latency)
                                        {
                                            Logger.Warn($"RTT ({((int)rtt)}) has exceeded 1/3 of SRT latency ({((int)latency)}).");
                                        }
                                    }
                                    onSlaveRawMessage("srtStatistics", json);
                                }
                                firstStats = true;
                                continue;
                            }
                        }

                        try
                        {
                            // Any line that parses as a JSON object counts as a sign of life;
                            // lines that do not parse are dropped by the catch below. The first
                            // recognized key decides the message.
                            var json = JObject.Parse(line.EndsWith(",") ? line.Substring(0, line.Length - 1) : line);
                            // Only an empty object {} has no values, so only it can end in
                            // idlePing; a non-empty object with no recognized key sends nothing.
                            bool stdoutWorks = !json.HasValues;
                            slave.aliveTime = DateTime.UtcNow.Ticks;

                            if (json["window_congestion"] != null)
                            {
                                if (firstStats)
                                {
                                    // Same check as on the fast path but with the rtt taken from
                                    // the parsed object; a missing rtt throws and the catch drops
                                    // the line.
                                    double rtt = (double)json["rtt"];
                                    double latency = (double)slave.arguments["latency"];
                                    latency /= 3.0;

                                    if (rtt > latency)
                                    {
                                        Logger.Warn($"RTT ({((int)rtt)}) has exceeded 1/3 of SRT latency ({((int)latency)}).");
                                    }
                                    if (Settings.ExtensiveLogging)
                                    {
                                        Logger.Debug("SRT stats (" + ((int)slave.arguments["port"]).ToString() + ") " + json.ToString(Formatting.None));
                                    }
                                    onSlaveMessage("srtStatistics", json);
                                }
                                firstStats = true;
                            }
                            else if (json["sid"] != null && (string)slave.arguments["role"] == "rx")
                            {
                                onSlaveMessage("rawSrtStatistics", json);
                            }
                            else if (json["image"] != null)
                            {
                                onSlaveMessage("previewImage", json);
                            }
                            else if (json["realFps"] != null)
                            {
                                string msg = "stats";
                                if (isRouterStats)
                                {
                                    msg = "routerStats";
                                    // Router statistics get realFps copied to fps and the first
                                    // entry of ndiSourceNames as source; without such an entry the
                                    // line is skipped.
                                    json["fps"] = json["realFps"];
                                    try
                                    {
                                        json["source"] = slave.arguments["ndiSourceNames"][0];
                                    }
                                    catch { continue; }
                                }

                                onSlaveMessage(msg, json);
                            }
                            else if (json["tx"] != null)
                            {
                                // Adds the current Unix time in milliseconds.
                                json["time"] = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
                                onSlaveMessage("webrtcStatistics", json);
                            }
                            else if (json["ndiFailOverSourceName"] != null)
                            {
                                onSlaveMessage("ndiFailOverStatus", json);
                            }
                            else if (json["utcTimestamp"] != null)
                            {
                                Logger.Info("utcTimestamp Daemon");
                                // Stores this worker's timestamp, then tells every receiver in the
                                // same utcGroupId the lowest stored timestamp of the group.
                                // Receivers that have not reported yet still hold 0, so with 0,
                                // 1000 and 1200 stored each gets utcAdvanceValue 0. If no receiver
                                // matches, First throws and the catch drops the line.
                                slave.utcTimestamp.Value = (long)json["utcTimestamp"];
                                IEnumerable<KeyValuePair<int, Slave>> _slaves = slaves.Where(i =>
                                    (string)i.Value.arguments["role"] == "rx"
                                    && i.Value.arguments.ContainsKey("utcGroupId")
                                    && (string)i.Value.arguments["utcGroupId"] == (string)slave.arguments["utcGroupId"]
                                );
                                long lowest = _slaves.OrderBy(i => i.Value.utcTimestamp.Value).First().Value.utcTimestamp.Value;
                                foreach (KeyValuePair<int, Slave> target in _slaves)
                                {
                                    Logger.Info("writing to slave " + target.Key.ToString());
                                    // Written straight to stdin, so a failed write throws into the
                                    // catch and the remaining group members are not told.
                                    target.Value.process.StandardInput.WriteLine(JsonConvert.SerializeObject(new
                                    {
                                        utcAdvanceValue = lowest
                                    }));
                                }
                            }
                            else if (json["utcDelay"] != null)
                            {
                                // Also kept in utcDelay for GetUtcDelays.
                                slave.utcDelay.Value = (long)json["utcDelay"];
                                onSlaveMessage("utcDelay", json);
                            }
                            else if (json["levels"] != null)
                            {
                                onSlaveMessage("levels", json);
                            }
                            else if (json["danteActivated"] != null)
                            {
                                onSlaveMessage("danteActivation", json);
                            }
                            else if (json["peer_cumulative_stats"] != null || json["flow_cumulative_stats"] != null)
                            {
                                onSlaveMessage("ristStats", json);
                            }
                            else if (json["participants"] != null)
                            {
                                // Stored so StartNdiSlave can replay it to a client that asks
                                // again.
                                zoomParticipants[key] = json;
                                onSlaveMessage("zoomParticipants", json);
                            }
                            else if (stdoutWorks)
                            {
                                onSlaveMessage("idlePing", json);
                            }
                        }
                        catch { }
                    }
                    try
                    {
                        // stdout can close before the process is fully gone; polling every 10 ms
                        // until HasExited lets Slave_Exited read ExitCode.
                        // InvalidOperationException, raised when the Process no longer refers to a
                        // process, skips the exit handling.
                        while (!proc.HasExited)
                        {
                            Thread.Sleep(10);
                        }
                        onSlaveMessage("exited");
                        // Within this class only this thread calls Slave_Exited; the stderr thread
                        // just ends.
                        Slave_Exited(proc, EventArgs.Empty);
                    }
                    catch (InvalidOperationException) { }
                });
                slave.messageLoopStderr = new Thread(() =>
                {
                    // stderr carries file-transfer progress and some JSON output; it is handled
                    // like stdout but with fewer message types.
                    bool isRouterStats = (int?)slave.arguments["connectionType"] == 6;
                    while (true)
                    {
                        var line = proc.StandardError.ReadLine();
                        if (line == null) break;
                        // Every stderr line of a file transfer is logged and matched: "Writing
                        // output to" or "Target connected" means started, "Download COMPLETE." or
                        // "Buffers flushed" finished; "SRT error" or "Error opening file" fails
                        // either side, and "Connection closed" fails only the sender.
                        if (isFileTransfer)
                        {
                            Logger.Debug(line);
                            if (line.Contains("Writing output to") || line.Contains("Target connected"))
                            {
                                onSlaveMessage("fileTransferStarted");
                            }
                            else if (line == "Download COMPLETE." || line == "Buffers flushed")
                            {
                                onSlaveMessage("fileTransferFinished");
                            }
                            else if ((((string)slave.arguments["role"]) == "tx" && line.Contains("Connection closed"))
                                || line.Contains("SRT error") || line.Contains("Error opening file"))
                            {
                                onSlaveMessage("fileTransferFailed");
                            }
                        }

                        // Same fast path as on stdout, but without trailing-comma removal and
                        // without SRT statistics.
                        if (onSlaveRawMessage != null && line.StartsWith("{"))
                        {
                            if (line.Contains("\"image\""))
                            {
                                slave.aliveTime = DateTime.UtcNow.Ticks;
                                onSlaveRawMessage("previewImage", line);
                                continue;
                            }
                            else if (!isRouterStats && line.Contains("\"realFps\""))
                            {
                                slave.aliveTime = DateTime.UtcNow.Ticks;
                                if (Settings.ExtensiveLogging)
                                {
                                    Logger.Debug("Connection stats (" + ((int)slave.arguments["port"]).ToString() + ") " + line);
                                }
                                onSlaveRawMessage("stats", line);
                                continue;
                            }
                        }

                        try
                        {
                            // Parsing failures are dropped by the catch below; every object that
                            // parses counts as a sign of life.
                            var json = JObject.Parse(line);
                            slave.aliveTime = DateTime.UtcNow.Ticks;

                            if (json["image"] != null)
                            {
                                onSlaveMessage("previewImage", json);
                            }
                            else if (json["realFps"] != null)
                            {
                                string msg = "stats";
                                if (isRouterStats)
                                {
                                    msg = "routerStats";
                                    json["fps"] = json["realFps"];
                                    try
                                    {
                                        json["source"] = slave.arguments["ndiSourceNames"][0];
                                    }
                                    catch { continue; }
                                }

                                // Router statistics are not logged here even with ExtensiveLogging
                                // on.
                                if (!isRouterStats && Settings.ExtensiveLogging)
                                {
                                    Logger.Debug("Connection stats (" + ((int)slave.arguments["port"]).ToString() + ") " + json.ToString(Formatting.None));
                                }
                                onSlaveMessage(msg, json);
                            }
                            else
                            {
                                json["time"] = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
                                onSlaveMessage("webrtcStatistics", json);
                            }
                        }
                        catch { }
                    }
                });
                // The watcher was started first; both readers start only after the entry is in
                // slaves.
                slave.messageLoopStdout.Start();
                slave.messageLoopStderr.Start();
                return StartSlaveResult.Success;
            }
            // proc.Start returned false, so nothing was added to slaves.
            return StartSlaveResult.Failed;
        }

        /// <summary>
        /// Failed covers both a worker that was already running, which only had its status re-sent,
        /// and a process that did not start.
        /// </summary>
        public enum StartSlaveResult
        {
            Failed = 0,
            Success = 1,
            DanteActivationInvalid = 2,
            MaxConnectionsReached = 3
        }

        /// <summary>
        /// Collects keys of workers whose lectureMode argument is 1. An exception during the scan
        /// ends it and returns the keys found so far.
        /// </summary>
        public static List<int> GetLectureModeSlaves()
        {
            List<int> ret = new List<int>();
            try
            {
                foreach (var k in slaves)
                {
                    if (k.Value.arguments.ContainsKey("lectureMode") && (int)k.Value.arguments["lectureMode"] == 1)
                    {
                        ret.Add(k.Key);
                    }
                }
            }
            catch { }
            return ret;
        }

        public static void HandleSetOnAir(JObject data)
        {
            string channel = (string)data["kinesisChannelName"];
            // Finds the sending worker for the channel; with no match FirstOrDefault yields a
            // default entry whose process is null.
            var k = slaves.FirstOrDefault(i =>
                i.Value.arguments.ContainsKey("role")
                && (string)i.Value.arguments["role"] == "tx"
                && i.Value.arguments.ContainsKey("kinesisChannelName")
                && (string)i.Value.arguments["kinesisChannelName"] == channel
            );
            // No sending worker for the channel: nothing is sent.
            if (k.Value.process == null) return;
            // A present ndiAudioSource selects setOnAir with that index; without it setGreenRoom
            // is sent with 0. The write goes straight to stdin, so a failed write throws to the
            // caller.
            bool add = data.ContainsKey("ndiAudioSource");
            k.Value.process.StandardInput.WriteLine(JsonConvert.SerializeObject(new
            {
                command = add ? "setOnAir" : "setGreenRoom",
                clientId = (string)data["clientId"],
                ndiAudioSource = add ? (int)data["ndiAudioSource"] : 0
            }));
        }

        /// <summary>
        /// Does nothing for a default Slave (null process) and swallows write failures, so callers
        /// cannot tell whether the command arrived.
        /// </summary>
        private static void WriteToSlave(Slave slave, string msg)
        {
            if (slave.process == null) return;
            try
            {
                slave.process.StandardInput.WriteLine(msg);
            }
            catch (Exception) { }
        }

        private static void SendKinesisCredentialsToSlave(Slave slave, string accessKey, string secretKey, string sessionToken)
        {
            try
            {
                // Stored credentials are replaced only when all three values are non-empty; the
                // stored values are then always sent, which lets callers pass empty strings to
                // resend them.
                if (!string.IsNullOrEmpty(accessKey) && !string.IsNullOrEmpty(secretKey) && !string.IsNullOrEmpty(sessionToken))
                {
                    slave.arguments["kinesisAccessKey"] = accessKey;
                    slave.arguments["kinesisSecretKey"] = secretKey;
                    slave.arguments["kinesisSessionToken"] = sessionToken;
                }
                // The keyword-named fields use the @ prefix, so the worker receives "public",
                // "private" and "token".
                WriteToSlave(slave, JsonConvert.SerializeObject(new
                {
                    command = "kinesisCredentials",
                    @public = (string)slave.arguments["kinesisAccessKey"],
                    @private = (string)slave.arguments["kinesisSecretKey"],
                    token = (string)slave.arguments["kinesisSessionToken"]
                }));
            }
            catch (Exception) { }
        }

        public static void HandleUpdateCredentials(JObject data)
        {
            string channel = (string)data["kinesisChannelName"];
            // With no sending worker the default entry has null arguments; the access throws
            // inside SendKinesisCredentialsToSlave's try and nothing is sent.
            var k = slaves.FirstOrDefault(i =>
                i.Value.arguments.ContainsKey("role")
                && (string)i.Value.arguments["role"] == "tx"
                && i.Value.arguments.ContainsKey("kinesisChannelName")
                && (string)i.Value.arguments["kinesisChannelName"] == channel
            );
            SendKinesisCredentialsToSlave(k.Value, (string)data["kinesisAccessKey"], (string)data["kinesisSecretKey"], (string)data["kinesisSessionToken"]);
        }

        public static bool HandleRemoveStream(JObject data)
        {
            string channel = (string)data["channel"];
            int slot = (int)data["slot"];
            // The slot leaves slots before the worker is looked up, so it is gone even when false
            // is returned for a missing worker.
            if (slots.ContainsKey(channel) && slots[channel].ContainsKey(slot))
            {
                string clientId = slots[channel][slot].clientId;

                slots[channel].Remove(slot);

                var k = slaves.FirstOrDefault(i =>
                    i.Value.arguments.ContainsKey("role")
                    && (string)i.Value.arguments["role"] == "tx"
                    && i.Value.arguments.ContainsKey("kinesisChannelName")
                    && (string)i.Value.arguments["kinesisChannelName"] == channel
                );

                // True only when a sending worker exists; WriteToSlave swallows write failures, so
                // true does not confirm delivery.
                if (k.Value.process != null)
                {
                    WriteToSlave(k.Value, JsonConvert.SerializeObject(new
                    {
                        command = "removeStream",
                        clientId = clientId,
                        slot = slot
                    }));
                    return true;
                }
                else
                {
                    Logger.Error("Ignoring invalid removeStream");
                    return false;
                }
            }
            else
            {
                Logger.Error("Ignoring invalid removeStream2");
                return false;
            }
        }

        public static int HandleAddStream(JObject data)
        {
            string channel = (string)data["channel"];
            string clientId = (string)data["clientId"];
            string streamName = (string)data["name"];
            int slotNumber = (int)data["slot"];
            bool incoming = (bool)data["incoming"];
            bool outgoing = (bool)data["outgoing"];

            if (!slots.ContainsKey(channel))
            {
                slots.Add(channel, new Dictionary<int, StreamInfo>());
            }
            // An existing slot number is overwritten. The slot stays recorded even when -1 is
            // returned, so it is replayed once a worker for the channel reports its stdin thread
            // started.
            slots[channel][slotNumber] = new StreamInfo
            {
                clientId = clientId,
                name = streamName,
                incoming = incoming,
                outgoing = outgoing
            };

            // The addStream command goes only to the sending worker of the channel.
            var k = slaves.FirstOrDefault(i =>
                i.Value.arguments.ContainsKey("role")
                && (string)i.Value.arguments["role"] == "tx"
                && i.Value.arguments.ContainsKey("kinesisChannelName")
                && (string)i.Value.arguments["kinesisChannelName"] == channel
            );

            if (k.Value.process != null)
            {
                WriteToSlave(k.Value, JsonConvert.SerializeObject(new
                {
                    command = "addStream",
                    clientId = clientId,
                    name = streamName,
                    slot = slotNumber,
                    outgoing = outgoing,
                    incoming = incoming
                }));
                // Returns the slot number as confirmation; write failures are swallowed by
                // WriteToSlave.
                return slotNumber;
            }
            else
            {
                Logger.Error("Ignoring invalid addStream");
                return -1;
            }
        }

        public static Dictionary<int, long> GetUtcDelays()
        {
            try
            {
                // Example: a delay of 50 for key 1 and -1 for key 2 gives {1: 50}. Any exception
                // while enumerating returns null.
                return slaves.Where(s => s.Value.utcDelay.Value != -1).ToDictionary(t => t.Key, t => t.Value.utcDelay.Value);
            }
            catch { return null; }
        }

        //Stops a ndi slave, either via json shutdown or killing
        public static bool StopNdiSlave(JObject parameters)
        {
            int key = (int)parameters["_key"];
            // A missing key leaves slave as the default struct, whose null process makes the
            // method return false.
            slaves.TryGetValue(key, out var slave);
            if (slave.process != null)
            {
                try
                {
                    try
                    {
                        // Releases the proxy port that StartNdiSlave registered for a
                        // connectionType 5 receiver.
                        if (slave.arguments["connectionType"] != null && (int)slave.arguments["connectionType"] == 5 && (string)slave.arguments["role"] == "rx")
                        {
                            FenlerioDaemon.OnProxyConnectionsUpdated((int)slave.arguments["port"], "", false);
                        }
                        // Zoom workers are asked to shut down over stdin instead of being killed;
                        // removing the key keeps their exit from being followed by a restart.
                        if (slave.arguments["meetingId"] != null)
                        {
                            WriteToSlave(slave, JsonConvert.SerializeObject(new { command = "shutdown" }));
                            try
                            {
                                slaves.Remove(key);
                            } catch { }
                            return true;
                        }
                    } catch(Exception) { }
                    // Clears the route target channel by requesting it with the source name
                    // "None".
                    RouteTargetRequest(slave.arguments, slave.slaveMessageCallback, "None");
                    // The key is removed before the kill so that, when the stdout thread reports
                    // the exit, Slave_Exited finds no entry and does not restart the worker.
                    slaves.Remove(key);
                    KillSlave(slave);
                    // Waits up to 3 s for the process and up to 2 s for each thread field that is
                    // set.
                    DisposeSlave(slave);

                }
                catch (Exception) { }
                try
                {
                    // Starts again the MeldeFenRunner service that StartNdiSlave stopped for a
                    // webRtc receiver.
                    if ((string)slave.arguments["role"] == "rx")
                    {
                        if (slave.arguments["webRtc"] != null && (bool)slave.arguments["webRtc"])
                        {
                            StartStopMeldeFenRunner(false);
                        }
                    }
                }
                catch (Exception) { }
                // Returns true once a worker existed, even if killing or disposing it failed.
                return true;
            }
            else
            {
                return false;
            }
        }

        //Stops all slaves and the watcher threads
        public static void Shutdown()
        {
            // Set first, so Slave_Exited ignores the exits caused below and every background loop
            // ends.
            exiting = true;
            try { recordingsWatcher.Abort(); } catch (Exception) { }
            try { deadSlavesCleaner.Abort(); } catch (Exception) { }
            foreach (var entry in slaves)
            {
                // Zoom workers get a shutdown command; all others are killed and disposed.
                if (entry.Value.arguments["meetingId"] != null)
                {
                    WriteToSlave(entry.Value, JsonConvert.SerializeObject(new { command = "shutdown" }));
                }
                else
                {
                    // A failure on one worker does not stop the loop over the rest.
                    try { KillSlave(entry.Value); DisposeSlave(entry.Value); } catch (Exception) { }
                }

            }
            // Cleared only after the loop so the enumeration above is not disturbed.
            slaves.Clear();
            // Kills NDI source listings still running in GetNdiSources.
            foreach (Process listSlave in listSourcesSlaves)
            {
                try
                {
                    listSlave.Kill();
                    listSlave.Dispose();
                }
                catch (Exception) { }

            }
            listSourcesSlaves.Clear();
        }

        //Kills all thumb only slaves
        public static void KillThumbOnlySlaves()
        {
            List<int> remove = new List<int>();
            try
            {
                foreach (KeyValuePair<int, Slave> entry in slaves)
                {
                    // Selects entries whose key is zero or negative. Only keys whose Kill
                    // succeeded are removed, after the scan; if the scan throws, it logs and
                    // removes those found so far.
                    if (entry.Key <= 0)
                    {
                        try { entry.Value.process.Kill(); remove.Add(entry.Key); } catch (Exception) { }
                    }
                }
            }
            catch (Exception)
            {
                Logger.Debug("collection modified 2");
            }
            foreach (var rem in remove)
            {
                slaves.Remove(rem);
            }
        }

        public static bool HandleLectureCmd(JObject data)
        {
            int key = (int)data["_key"];
            // data.data is forwarded as one JSON line to the worker's stdin; false when the key is
            // unknown or its process is null. Write failures throw to the caller.
            JObject cmd = (JObject)data["data"];

            if (slaves.ContainsKey(key))
            {
                var slave = slaves[key];
                if (slave.process != null)
                {
                    slave.process.StandardInput.WriteLine(JsonConvert.SerializeObject(cmd));
                    return true;
                }
            }

            return false;
        }

        private static void KillSlave(Slave slave)
        {
            // On macOS with the prores_videotoolbox encoder the worker gets signal 15 (SIGTERM),
            // which a process can handle before exiting; elsewhere Process.Kill ends it without
            // that chance.
            if (Utils.RunningPlatform == Utils.Platform.MACOS
                && slave.arguments["videoEncoder"] != null
                && (string)slave.arguments["videoEncoder"] == "prores_videotoolbox")
            {
                // The return value of sys_kill is not checked.
                sys_kill(slave.process.Id, 15);
            }
            else
            {
                slave.process.Kill();
            }
        }

        /// <summary>
        /// Each step is bounded and independent: up to 3 s for the process, then up to 2 s per
        /// thread, and a failure in one step does not skip the next.
        /// </summary>
        private static void DisposeSlave(Slave slave)
        {
            try
            {
                if (slave.process != null)
                {
                    slave.process.WaitForExit(3000);
                    slave.process.Dispose();
                }
            } catch (Exception) { }
            try
            {
                if (slave.messageLoopStdout != null)
                {
                    slave.messageLoopStdout.Join(2000);
                }
            } catch (Exception) { }
            try
            {
                if (slave.messageLoopStderr != null)
                {
                    slave.messageLoopStderr.Join(2000);
                }
            } catch (Exception) { }
            try
            {
                if (slave.watcherLoop != null)
                {
                    slave.watcherLoop.Join(2000);
                }
            } catch (Exception) { }
        }

        private static string GetAssetUrl(string asset)
        {
            // Appends a relative path to the environment's "api" URL, "/../upload/" on the legacy
            // backend and "/../../asset/" otherwise, so the asset path steps one or two segments
            // above the api path.
            return Utils.GetEnvironmentUrls(Settings.Environment, "wnc")["api"] + (NdiCloudServer.LegacyBackend ? "/../upload/" : "/../../asset/") + asset;
        }

        /// <summary>
        /// Blocks until the systemd unit has changed state. Stopping is checked every 2 s; if
        /// systemctl stop is still running then, it is replaced by systemctl kill, waited for, and
        /// followed by a 3 s pause. Starting is polled every 100 ms.
        /// </summary>
        private static void StartStopMeldeFenRunner(bool stop)
        {
            Logger.Info("MeldeFenRunner " + (stop ? "stopping" : "starting"));
            Process proc = Utils.CreateShellProcess("systemctl " + (stop ? "stop" : "start") + " MeldeFenRunner");
            proc.Start();
            while (!proc.HasExited)
            {
                Thread.Sleep(stop ? 2000 : 100);
                if (stop & !proc.HasExited)
                {
                    proc.Dispose();
                    proc = Utils.CreateShellProcess("systemctl kill MeldeFenRunner");
                    proc.Start();
                    Logger.Info("MeldeFenRunner killing");
                    proc.WaitForExit();
                    Logger.Info("MeldeFenRunner killed");
                    Thread.Sleep(3000);
                }
            }
            proc.Dispose();
            Logger.Info("MeldeFenRunner " + (stop ? "stopped" : "started"));
        }

        //Escapes a value so it stays a single argument inside quotes
        private static string EscapeArg(string value)
        {
            if (value == null) return null;
            // Follows the Windows command-line quoting rules: backslashes before a quote are
            // doubled and the quote gets its own backslash, so a\"b becomes a\\\"b.
            value = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so they do not escape the closing quote the caller
            // adds: c:\dir\ becomes c:\dir\\.
            return Regex.Replace(value, @"(\\+)$", @"$1$1");
        }

        //Create the CmdLine that will be injected to the proccess
        private static string CreateCmdLine(JObject parameters)
        {
            // webRtcPort, when present, takes the place of port.
            int port = parameters["webRtcPort"] != null ? parameters.Value<int>("webRtcPort") : parameters.Value<int>("port");
            // Starts with JSON output, the role as a flag (--rx or --tx) and the quoted ip; every
            // option after it ends with a space.
            string cmdLine = "--json --" + parameters.Value<string>("role") + " --ip \"" + EscapeArg(parameters.Value<string>("ip")) + "\" --port " + port + " ";
            if (parameters["connectTimeout"] != null)
            {
                cmdLine += "--connect-timeout " + parameters.Value<int>("connectTimeout").ToString() + " ";
            }
            else
            {
                // Without connectTimeout the worker gets 1000.
                cmdLine += "--connect-timeout 1000 ";
            }
            if (parameters["connectType"] != null)
            {
                // See connectTypes: 1 gives "--connect-type caller".
                cmdLine += "--connect-type " + connectTypes[parameters.Value<int>("connectType")] + " ";
            }
            if (parameters["kinesisChannelName"] != null)
            {
                // kinesisChannelName adds its own "--mode kinesis"; a connectionType below adds a
                // second --mode.
                cmdLine += "--mode kinesis ";
                cmdLine += "--kinesis-channel-name \"" + EscapeArg(parameters.Value<string>("kinesisChannelName")) + "\" ";
            }
            if (parameters["kinesisRegion"] != null)
            {
                cmdLine += "--kinesis-region \"" + EscapeArg(parameters.Value<string>("kinesisRegion")) + "\" ";
            }
            if (parameters["ndiSourceNames"] != null)
            {
                foreach (JToken ndiSourceName in parameters["ndiSourceNames"])
                {
                    // A null token gives a null string, which EscapeArg returns unchanged.
                    cmdLine += "--ndi-source \"" + EscapeArg(ndiSourceName?.ToString()) + "\" ";
                }
            }
            // ndiSourceNames and ndiSource both add --ndi-source; when both are present the worker
            // gets all of them.
            if (parameters["ndiSource"] != null)
            {
                cmdLine += "--ndi-source \"" + EscapeArg(parameters.Value<string>("ndiSource")) + "\" ";
            }
            if (parameters["blackmagicInputs"] != null)
            {
                foreach (JToken blackmagicInput in parameters["blackmagicInputs"])
                {
                    // Each input becomes "channels:input": channels 2 and input "1" give "2:1".
                    var value = blackmagicInput["channels"].Value<int>() + ":" + blackmagicInput["input"].Value<string>();
                    cmdLine += "--bm-input \"" + EscapeArg(value) + "\" ";
                }
            }
            if (parameters["streamOrder"] != null)
            {
                cmdLine += "--stream-order \"" + EscapeArg(parameters.Value<string>("streamOrder")) + "\" ";
            }
            if (parameters["outputs"] != null)
            {
                // Each output entry must carry output, type, displayMode, atemInput and
                // atemMeIndex, or a conversion throws; is10Bit is optional and selects bit depth
                // 10, otherwise 8.
                foreach (JToken output in parameters["outputs"])
                {
                    cmdLine += "--output \"" + EscapeArg(output["output"].Value<string>()) + "\" ";
                    cmdLine += "--output-type " + output["type"].Value<int>() + " ";
                    cmdLine += "--output-display-mode " + output["displayMode"].Value<int>() + " ";
                    bool is10Bit = output["is10Bit"] != null && output.Value<bool>("is10Bit");
                    cmdLine += "--output-bit-depth " + (is10Bit ? "10" : "8") + " ";
                    cmdLine += "--atem-input " + output["atemInput"].Value<int>() + " ";
                    cmdLine += "--atem-me-index " + output["atemMeIndex"].Value<int>() + " ";
                }
            }
            if (parameters["ndiOutput"] != null)
            {
                cmdLine += "--ndi-output \"" + EscapeArg(parameters.Value<string>("ndiOutput")) + "\" ";
            }
            if (parameters["audioMode"] != null)
            {
                cmdLine += "--audio-mode " + parameters.Value<int>("audioMode") + " ";
            }
            if (parameters["endpointName"] != null)
            {
                cmdLine += "--endpoint-name \"" + EscapeArg(parameters.Value<string>("endpointName")) + "\" ";
            }
            if (parameters["utcGroupId"] != null)
            {
                cmdLine += "--utc-group \"" + EscapeArg(parameters.Value<string>("utcGroupId")) + "\" ";
            }
            if (parameters["danteInterface"] != null)
            {
                cmdLine += "--dante-interface " + parameters.Value<int>("danteInterface") + " ";
            }
            if (parameters["numDanteChannels"] != null)
            {
                cmdLine += "--num-dante-channels " + parameters.Value<int>("numDanteChannels") + " ";
            }
            if (parameters["dantePort"] != null)
            {
                cmdLine += "--dante-port " + parameters.Value<int>("dantePort") + " ";
            }
            if (parameters["latency"] != null)
            {
                cmdLine += "--latency " + parameters.Value<int>("latency") + " ";
            }
            if (parameters["overhead"] != null)
            {
                cmdLine += "--overhead-bandwidth " + parameters.Value<int>("overhead") + " ";
            }
            if (parameters["webRtcRcWindowSize"] != null)
            {
                cmdLine += "--rc-window " + parameters.Value<int>("webRtcRcWindowSize") + " ";
            }
            // Boolean switches like this one are added only when the key is present and true.
            if (parameters["metaData"] != null && parameters.Value<bool>("metaData"))
            {
                cmdLine += "--meta-data ";
            }
            if (parameters["showTally"] != null && parameters.Value<bool>("showTally"))
            {
                cmdLine += "--show-tally ";
            }
            if (parameters["alpha"] != null && parameters.Value<bool>("alpha"))
            {
                cmdLine += "--alpha ";
            }
            if (parameters["trial"] != null && parameters.Value<bool>("trial"))
            {
                cmdLine += "--trial ";
            }
            // Hosts with less than 512 MB of memory get a longer minimum thumbnail
            // refresh interval and a smaller input buffer.
            long totalMemMb = GetTotalMemoryMb();
            // Memory is read once per command line; 0 (unknown) counts as not low-resource.
            bool lowResourceDevice = totalMemMb > 0 && totalMemMb < 512;
            if (parameters["thumbnailRefreshInterval"] != null)
            {
                // Floors the refresh interval: 5000 stays 5000 on a normal host but becomes 10000
                // below 512 MB, while 1000 becomes 3000 or 10000.
                int tri = lowResourceDevice
                    ? Math.Max(parameters.Value<int>("thumbnailRefreshInterval"), 10000)
                    : Math.Max(parameters.Value<int>("thumbnailRefreshInterval"), 3000);
                cmdLine += "--thumbnail-refresh-interval " + tri + " ";
            }
            if (parameters["showStats"] != null && parameters.Value<bool>("showStats"))
            {
                cmdLine += "--show-stats ";
            }
            if (parameters["recordOnly"] != null && parameters.Value<bool>("recordOnly"))
            {
                cmdLine += "--record-only ";
            }
            if (parameters["localMV"] != null && parameters.Value<bool>("localMV"))
            {
                cmdLine += "--local-mv ";
            }
            if (parameters["plainSrt"] != null && parameters.Value<bool>("plainSrt"))
            {
                cmdLine += "--plain-srt ";
            }
            if (parameters["dropPackets"] != null && parameters.Value<bool>("dropPackets"))
            {
                cmdLine += "--drop-packets ";
            }
            if (parameters["multiStreamAudio"] != null && parameters.Value<bool>("multiStreamAudio"))
            {
                cmdLine += "--multi-stream-audio ";
            }
            // Maps 0 to 6 onto mode names; any other value leaves "--mode" followed only by
            // spaces.
            if (parameters["connectionType"] != null)
            {
                cmdLine += "--mode ";
                if (parameters.Value<int>("connectionType") == 0)
                {
                    cmdLine += "single";
                }
                else if (parameters.Value<int>("connectionType") == 1)
                {
                    cmdLine += "multi-view";
                }
                else if (parameters.Value<int>("connectionType") == 2)
                {
                    cmdLine += "multi-stream";
                }
                else if (parameters.Value<int>("connectionType") == 3)
                {
                    cmdLine += "uncompressed-audio";
                }
                else if (parameters.Value<int>("connectionType") == 4)
                {
                    cmdLine += "data-channel";
                }
                else if (parameters.Value<int>("connectionType") == 5)
                {
                    cmdLine += "proxy";
                }
                else if (parameters.Value<int>("connectionType") == 6)
                {
                    cmdLine += "retransmit";
                }
                cmdLine += " ";
            }
            if (parameters["recordingType"] != null)
            {
                cmdLine += "--recording-type \"" + EscapeArg(parameters.Value<string>("recordingType")) + "\" ";
                // The recording directory comes from settings with backslashes turned into forward
                // slashes and is not passed through EscapeArg.
                cmdLine += "--recording-directory \"" + Settings.RecordingDirectory.Replace('\\', '/') + "\" ";
            }
            if (parameters["videoEncoder"] != null)
            {
                cmdLine += "--video-encoder \"" + EscapeArg(parameters.Value<string>("videoEncoder")) + "\" ";
            }
            if (parameters["debug"] != null && parameters.Value<bool>("debug"))
            {
                cmdLine += "--debug ";
            }
            if (Settings.Diagnostics != null)
            {
                // Diagnostics is nullable; only an explicit true adds the switch.
                if ((bool)Settings.Diagnostics)
                {
                    cmdLine += "--diagnostics ";
                }
            }
            if (parameters["password"] != null)
            {
                cmdLine += "--password \"" + EscapeArg(parameters.Value<string>("password")) + "\" ";
            }
            if (parameters["keyLength"] != null)
            {
                cmdLine += "--key-length " + parameters.Value<int>("keyLength") + " ";
            }
            // WebRTC without a whipUrl signals through the environment's "ws" URL; with a whipUrl
            // that URL is passed instead.
            if (parameters["webRtc"] != null && parameters.Value<bool>("webRtc") && parameters["whipUrl"] == null)
            {
                Dictionary<string, string> urls = Utils.GetEnvironmentUrls(Settings.Environment, "wnc");
                cmdLine += "--webrtc-url \"" + urls["ws"] + "\" ";
            }
            if (parameters["whipUrl"] != null)
            {
                cmdLine += "--whip-url \"" + EscapeArg(parameters.Value<string>("whipUrl")) + "\" ";
            }
            if (parameters["noTrickle"] != null && parameters.Value<bool>("noTrickle"))
            {
                cmdLine += "--no-trickle ";
            }
            if (parameters["webRtcStreamName"] != null)
            {
                cmdLine += "--webrtc-stream-name \"" + EscapeArg(parameters.Value<string>("webRtcStreamName")) + "\" ";
            }
            if (parameters["webRtcStreamId"] != null)
            {
                cmdLine += "--webrtc-stream-id \"" + EscapeArg(parameters.Value<string>("webRtcStreamId")) + "\" ";
            }
            if (parameters["webRtcToken"] != null)
            {
                cmdLine += "--webrtc-token \"" + EscapeArg(parameters.Value<string>("webRtcToken")) + "\" ";
            }
            if (parameters["connectionId"] != null)
            {
                string connectionId = "";
                // Accepts an integer or a string id; any other JSON type passes an empty id.
                if (parameters["connectionId"].Type == JTokenType.Integer)
                {
                    connectionId = parameters.Value<int>("connectionId").ToString();
                }
                else if (parameters["connectionId"].Type == JTokenType.String)
                {
                    connectionId = parameters.Value<string>("connectionId");
                }
                cmdLine += "--connection-id \"" + EscapeArg(connectionId) + "\" ";
            }
            if (parameters["opusBitrate"] != null)
            {
                cmdLine += "--opus-bitrate " + parameters.Value<int>("opusBitrate") + " ";
            }
            if (parameters["webRtcBitrate"] != null)
            {
                cmdLine += "--bitrate " + parameters.Value<int>("webRtcBitrate") + " ";
            }
            if (parameters["webRtcCodec"] != null)
            {
                cmdLine += "--webrtc-codec " + parameters.Value<int>("webRtcCodec") + " ";
            }
            if (parameters["turnServer"] != null)
            {
                cmdLine += "--turn-server \"" + EscapeArg(parameters.Value<string>("turnServer")) + "\" ";
            }
            if (parameters["turnUsername"] != null)
            {
                cmdLine += "--turn-username \"" + EscapeArg(parameters.Value<string>("turnUsername")) + "\" ";
            }
            if (parameters["turnPassword"] != null)
            {
                cmdLine += "--turn-password \"" + EscapeArg(parameters.Value<string>("turnPassword")) + "\" ";
            }
            if (parameters["turnMetered"] != null && parameters.Value<bool>("turnMetered"))
            {
                cmdLine += "--turn-metered ";
            }
            if (parameters["millicastToken"] != null)
            {
                cmdLine += "--millicast-token \"" + EscapeArg(parameters.Value<string>("millicastToken")) + "\" ";
            }
            if (parameters["gpuIndex"] != null)
            {
                cmdLine += "--gpu-index " + parameters.Value<int>("gpuIndex") + " ";
            }
            if (parameters["adobe"] != null && parameters.Value<bool>("adobe"))
            {
                cmdLine += "--adobe ";
            }
            if (parameters["gpuCompose"] != null && parameters.Value<bool>("gpuCompose"))
            {
                cmdLine += "--gpu-compose ";
            }
            if (parameters["composeGpu"] != null )
            {
                cmdLine += "--compose-gpu " + parameters.Value<int>("composeGpu") + " ";
            }
            if (parameters["forceProgressive"] != null && parameters.Value<bool>("forceProgressive"))
            {
                cmdLine += "--force-progressive ";
            }
            if (parameters["decreaseDb"] != null && parameters.Value<bool>("decreaseDb"))
            {
                cmdLine += "--decrease-db ";
            }
            if (parameters["hxPassthrough"] != null && parameters.Value<bool>("hxPassthrough"))
            {
                // hxPassthrough selects --hx-version 5.
                cmdLine += "--hx-version 5 ";
            }
            if (parameters["frameRate"] != null)
            {
                // Expects "numerator_denominator": "30000_1001" gives --fps-n "30000" --fps-d
                // "1001"; a value without "_" throws.
                string[] fps = parameters.Value<string>("frameRate").Split('_');
                cmdLine += "--fps-n \"" + EscapeArg(fps[0]) + "\" ";
                cmdLine += "--fps-d \"" + EscapeArg(fps[1]) + "\" ";
            }
            if (parameters["videoDevice"] != null)
            {
                if (Utils.RunningPlatform == Utils.Platform.WINDOWS)
                {
                    try
                    {
                        // On Windows videoDevice holds a JSON screen description whose Width,
                        // Height, X and Y select a desktop region: 1920, 1080, 0, 0 give
                        // --video-device-resolution 1920x1080 with both offsets 0. Invalid JSON is
                        // logged and skipped, yet --screen is still added below.
                        JObject screen = (JObject)JsonConvert.DeserializeObject(parameters.Value<string>("videoDevice"));
                        cmdLine += "--video-device-resolution " + screen.Value<int>("Width") + "x" + screen.Value<int>("Height") + " ";
                        cmdLine += "--video-device-offset-x " + screen.Value<int>("X") + " ";
                        cmdLine += "--video-device-offset-y " + screen.Value<int>("Y") + " ";
                        cmdLine += "--video-device desktop ";
                    }
                    catch (Exception)
                    {
                        Logger.Error("ignoring invalid video device");
                    }
                }
                else if (Utils.RunningPlatform == Utils.Platform.MACOS)
                {
                    string videoDevice = parameters.Value<string>("videoDevice");
                    // On macOS a trailing "a" on the device id also requests audio: "3a" becomes
                    // device "3" plus a fixed --audio-device.
                    if (videoDevice.EndsWith("a"))
                    {
                        videoDevice = videoDevice.Substring(0, videoDevice.Length - 1);
                        cmdLine += "--audio-device \"BlackHole 2ch\" ";
                    }
                    cmdLine += "--video-device \"" + EscapeArg(videoDevice) + "\" ";
                }
                // Added for every videoDevice, on any platform.
                cmdLine += "--screen ";
            }
            if (parameters["audioDevice"] != null)
            {
                cmdLine += "--audio-device \"" + EscapeArg(parameters.Value<string>("audioDevice")) + "\" ";
            }
            if (parameters["rtmpStreamUrl"] != null)
            {
                string rtmpStreamUrl = parameters.Value<string>("rtmpStreamUrl");
                if (parameters["rtmpStreamKey"] != null)
                {
                    rtmpStreamUrl += rtmpStreamUrl.Last() == '/' ? "" : "/";
                    rtmpStreamUrl += parameters.Value<string>("rtmpStreamKey");
                }
                cmdLine += "--rtmp \"" + EscapeArg(rtmpStreamUrl) + "\" ";
            }
            // The options in this block apply only to receivers; the next block only to senders.
            if (parameters.Value<string>("role") == "rx")
            {
                if (parameters["fromDx"] != null && parameters.Value<bool>("fromDx"))
                {
                    cmdLine += "--from-dx ";
                }
                if (parameters["hwDevice"] != null)
                {
                    cmdLine += "--hw-device " + parameters.Value<int>("hwDevice") + " ";
                }
                if (parameters["ndiFailOverSources"] != null)
                {
                    foreach (JToken ndiFailOverSource in parameters["ndiFailOverSources"])
                    {
                        cmdLine += "--ndi-fail-over-source \"" + EscapeArg(ndiFailOverSource?.ToString()) + "\" ";
                    }
                }
                if (parameters["noPort"] != null && parameters.Value<bool>("noPort"))
                {
                    cmdLine += "--no-port ";
                }
                if (parameters["queueSize"] != null)
                {
                    cmdLine += "--queue-size " + parameters.Value<int>("queueSize") + " ";
                }
                if (parameters["noAudio"] != null && parameters.Value<bool>("noAudio"))
                {
                    cmdLine += "--no-audio ";
                }
                if (parameters["atemIp"] != null)
                {
                    cmdLine += "--atem-ip \"" + EscapeArg(parameters.Value<string>("atemIp")) + "\" ";
                }
            }
            else if (parameters.Value<string>("role") == "tx")
            {
                if (parameters["toDx"] != null && parameters.Value<bool>("toDx"))
                {
                    cmdLine += "--to-dx ";
                }
                if (parameters["lowResolution"] != null && parameters.Value<bool>("lowResolution"))
                {
                    cmdLine += "--low-resolution ";
                }
                if (parameters["hxEncode"] != null && parameters.Value<bool>("hxEncode"))
                {
                    cmdLine += "--hx-encode ";
                }
                if (parameters["ndiAudioSource"] != null)
                {
                    cmdLine += "--ndi-audio-source \"" + EscapeArg(parameters.Value<string>("ndiAudioSource")) + "\" ";
                }
                if (parameters["ndiPtzSource"] != null)
                {
                    cmdLine += "--ndi-ptz-source \"" + EscapeArg(parameters.Value<string>("ndiPtzSource")) + "\" ";
                }
                if (parameters["backgroundImage"] != null)
                {
                    // Asset names are turned into full URLs by GetAssetUrl.
                    cmdLine += "--background-url \"" + EscapeArg(GetAssetUrl(parameters.Value<string>("backgroundImage"))) + "\" ";
                }
                if (parameters["overlayImage"] != null)
                {
                    foreach (JToken asset in parameters["overlayImage"])
                    {
                        // Each overlay asset adds its own --overlay-url.
                        cmdLine += "--overlay-url \"" + EscapeArg(GetAssetUrl(asset.ToString())) + "\" ";
                    }
                }
                if (parameters["lectureMode"] != null)
                {
                    // lectureMode and timeCodeSource are integers passed inside quotes.
                    cmdLine += "--lecture-mode \"" + parameters.Value<int>("lectureMode") + "\" ";
                }
                if (parameters["filterGraphs"] != null)
                {
                    foreach (JToken filterGraph in parameters["filterGraphs"])
                    {
                        // Each filter graph string becomes one quoted --filter-graph.
                        cmdLine += "--filter-graph \"" + EscapeArg(filterGraph?.ToString()) + "\" ";
                    }
                }
                if (parameters["timeCodeSource"] != null)
                {
                    cmdLine += "--time-code-source \"" + parameters.Value<int>("timeCodeSource") + "\" ";
                }
                if (parameters["resolution"] != null)
                {
                    // Expects "WIDTHxHEIGHT": "1280x720" gives --width "1280" --height "720".
                    string[] res = parameters.Value<string>("resolution").Split('x');
                    cmdLine += "--width \"" + EscapeArg(res[0]) + "\" ";
                    cmdLine += "--height \"" + EscapeArg(res[1]) + "\" ";
                }
                if (parameters["showSourceNames"] != null && parameters.Value<bool>("showSourceNames"))
                {
                    cmdLine += "--show-ndi-source-names ";
                }
                if (parameters["showAudioMeters"] != null && parameters.Value<bool>("showAudioMeters"))
                {
                    cmdLine += "--show-audio-meters ";
                }
                // These three switches are on only for the value 1.
                if (parameters["ndiQuality"] != null && parameters.Value<int>("ndiQuality") == 1)
                {
                    cmdLine += "--ndi-lq ";
                }
                if (parameters["ndiThrottle"] != null && parameters.Value<int>("ndiThrottle") == 1)
                {
                    cmdLine += "--ndi-throttle ";
                }
                if (parameters["createNdiLazy"] != null && parameters.Value<int>("createNdiLazy") == 1)
                {
                    cmdLine += "--create-ndi-lazy ";
                }
                if (parameters["tune"] != null)
                {
                    cmdLine += "--tune \"" + EscapeArg(parameters.Value<string>("tune")) + "\" ";
                }
                if (parameters["preset"] != null)
                {
                    cmdLine += "--preset \"" + EscapeArg(parameters.Value<string>("preset")) + "\" ";
                }
                if (parameters["profile"] != null)
                {
                    cmdLine += "--profile \"" + EscapeArg(parameters.Value<string>("profile")) + "\" ";
                }
                if (parameters["gopSize"] != null)
                {
                    cmdLine += "--gop-size " + parameters.Value<int>("gopSize") + " ";
                }
                if (parameters["cpuUsed"] != null)
                {
                    cmdLine += "--cpu-used " + parameters.Value<int>("cpuUsed") + " ";
                }
                if (parameters["psychoAq"] != null && parameters.Value<bool>("psychoAq"))
                {
                    cmdLine += "--psycho-aq ";
                }
                if (parameters["maxBFrames"] != null)
                {
                    cmdLine += "--max-b-frames " + parameters.Value<int>("maxBFrames") + " ";
                }
                if (parameters["rcLookahead"] != null)
                {
                    cmdLine += "--rc-lookahead " + parameters.Value<int>("rcLookahead") + " ";
                }
                if (parameters["ldkfs"] != null)
                {
                    cmdLine += "--ldkfs " + parameters.Value<int>("ldkfs") + " ";
                }
                // cbr wins when both cbr and mbr are given.
                if (parameters["cbr"] != null)
                {
                    cmdLine += "--cbr " + parameters.Value<int>("cbr") + " ";
                }
                else if (parameters["mbr"] != null)
                {
                    cmdLine += "--mbr " + parameters.Value<int>("mbr") + " ";
                }
                if (parameters["inputBufferSize"] != null)
                {
                    int inputBufferSize = parameters.Value<int>("inputBufferSize");
                    // Hosts below 512 MB get at most 1: a requested 4 becomes 1, while 0 stays 0.
                    if (lowResourceDevice)
                    {
                        inputBufferSize = Math.Min(inputBufferSize, 1);
                    }
                    cmdLine += "--input-buffer-size " + inputBufferSize + " ";
                }
                if (parameters["audioDelay"] != null)
                {
                    cmdLine += "--audio-delay " + parameters.Value<int>("audioDelay") + " ";
                }
            }
            return cmdLine;
        }

        //Create the CmdLine for file transfer that will be injected on a proccess
        private static string CreateCmdLineFileTransfer(JObject parameters)
        {
            // Example: cbr 1316000 gives -s:1000. Integer division drops the remainder, so a cbr
            // below 1316 gives 0.
            int pktsize = parameters.Value<int>("cbr") / 1316;
            string cmdLine = "-f -pf:json -s:" + pktsize + " ";
            string urlParams = "srt://" + ((parameters.Value<int>("connectType") == 2 ? "" : parameters.Value<string>("ip"))
            + ":" + parameters.Value<int>("port").ToString())
            + "?mode=" + connectTypes[parameters.Value<int>("connectType")]
            + "&maxbw=" + parameters.Value<int>("cbr").ToString();
            if (parameters.ContainsKey("password"))
            {
                // passphrase and pbkeylen join the query unencoded; keyLength must be present
                // whenever password is.
                urlParams += "&passphrase=" + parameters.Value<string>("password")
                + "&pbkeylen=" + parameters.Value<int>("keyLength").ToString();
            }
            if (parameters.Value<string>("role") == "tx")
            {
                cmdLine += "\"file://" + EscapeArg(parameters.Value<string>("sourceFile")) + "\" ";
                cmdLine += "\"" + EscapeArg(urlParams) + "\"";
            }
            else if (parameters.Value<string>("role") == "rx")
            {
                string sourceFile = parameters.Value<string>("sourceFile");
                // The receiver writes to the same name with the extension .transferring, e.g.
                // "movie.mp4" becomes "movie.transferring"; Slave_Exited moves it onto sourceFile
                // when the transfer worker exits.
                sourceFile = Path.ChangeExtension(sourceFile, ".transferring");
                cmdLine += "\"" + EscapeArg(urlParams) + "\" ";
                cmdLine += "\"file:///" + EscapeArg(sourceFile) + "\" ";
            }
            return cmdLine;
        }

        private static string CreateCmdLineFreeAudio(JObject parameters)
        {
            // Senders use the output side and receivers the input side: role tx, deviceIndex 2,
            // sourceName "Mix" and gain 0 give -output 2 -output_name "Mix" -output_gain 0.
            string dir = (string)parameters["role"] == "tx" ? "output" : "input";
            return ("-" + dir + " " + (int)parameters["deviceIndex"])
                + (" -" + dir + "_name \"" + EscapeArg((string)parameters["sourceName"])) + "\""
                + " -" + dir + "_gain " + (int)parameters["gain"];
        }

        //Create the CmdLine that will be injected to the proccess for zoom
        private static string CreateCmdLineZoom(JObject parameters)
        {
            // Each option is added only when present; meetingId is always present here, since it
            // is what selected the zoom path.
            string cmdLine = "";
            if (parameters["jwt"] != null)
            {
                cmdLine += "--jwt \"" + EscapeArg(parameters.Value<string>("jwt")) + "\" ";
            }
            if (parameters["displayName"] != null)
            {
                cmdLine += "--display-name \"" + EscapeArg(parameters.Value<string>("displayName")) + "\" ";
            }
            if (parameters["meetingId"] != null)
            {
                cmdLine += "--meeting-id \"" + EscapeArg(parameters.Value<string>("meetingId")) + "\" ";
            }
            if (parameters["meetingPassword"] != null)
            {
                cmdLine += "--meeting-password \"" + EscapeArg(parameters.Value<string>("meetingPassword")) + "\" ";
            }
            if (parameters["userZAK"] != null)
            {
                cmdLine += "--user-zak \"" + EscapeArg(parameters.Value<string>("userZAK")) + "\" ";
            }
            if (parameters["ndiSource"] != null)
            {
                cmdLine += "--ndi-source \"" + EscapeArg(parameters.Value<string>("ndiSource")) + "\" ";
            }
            // thumbs must be true to add --thumbs; StartNdiSlave sends later changes of ndiSource
            // and thumbs over stdin.
            if (parameters["thumbs"] != null && parameters.Value<bool>("thumbs"))
            {
                cmdLine += "--thumbs ";
            }

            return cmdLine;
        }
    }
}
