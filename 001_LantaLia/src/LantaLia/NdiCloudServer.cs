/*
 * Runs the device's main cloud connection. NdiCloudServer extends CloudServer and registers socket
 * events and handlers in its constructor. Most of them are forwarded to NdiCloudApp, NdiRouter,
 * BridgeServiceManager or FenlerioDaemon, and results go back through ack callbacks or
 * EmitMessage. Run blocks in a one-second loop that reloads settings every tenth pass and emits
 * CPU/GPU statistics every fifth pass; while the socket is open it also re-scans sources, devices,
 * screens, route targets and bridge GPUs once more than 60 seconds have passed. Recordings are
 * listed, deleted and uploaded only inside the recording directory; an upload is checked by
 * initiateUpload, streamed on uploadThread over a separate MasterServer connection, and cancelled
 * through the shared cancelUpload flag. Route targets found by mDNS are probed over HTTP and kept
 * as immutable RouteTarget records, and connection and license callbacks from the base trigger
 * device reports and recording-directory setup.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ScClient;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using WN_Common;
using SharedData;
using static LantaLia.FFmpeg;
using static LantaLia.NdiRouter;

namespace LantaLia
{
    public class NdiCloudServer : CloudServer
    {
        /// <summary>
        /// Source-scan timeout for the first HandleNdiSources call from Run; Run then sets
        /// listNdiSourcesTimeout to 60000 for every later scan, so only the first scan after start
        /// uses this shorter value.
        /// </summary>
        private static int initialNdiSourcesTimeout = 5000;
        /// <summary>
        /// Starts at 1970 so the first loop pass in Run with an open socket already finds more than
        /// 60 seconds elapsed and runs the full scan round at once.
        /// </summary>
        private DateTime lastHandleNdiSources = new DateTime(1970, 1, 1);
        private int listNdiSourcesTimeout = initialNdiSourcesTimeout;
        /// <summary>
        /// Replaced as a whole list by HandleNdiSources on a background task, never edited in
        /// place, so a reader sees either the previous or the newest complete list.
        /// </summary>
        public static List<string> CurrentNdiSources = new List<string>();

        /// <summary>
        /// Address handed to MasterServer.Run by each upload thread in EventUpload; being static,
        /// it is read only at the moment an upload starts its connection.
        /// </summary>
        public static string WebsocketMasterUrl;
        /// <summary>
        /// Keyed by RouteTarget.id, which holds the mDNS service name. HandleRouteTargets swaps in
        /// a whole new dictionary after each scan instead of changing this one, and uses the
        /// previous dictionary as a cache for unchanged targets.
        /// </summary>
        public IReadOnlyDictionary<string, RouteTarget> RouteTargets { get; private set; } = new Dictionary<string, RouteTarget>();

        /// <summary>
        /// Checked once per pass by the Run loop; Shutdown and the unregistered branch of Run set
        /// it, so Run returns within about one second.
        /// </summary>
        public bool Exit = false;
        /// <summary>
        /// Shutdown stops and nulls these timers when they are set.
        /// </summary>
        private System.Timers.Timer heartbeatTimer;
        private System.Timers.Timer checkLicenseTimer;

        /// <summary>
        /// Non-null while an upload thread exists. EventInitiateUpload refuses and EventUpload
        /// ignores new uploads while it is set; the thread's own finally block and EventStopUpload
        /// set it back to null.
        /// </summary>
        Thread uploadThread;
        /// <summary>
        /// Cancellation flag shared with the upload thread: EventInitiateUpload clears it,
        /// EventStopUpload sets it, and the thread checks it both while waiting for identification
        /// and before each chunk.
        /// </summary>
        bool cancelUpload = false;

        /// <summary>
        /// Created only when LegacyBackend is false; maps each connection id string to the integer
        /// that AddConnectionKey writes as _key, and EventStopSlave removes the entry.
        /// </summary>
        Dictionary<string, int> connectionKeys;
        /// <summary>
        /// Incremented before use, so the first id receives key 1; a key is never handed out twice,
        /// even after its id is removed.
        /// </summary>
        int lastConnectionKey = 0;

        /// <summary>
        /// Name of the property that identifies a connection: port on the legacy backend, id
        /// otherwise. It is read from incoming payloads and written into outgoing slave messages.
        /// </summary>
        string idField;

        /// <summary>
        /// Created in Run after base.Run; numGpus sizes the usage arrays and bounds the loops in
        /// Run and HandleGpuDevices.
        /// </summary>
        GPU gpu;
        int numGpus;

        /// <summary>
        /// One receiver per key: r_&lt;route&gt; for router outputs and
        /// rt_&lt;name&gt;_&lt;channel&gt; for route targets. GetThumbnails disposes a receiver
        /// before replacing or removing it.
        /// </summary>
        Dictionary<string, NdiRouter.ThumbnailReceiver> thumbnailReceivers = new Dictionary<string, NdiRouter.ThumbnailReceiver>();

        /// <summary>
        /// Becomes true the first time HandleAdobeTransmitter finds the process named in the pid
        /// file alive and is never reset, so a status message is still sent after that process
        /// stops.
        /// </summary>
        bool initialAdobeRunning = false;

        /// <summary>
        /// Set by StartPulseAudio in the constructor; OnConnectionStateChanged emits
        /// pulseAudioError on each connect while it is false.
        /// </summary>
        bool pulseAudioStarted = false;

        /// <summary>
        /// The regex pair handed to the base rewrites the string value of kinesisAccessKey,
        /// kinesisSecretKey or kinesisSessionToken to ***, e.g. "kinesisSecretKey":"abc" becomes
        /// "kinesisSecretKey":"***", in whatever text the base applies the list to.
        /// </summary>
        public NdiCloudServer(bool legacyBackend) : base(FenlerioDaemon.Logger, FenlerioDaemon.Settings.Code, DaemonInfo.AppKey, DaemonInfo.Version, FenlerioDaemon.Settings.LicenseKey, FenlerioDaemon.Settings.AuthToken, new List<KeyValuePair<Regex, string>>
        {
            new KeyValuePair<Regex, string>(new Regex(@"""(kinesisAccessKey|kinesisSecretKey|kinesisSessionToken)""\:""[^""]*"), @"""$1"":""***")
        }, legacyBackend)
        {
            // Runs before the event registrations below and blocks until the shell command exits,
            // which sets pulseAudioStarted.
            StartPulseAudio();

            if (!LegacyBackend)
            {
                connectionKeys = new Dictionary<string, int>();
            }

            idField = LegacyBackend ? "port" : "id";

            // RegisterEvent callbacks receive the event name, the payload and an ack callback;
            // setOnAir and setGreenRoom share one handler.
            RegisterEvent("startSlave", EventStartSlave);
            RegisterEvent("stopSlave", EventStopSlave);
            RegisterEvent("startZoom", EventStartZoom);
            RegisterEvent("stopZoom", EventStopZoom);
            RegisterEvent("configurations", EventConfigurations);
            RegisterEvent("listRecordings", EventListRecordings);
            RegisterEvent("deleteRecording", EventDeleteRecordings);
            RegisterEvent("initiateUpload", EventInitiateUpload);
            RegisterEvent("stopUpload", EventStopUpload);
            RegisterEvent("lectureCmd", EventLectureCmd);
            RegisterEvent("addStream", EventAddStream);
            RegisterEvent("removeStream", EventRemoveStream);
            RegisterEvent("updateCredentials", EventUpdateCredentials);
            RegisterEvent("setOnAir", EventSetOnAirGreenRoom);
            RegisterEvent("setGreenRoom", EventSetOnAirGreenRoom);
            RegisterEvent("createRoute", EventCreateRoute);
            RegisterEvent("deleteRoute", EventDeleteRoute);
            RegisterEvent("routeSource", EventRouteSource);
            RegisterEvent("playSource", EventPlaySource);
            RegisterEvent("startBridgeConnectionTest", EventStartBridgeConnectionTest);
            RegisterEvent("stopBridgeConnectionTest", EventStopBridgeConnectionTest);
            RegisterEvent("listFreeAudioDevices", EventListFreeAudioDevices);

            // RegisterHandler callbacks receive only the JObject payload and have no ack to answer
            // with; unregister is wrapped in a lambda because OnUnregister takes no argument.
            RegisterHandler("upload", EventUpload);
            RegisterHandler("restart", HandleRestart);
            RegisterHandler("bridgeServiceRestart", HandleBridgeServiceRestart);
            RegisterHandler("unregister", data => OnUnregister());
            // The linker time is printed with the "G" pattern of the de-DE culture, day.month.year
            // followed by a 24-hour time.
            FenlerioDaemon.Logger.Info("Starting " + DaemonInfo.AppName + ", Version: " + DaemonInfo.Version + " (" + FenlerioDaemon.LinkerTime.ToString("G", new CultureInfo("de-DE")) + ")");
        }
        public override void Run(string wsUrl)
        {
            // Cleared before connecting so Run can be entered again after an earlier Shutdown.
            Exit = false;
            base.Run(wsUrl);

            // numGpus stays 0 until this point; its value sizes both usage arrays below.
            this.gpu = new GPU();
            this.numGpus = this.gpu.GetNumGpus();
            FenlerioDaemon.Logger.Debug("Found " + this.numGpus + " NVIDIA GPUs.");

            int[] gpuUsages = new int[numGpus];
            int[] vpuUsages = new int[numGpus];

            int timerCounter = 0;

            // Each pass ends with a one-second sleep, so the two counters count roughly seconds,
            // stretched by the time that synchronous work such as HandleDevices and HandleScreens
            // takes.
            int loopTimeCounter = 0;
            while (!Exit)
            {
                // Reload settings once per 10 seconds
                if (++loopTimeCounter >= 10)
                {
                    loopTimeCounter = 0;

                    FenlerioDaemon.LoadSettings();
                    // An unregistered device leaves Run directly, with Exit set as well; Shutdown
                    // is not called on this path.
                    if (!FenlerioDaemon.Settings.Registered)
                    {
                        FenlerioDaemon.Logger.Info("Device was unclaimed, shutting down...");
                        Exit = true;
                        return;
                    }
                }

                // Every fifth pass, about every five seconds, CPU and GPU statistics are sent.
                if (++timerCounter >= 5)
                {
                    timerCounter = 0;

                    // gpuUsages and vpuUsages are array references, so the values that the loop
                    // below writes are the ones emitted with this object, even though the object
                    // is built first.
                    var systemStats = new { cpuUsage = Utils.GetCPUUsage(FenlerioDaemon.Logger), gpuCode = FenlerioDaemon.Settings.Code, gpuUsages, vpuUsages };

                    // Only a warning is logged; the statistics are sent whatever the CPU value.
                    if (systemStats.cpuUsage >= 80) FenlerioDaemon.Logger.Warn($"CPU usage is high at {(int)systemStats.cpuUsage}%.");
                    
                    // A failing GPU query leaves the remaining entries at their previous values,
                    // or 0 in the first round, and the statistics are still emitted.
                    try
                    {
                        for (int i = 0; i < this.numGpus; i++)
                        {
                            gpuUsages[i] = this.gpu.GetGpuUsage(i);
                            vpuUsages[i] = this.gpu.GetVpuUsage(i);
                        }
                    }
                    catch (Exception) { }

                    EmitMessage("systemStats", systemStats);
                }

                // Scans run only while connected. lastHandleNdiSources changes only here, so after
                // a reconnect the next round still waits until 60 seconds have passed since the
                // previous one.
                if (wsOpen)
                {
                    if ((DateTime.Now - lastHandleNdiSources).TotalSeconds > 60)
                    {
                        lastHandleNdiSources = DateTime.Now;

                        // The first call passes initialNdiSourcesTimeout (5000) and every later
                        // call passes 60000.
                        HandleNdiSources(listNdiSourcesTimeout);
                        if (listNdiSourcesTimeout == initialNdiSourcesTimeout)
                        {
                            listNdiSourcesTimeout = 60000;
                        }
                        // HandleDevices is skipped when NdiCloudApp.isXS is set. HandleDevices,
                        // HandleAdobeTransmitter and HandleScreens run on this thread, while the
                        // other scans start background tasks and return at once.
                        HandleDanteInterfaces();
                        if (!NdiCloudApp.isXS) HandleDevices();
                        HandleAdobeTransmitter();
                        HandleScreens();
                        HandleRouteTargets();
                        HandleBridgeGpus();
                        // A full collection and finalizer wait follow each round; the background
                        // tasks just started may still be running.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                }

                Thread.Sleep(1000);
            }
        }
        /// <summary>
        /// Background query that sends nothing when GetBlackMagicInputs returns null; it is called
        /// only from OnConnectionStateChanged on connect.
        /// </summary>
        private void HandleBlackmagicInputs()
        {
            Task.Factory.StartNew(() =>
            {
                var inputs = NdiCloudApp.GetBlackMagicInputs();
                if (inputs != null)
                {
                    EmitMessage("blackmagicInputs", inputs);
                }
            });
        }

        /// <summary>
        /// Setting Exit makes Run return after its current sleep. NdiCloudApp.Shutdown runs before
        /// base.Shutdown, so the app side stops while the base connection still exists.
        /// </summary>
        public override void Shutdown()
        {
            Exit = true;

            // Stop timers
            if (heartbeatTimer != null)
            {
                heartbeatTimer.Stop();
                heartbeatTimer = null;
            }

            if (checkLicenseTimer != null)
            {
                checkLicenseTimer.Stop();
                checkLicenseTimer = null;
            }

            NdiCloudApp.Shutdown();

            base.Shutdown();
        }

        /// <summary>
        /// Writes an integer _key into data in place and returns the same object. On the legacy
        /// backend the port value is the key. Otherwise each id string gets a stable number: ids a,
        /// b, a yield 1, 2, 1; after EventStopSlave removes a, a later a gets 3.
        /// </summary>
        JObject AddConnectionKey(JObject data)
        {
            int connectionKey;

            if (LegacyBackend)
            {
                connectionKey = data.Value<int>("port");
            }
            else
            {
                var connectionId = data.Value<string>("id");
                if (!connectionKeys.TryGetValue(connectionId, out connectionKey))
                {
                    connectionKeys.Add(connectionId, connectionKey = ++lastConnectionKey);
                }
            }

            data["_key"] = connectionKey;

            return data;
        }

        /// <summary>
        /// A payload with bridge set to true goes to BridgeServiceManager without a _key. Any other
        /// payload starts a slave through NdiCloudApp with a _key and with callbacks that tag each
        /// message with this connection's id. Only the DanteActivationInvalid and
        /// MaxConnectionsReached results produce a reply, a message holding just the id; no ack is
        /// sent.
        /// </summary>
        private void EventStartSlave(string name, object _data, Emitter.Ackcall ack)
        {
            OnEvent(name, _data);
            var data = (JObject)_data;
            if (data.ContainsKey("bridge") && data["bridge"].Value<bool>() == true)
            {
                BridgeServiceManager.HandleBridgeSetup(data, GetOnSlaveMessage(data[idField]));
            }
            else
            {
                var idToken = data[idField];
                var result = NdiCloudApp.StartNdiSlave(AddConnectionKey(data), GetOnSlaveMessage(idToken), true, false, GetOnSlaveRawMessage(idToken));

                if (result == NdiCloudApp.StartSlaveResult.DanteActivationInvalid)
                {
                    var resultData = new JObject();
                    resultData[idField] = data[idField];
                    EmitMessage("danteActivationInvalid", resultData);
                }
                else if (result == NdiCloudApp.StartSlaveResult.MaxConnectionsReached)
                {
                    var resultData = new JObject();
                    resultData[idField] = data[idField];
                    EmitMessage("maxConnectionsReached", resultData);
                }
            }
        }

        private void EventStopSlave(string name, object _data, Emitter.Ackcall ack)
        {
            OnEvent(name, _data);
            var data = (JObject)_data;
            // A stop for the id stored in BridgeServiceManager.bridgeConnectionId ends the bridge
            // and clears that id; any other id stops the slave through NdiCloudApp.
            if(BridgeServiceManager.bridgeConnectionId == data["id"].Value<string>())
            {
                BridgeServiceManager.PerformBridgeStop(GetOnSlaveMessage(data[idField]));
                BridgeServiceManager.bridgeConnectionId = "";
            }
            else
            {
                NdiCloudApp.StopNdiSlave(AddConnectionKey(data));

                // Removing the mapping after the stop means a later start with the same id
                // receives a fresh key.
                if (!LegacyBackend)
                {
                    var connectionId = data.Value<string>("id");
                    if (connectionId != null && connectionKeys.ContainsKey(connectionId))
                    {
                        connectionKeys.Remove(connectionId);
                    }
                }
            }
        }

        /// <summary>
        /// Same start path as the non-bridge branch of EventStartSlave, but the start result is not
        /// checked and nothing is reported back.
        /// </summary>
        private void EventStartZoom(string name, object _data, Emitter.Ackcall ack)
        {
            OnEvent(name, _data);
            var data = (JObject)_data;
            var idToken = data[idField];
            NdiCloudApp.StartNdiSlave(AddConnectionKey(data), GetOnSlaveMessage(idToken), true, false, GetOnSlaveRawMessage(idToken));
        }

        /// <summary>
        /// Unlike EventStopSlave this leaves the id in connectionKeys, so AddConnectionKey returns
        /// the same key here as at the start.
        /// </summary>
        private void EventStopZoom(string name, object _data, Emitter.Ackcall ack)
        {
            OnEvent(name, _data);
            NdiCloudApp.StopNdiSlave(AddConnectionKey((JObject)_data));
        }

        /// <summary>
        /// Hands the configurations array to FenlerioDaemon.App.OnOfflineConfigurations; nothing is
        /// acknowledged.
        /// </summary>
        private void EventConfigurations(string name, object data, Emitter.Ackcall ack)
        {
            OnEvent(name, data);
            var jdata = (JObject)data;
            FenlerioDaemon.App.OnOfflineConfigurations((JArray)jdata["configurations"]);
        }

        /// <summary>
        /// Runs on a background task and acks with two parallel arrays, where names[i] and sizes[i]
        /// describe the same file, newest creation time first. Only files directly in the recording
        /// directory whose extension is one of those listed, matched case-insensitively, are
        /// included; e.g. CLIP.MP4 is listed and clip.mkv is not.
        /// </summary>
        private void EventListRecordings(string name, object eventData, Emitter.Ackcall ack)
        {
            OnEvent(name, eventData);
            Task.Factory.StartNew(() =>
            {
                var recordings = new DirectoryInfo(FenlerioDaemon.Settings.RecordingDirectory);
                var recordingFiles = recordings.GetFiles()
                    .OrderByDescending(s => s.CreationTime)
                    .Where(s => s.Name.ToLower().EndsWith(".avi") || s.Name.ToLower().EndsWith(".mp4") || s.Name.ToLower().EndsWith(".mov")
                           || s.Name.ToLower().EndsWith(".flv") || s.Name.ToLower().EndsWith(".mpg") || s.Name.ToLower().EndsWith(".mpegts")
                           || s.Name.ToLower().EndsWith(".ts") || s.Name.ToLower().EndsWith(".webm") || s.Name.ToLower().EndsWith(".raw"))
                    .ToArray();

                var result = new { names = new string[recordingFiles.Length], sizes = new long[recordingFiles.Length] };
                for (int i = 0; i < recordingFiles.Length; ++i)
                {
                    result.names[i] = recordingFiles[i].Name;
                    result.sizes[i] = recordingFiles[i].Length;
                }

                ack(name, null, result);
            });
        }
        /// <summary>
        /// Resolves fileName inside the recording directory or returns null. With directory /rec,
        /// a.mp4 gives /rec/a.mp4. ../x resolves to /x and is rejected. An empty name resolves to
        /// the directory itself and fails the length check. An absolute name replaces the base in
        /// Path.Combine and fails the prefix test. Path errors also return null.
        /// </summary>
        private static string GetRecordingFilePath(string fileName)
        {
            try
            {
                // The appended / makes the prefix end in a separator, so a sibling such as
                // /rec2/a.mp4 does not pass as inside /rec.
                var baseDir = Path.GetFullPath($@"{FenlerioDaemon.Settings.RecordingDirectory}/");
                var filePath = Path.GetFullPath(Path.Combine(baseDir, fileName));
                // The comparison is ordinal, so the prefix must match in exact case.
                if (!filePath.StartsWith(baseDir, StringComparison.Ordinal) || filePath.Length == baseDir.Length)
                {
                    return null;
                }
                return filePath;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes on a background task. On success the ack returns the original payload; when the
        /// path is rejected or File.Delete throws it carries an error text. A payload without
        /// fileName gets no ack.
        /// </summary>
        private void EventDeleteRecordings(string name, object eventData, Emitter.Ackcall ack)
        {
            OnEvent(name, eventData);
            Task.Factory.StartNew(() =>
            {
                var data = (JObject)eventData;
                if (data["fileName"] != null)
                {
                    var filePath = GetRecordingFilePath(data["fileName"]?.ToString());
                    if (filePath == null)
                    {
                        ack(name, "Delete recording failed", null);
                        return;
                    }

                    try
                    {
                        File.Delete(filePath);
                        ack(name, null, data);
                    }
                    catch (Exception)
                    {
                        ack(name, "Delete recording failed", null);
                    }
                }
            });
        }
        /// <summary>
        /// Only checks and prepares. A valid existing file with no upload running clears
        /// cancelUpload and acks the file size in bytes; the transfer itself starts when the upload
        /// handler is called. Each failed check, including a rejected path or a missing file, acks
        /// the same already uploading error.
        /// </summary>
        private void EventInitiateUpload(string name, object eventData, Emitter.Ackcall ack)
        {
            OnEvent(name, eventData);
            Task.Factory.StartNew(() =>
            {
                var data = (JObject)eventData;
                if (data["fileName"] != null)
                {
                    var filePath = GetRecordingFilePath(data["fileName"]?.ToString());
                    if (filePath != null && File.Exists(filePath) && uploadThread == null)
                    {
                        cancelUpload = false;
                        ack(name, null, new { fileSize = new FileInfo(filePath).Length });
                    }
                    else
                    {
                        ack(name, "already uploading", null);
                    }
                }
            });
        }

        /// <summary>
        /// Handler for upload, ignored while uploadThread is set. The thread streams the file from
        /// the payload's offset over a separate MasterServer connection that uses the payload's
        /// authToken.
        /// </summary>
        private void EventUpload(JObject eventData)
        {
            if (uploadThread != null) return;
            var masterServer = new MasterServer(eventData.Value<string>("authToken"));
            uploadThread = new Thread(() =>
            {
                try
                {
                    var data = eventData;
                    if (data["fileName"] != null)
                    {
                        var filePath = GetRecordingFilePath(data["fileName"]?.ToString());
                        if (filePath != null && File.Exists(filePath))
                        {
                            using (var fileStream = File.OpenRead(filePath))
                            {
                                // The connection is made inside the using block, so the file is
                                // already open and stays open until sending ends.
                                masterServer.Run(WebsocketMasterUrl);

                                // wsOpen on this connection becomes true only once EventIdentify
                                // in MasterServer has answered, so no bytes are sent before
                                // identification; a stopUpload ends the wait.
                                while (!masterServer.wsOpen && !cancelUpload)
                                {
                                    Thread.Sleep(100);
                                }

                                var length = new FileInfo(filePath).Length;
                                int readLength;
                                byte[] buffer = new byte[100 * 1024];
                                int totalRead = 0;

                                // Offset
                                var offset = data.Value<long>("offset");
                                // The payload's offset lets a transfer resume part way; bytes
                                // before it are not sent.
                                fileStream.Seek(offset, SeekOrigin.Begin);

                                // Reads up to 100 KiB per chunk and stops at end of file or once
                                // cancelUpload is set; the 30 ms pause after each send caps the
                                // rate at about 3.4 MB per second (102400 bytes per 30 ms).
                                while ((readLength = fileStream.Read(buffer, 0, buffer.Length)) > 0 && !cancelUpload)
                                {
                                    totalRead += readLength;
                                    // A short read shrinks the buffer so Send passes only the
                                    // bytes read; e.g. 250 KiB after the offset goes out as 100,
                                    // 100 and 50 KiB.
                                    if (readLength < 100 * 1024)
                                    {
                                        Array.Resize(ref buffer, readLength);
                                    }
                                    // Bytes go straight to the ws object's _socket, not through an
                                    // emitted event.
                                    masterServer.ws._socket.Send(buffer, 0, buffer.Length);
                                    Thread.Sleep(30);
                                }
                            }
                        }
                    }
                }
                catch (Exception) 
                { 
                }
                finally
                {
                    // Runs on success, cancellation and error alike; clearing uploadThread first
                    // lets a new upload start even before the finishUpload answer arrives.
                    uploadThread = null;
                    try
                    {
                        // finishUpload is sent in every case, and the connection is closed only in
                        // its ack callback; errors from Emit are ignored.
                        masterServer.ws.Emit("finishUpload", null, (string name, object error, object result) =>
                        {
                            masterServer.ws.Disconnect();
                            masterServer = null;
                        });
                    }
                    catch (Exception)
                    {
                    }
                }
            });
            uploadThread.Start();
        }

        /// <summary>
        /// Short-lived connection used only by EventUpload. It has the outer server's device code
        /// and license, the upload's authToken, no masking list and the legacy flag set. Its
        /// overrides do nothing, so login failures, license data, update notices and cluster
        /// outages on this connection cause none of the actions NdiCloudServer takes for them.
        /// </summary>
        private class MasterServer : CloudServer
        {
            public MasterServer(string authToken) : base(FenlerioDaemon.Logger, FenlerioDaemon.Settings.Code, DaemonInfo.AppKey, DaemonInfo.Version, FenlerioDaemon.Settings.LicenseKey, authToken, null, true) { }

            public override void Run(string wsUrl)
            {
                base.Run(wsUrl);
                ws.SetReconnectStrategy(new ReconnectStrategy().SetMaxAttempts(0));
            }

            /// <summary>
            /// Acks identification before setting wsOpen; the upload thread starts sending only
            /// once wsOpen is true.
            /// </summary>
            protected override void EventIdentify(string name, object data, Emitter.Ackcall ack)
            {
                ack(name, null, new { authenticated = true });
                wsOpen = true;
            }
            protected override void OnConnectionStateChanged(bool state)
            {
            }
            protected override void OnHandleLicense(JObject data)
            {
            }
            protected override void OnLoginFailed()
            {
            }
            protected override void OnSocketClusterOfflineOrNotResponding()
            {
            }
            protected override void OnUpdatePending()
            {
            }
            protected void OnUnregister()
            {
            }
        }

        /// <summary>
        /// The thread reference is copied first because the upload thread's finally can null the
        /// field at any moment. Join blocks this task until that thread, including its finally, has
        /// finished. The ack comes afterwards, and is also sent when no upload or no fileName was
        /// present.
        /// </summary>
        private void EventStopUpload(string name, object eventData, Emitter.Ackcall ack)
        {
            OnEvent(name, eventData);
            Task.Factory.StartNew(() =>
            {
                var data = (JObject)eventData;
                if (data["fileName"] != null)
                {
                    var thread = uploadThread;
                    if (thread != null)
                    {
                        cancelUpload = true;
                        thread.Join();
                        uploadThread = null;
                    }
                }
                ack(name, null, null);
            });
        }

        /// <summary>
        /// Adds the connection _key before handing the payload over. The payload comes back as the
        /// ack only when HandleLectureCmd returns true and data.type is not ptz; ptz commands and
        /// failures get no ack.
        /// </summary>
        private void EventLectureCmd(string name, object eventData, Emitter.Ackcall ack)
        {
            OnEvent(name, eventData);
            var data = AddConnectionKey((JObject)eventData);
            if (NdiCloudApp.HandleLectureCmd(data))
            {
                if (data["data"]["type"].Value<string>() != "ptz")
                {
                    ack(name, null, data);
                }
            }
        }

        private void EventAddStream(string name, object eventData, Emitter.Ackcall ack)
        {
            OnEvent(name, eventData);
            // HandleAddStream's return value is acked as port.
            var port = NdiCloudApp.HandleAddStream((JObject)eventData);
            ack(name, null, new { port });
        }

        private void EventRemoveStream(string name, object eventData, Emitter.Ackcall ack)
        {
            OnEvent(name, eventData);
            NdiCloudApp.HandleRemoveStream((JObject)eventData);
        }

        private void EventUpdateCredentials(string name, object eventData, Emitter.Ackcall ack)
        {
            OnEvent(name, eventData);
            NdiCloudApp.HandleUpdateCredentials((JObject)eventData);
        }

        /// <summary>
        /// Both setOnAir and setGreenRoom arrive here; HandleSetOnAir receives only the payload,
        /// not the event name.
        /// </summary>
        private void EventSetOnAirGreenRoom(string name, object eventData, Emitter.Ackcall ack)
        {
            OnEvent(name, eventData);
            NdiCloudApp.HandleSetOnAir((JObject)eventData);
        }

        /// <summary>
        /// Creates the named route without an ack; thumbnails for it start only when
        /// EventRouteSource assigns a source.
        /// </summary>
        private void EventCreateRoute(string name, object eventData, Emitter.Ackcall ack)
        {
            OnEvent(name, eventData);
            var jdata = (JObject)eventData;
            var routeName = jdata["name"].Value<string>();
            FenlerioDaemon.NdiRouter.CreateRoute(routeName);
        }

        /// <summary>
        /// Keeps thumbnailReceivers in step with what each key shows. If the current receiver
        /// already has this source, nothing changes. A different non-null source disposes the old
        /// receiver and replaces it. A null source disposes the receiver and removes the key. With
        /// no receiver and a null source nothing happens.
        /// </summary>
        private void GetThumbnails(string key, string source, int thumbnailRefreshInterval)
        {
            ThumbnailReceiver thumbnailReceiver;
            if (thumbnailReceivers.TryGetValue(key, out thumbnailReceiver))
            {
                if (thumbnailReceiver.Source == source)
                {
                    return;
                }
                thumbnailReceiver.Dispose();
                if (source == null)
                {
                    thumbnailReceivers.Remove(key);
                }
            }
            if (source != null)
            {
                // Thumbnails and statistics arrive through these callbacks and are forwarded as
                // routerThumbnail and routerStats messages.
                thumbnailReceivers[key] = FenlerioDaemon.NdiRouter.GetThumbnails(source, thumbnailRefreshInterval, thumbnail =>
                {
                    EmitMessage("routerThumbnail", thumbnail);
                }
                ,stats =>
                { 
                    EmitMessage ("routerStats", stats);
                }
                );
            }
        }

        /// <summary>
        /// Removes the route, then drops its r_ thumbnail receiver by passing a null source.
        /// </summary>
        private void EventDeleteRoute(string name, object eventData, Emitter.Ackcall ack)
        {
            OnEvent(name, eventData);
            var jdata = (JObject)eventData;
            var routeName = jdata["name"].Value<string>();
            FenlerioDaemon.NdiRouter.DeleteRoute(routeName);
            GetThumbnails($"r_{routeName}", null, 0);
        }

        /// <summary>
        /// Thumbnails follow the output name that RouteSource returns, not the input source; a null
        /// source stops them. If RouteSource throws, routerError is sent and the thumbnail receiver
        /// stays as it was.
        /// </summary>
        private void EventRouteSource(string name, object eventData, Emitter.Ackcall ack)
        {
            OnEvent(name, eventData);
            var jdata = (JObject)eventData;
            var source = jdata["source"].Value<string>();
            var route = jdata["route"].Value<string>();
            var thumbnailRefreshInterval = jdata["thumbnailRefreshInterval"].Value<int>();
            try
            {
                var ndiName = FenlerioDaemon.NdiRouter.RouteSource(source, route);
                GetThumbnails($"r_{route}", source != null ? ndiName : null, thumbnailRefreshInterval);
                EmitMessage("routerOutput", new { route, ndiName });
            }
            catch (Exception)
            {
                EmitMessage("routerError", new { route, error = "Could not create Router Output" });
            }
        }

        /// <summary>
        /// A null source is sent to RouteTargetRequest as None. Passed as null to GetThumbnails, it
        /// removes the rt_ receiver for that target name and channel.
        /// </summary>
        private void EventPlaySource(string name, object eventData, Emitter.Ackcall ack)
        {
            OnEvent(name, eventData);
            var data = (JObject)eventData;
            var source = data["source"].Value<string>();
            NdiCloudApp.RouteTargetRequest(data, null, source ?? "None");

            var routeTarget = data["routeTarget"];
            var routeTargetName = routeTarget["name"].Value<string>();
            var routeTargetChannel = routeTarget["channel"].Value<string>();
            var thumbnailRefreshInterval = data["thumbnailRefreshInterval"].Value<int>();
            GetThumbnails($"rt_{routeTargetName}_{routeTargetChannel}", source, thumbnailRefreshInterval);
        }

        /// <summary>
        /// Starts the bridge connection test at the payload's bitrate; test messages are tagged
        /// with the connection id.
        /// </summary>
        private void EventStartBridgeConnectionTest(string name, object eventData, Emitter.Ackcall ack)
        {
            OnEvent(name, eventData);
            var data = (JObject)eventData;
            BridgeServiceManager.StartConnectionTest(data["bitrate"].Value<int>(), GetOnSlaveMessage(data[idField]));
        }

        private void EventStopBridgeConnectionTest(string name, object eventData, Emitter.Ackcall ack)
        {
            OnEvent(name, eventData);
            var data = (JObject)eventData;
            BridgeServiceManager.StopConnectionTest(GetOnSlaveMessage(data[idField]));
        }

        /// <summary>
        /// Runs the same free-audio scan that a connect triggers; the answer arrives as a
        /// freeAudioDevices message, not as an ack.
        /// </summary>
        private void EventListFreeAudioDevices(string name, object data, Emitter.Ackcall ack)
        {
            HandleFreeAudioDevices();
        }

        /// <summary>
        /// The timeout goes straight to GetNdiSources; the result replaces CurrentNdiSources before
        /// it is emitted as an array.
        /// </summary>
        public void HandleNdiSources(int timeout)
        {
            Task.Factory.StartNew(() =>
            {
                var sources = NdiCloudApp.GetNdiSources(timeout);
                CurrentNdiSources = sources;
                EmitMessage("ndiSources", sources.ToArray());
            });
        }

        /// <summary>
        /// Runs only on Windows and Mac; nothing is sent when the query returns null.
        /// </summary>
        public void HandleDanteInterfaces()
        {
            if (Utils.RunningPlatform == Utils.Platform.Windows || Utils.RunningPlatform == Utils.Platform.Mac)
            {
                Task.Factory.StartNew(() =>
                {
                    var danteInterfaces = NdiCloudApp.GetDanteInterfaces();
                    if (danteInterfaces != null)
                    {
                        EmitMessage("danteInterfaces", danteInterfaces);
                    }
                });
            }
        }

        /// <summary>
        /// Runs synchronously on the Run thread. Audio devices are sent only when
        /// FFmpeg.FetchDevices returns true, and video devices only when, in addition, the platform
        /// is Mac.
        /// </summary>
        private void HandleDevices()
        {
            if (FFmpeg.FetchDevices())
            {
                EmitMessage("audioDevices", FFmpeg.AudioDevices.ToArray());
                if (Utils.RunningPlatform == Utils.Platform.Mac)
                {
                    EmitMessage("videoDevices", FFmpeg.VideoDevices.ToArray());
                }
            }
        }

        /// <summary>
        /// Windows and Linux only. Runs the ndi-free-audio helper and parses its output. An Input
        /// Devices: or Output Devices: line switches isOutput for the lines after it, and a line
        /// such as 3 : Speakers becomes value 3, label Speakers. Lines without a leading number and
        /// separator are skipped.
        /// </summary>
        private void HandleFreeAudioDevices()
        {
            if (Utils.RunningPlatform == Utils.Platform.Windows || Utils.RunningPlatform == Utils.Platform.Linux)
            {
                Task.Factory.StartNew(() =>
                {
                    var proc = NdiCloudApp.CreateProcess("ndi-free-audio", "");
                    proc.Start();

                    bool isOutput = false;
                    var devices = new List<Dictionary<string, object>>();
                    // Output is read on its own thread so WaitForExit can enforce the three-second
                    // limit while reading goes on.
                    var outputReader = new Thread(() =>
                    {
                        while (!proc.StandardOutput.EndOfStream)
                        {
                            string line = proc.StandardOutput.ReadLine().Trim();
                            if (!string.IsNullOrEmpty(line))
                            {
                                if (line.StartsWith("Input Devices:"))
                                {
                                    isOutput = false;
                                }
                                else if (line.StartsWith("Output Devices:"))
                                {
                                    isOutput = true;
                                }
                                else
                                {
                                    // Splitting into at most two parts keeps a label that itself
                                    // contains " : " whole.
                                    var splits = line.Split(new string[] { " : " }, 2, StringSplitOptions.RemoveEmptyEntries);
                                    int deviceIndex;
                                    if (splits.Length == 2 && int.TryParse(splits[0], out deviceIndex))
                                    {
                                        devices.Add(new Dictionary<string, object>
                                        {
                                            { "value", deviceIndex },
                                            { "label", splits[1] },
                                            { "isOutput", isOutput }
                                        });
                                    }
                                }
                            }
                        }
                    });
                    outputReader.Start();

                    // On a timeout the helper is killed and the reader abandoned; on a normal exit
                    // a still-running reader is joined so all lines are parsed before sending.
                    if (!proc.WaitForExit(3000))
                    {
                        try { proc.Kill(); }
                        catch (Exception) { }
                        try { outputReader.Abort(); }
                        catch (Exception) { }
                        FenlerioDaemon.Logger.Error("ndi-free-audio frozen and killed");
                    }
                    else if (outputReader.IsAlive)
                    {
                        try { outputReader.Join(); }
                        catch (Exception) { }
                    }
                    // Sent in every case, so a killed helper yields the devices parsed up to that
                    // point, possibly none.
                    EmitMessage("freeAudioDevices", devices);
                });
            }
        }

        /// <summary>
        /// Windows only; the GPU list comes from BridgeServiceManager on a background task.
        /// </summary>
        public void HandleBridgeGpus()
        {
            if (Utils.RunningPlatform == Utils.Platform.Windows)
            {
                Task.Factory.StartNew(() =>
                {
                    EmitMessage("bridgeGpus", BridgeServiceManager.GetGpus());
                });
            }
        }

        /// <summary>
        /// Windows only and synchronous. Each screen's bounds are stored as a JSON string in value,
        /// e.g. {"x":0,"y":0,"width":1920,"height":1080}, with the device name as label.
        /// </summary>
        private void HandleScreens()
        {
            if (Utils.RunningPlatform == Utils.Platform.Windows)
            {
                var screensList = new List<FFmpeg.DeviceInfo>();
                foreach (var screen in System.Windows.Forms.Screen.AllScreens)
                {
                    FFmpeg.DeviceInfo info = new FFmpeg.DeviceInfo();

                    info.value = JsonConvert.SerializeObject(new { x = screen.Bounds.X, y = screen.Bounds.Y, width = screen.Bounds.Width, height = screen.Bounds.Height });
                    info.label = screen.DeviceName;
                    screensList.Add(info);
                }
                EmitMessage("screens", screensList.ToArray());
            }
        }

        /// <summary>
        /// Background scan. A service reuses its cached RouteTarget when the entry under its name
        /// has the same ip. Otherwise the device is probed over HTTP on port 8080 with 200 ms
        /// timeouts: /operationmode must return exactly decode, /decodesetup gives the channel
        /// count, and /info and /about add model and host name. Devices failing the mode or channel
        /// probe are left out.
        /// </summary>
        private void HandleRouteTargets()
        {
            Task.Factory.StartNew(() =>
            {
                var routeTargets = mdns.Mdns.FindSources();
                if (routeTargets != null)
                {
                    // id receives the mDNS name and stays the dictionary key; name starts empty
                    // and is replaced by the /about HostName when available, and numChannels
                    // starts at -1.
                    var currentRouteTargets = routeTargets.Select(s =>
                    {
                        RouteTarget target;
                        if (RouteTargets.TryGetValue(s.name, out target) && s.ip == target.ip)
                        {
                            // Already find and still available, cached data can be re-used.
                            return target;
                        }
                        else
                        {
                            // Find new or changed service

                            target = new RouteTarget(s.name, String.Empty, String.Empty, s.ip, -1);
                            try
                            {
                                var request = (HttpWebRequest)WebRequest.Create("http://" + s.ip + ":8080/operationmode");
                                request.Timeout = 200;
                                using (var response = (HttpWebResponse)request.GetResponse())
                                using (var streamReader = new StreamReader(response.GetResponseStream()))
                                {
                                    var data = streamReader.ReadToEnd();
                                    // Any answer other than exactly decode, including one with
                                    // trailing whitespace, leaves the device out of this scan.
                                    if (data != "decode")
                                    {
                                        return null;
                                    }
                                }
                            }
                            catch (WebException)
                            {
                                return null;
                            }

                            // port ends as the channel count. Each reply containing ChNum moves on
                            // to the next channel (ChNum=port+1). The loop stops at the first
                            // request that throws, leaving port at the number of channels
                            // answered, or at the first reply without ChNum or with status File
                            // Not Found!, where port becomes at least 1. E.g. channels 1 to 4
                            // answer with ChNum and channel 5 without: port = Max(1, 4) = 4. At
                            // most 32 channels are probed.
                            int port;
                            for (port = 0; port < 32; port++)
                            {
                                try
                                {
                                    var request = (HttpWebRequest)WebRequest.Create(String.Format("http://{0}:8080/decodesetup?ChNum={1}", s.ip, port + 1));
                                    request.Timeout = 200;
                                    using (var response = (HttpWebResponse)request.GetResponse())
                                    using (var streamReader = new StreamReader(response.GetResponseStream()))
                                    {
                                        // Simple "{}" is returned. No content tells route target could be accessed.
                                        var data = JObject.Parse(streamReader.ReadToEnd());
                                        // Raises the initial -1 to 1 once any channel reply
                                        // parses, so a device whose first reply lacks ChNum still
                                        // counts one channel at the Max below.
                                        target = target.WithNumChannels(Math.Max(1, target.numChannels));
                                        if (data == null)
                                        {
                                            break;
                                        }
                                        else if (!data.ContainsKey("ChNum") || data.Value<string>("status") == "File Not Found!")
                                        {
                                            port = Math.Max(target.numChannels, port);
                                            break;
                                        }
                                    }
                                }
                                catch
                                {
                                    break;
                                }
                            }

                            if (port == 0)
                            {
                                // Simple decoder does not support port 1.
                                return null;
                            }

                            target = target.WithNumChannels(port);

                            try
                            {
                                var request = (HttpWebRequest)WebRequest.Create("http://" + s.ip + ":8080/info");
                                request.Timeout = 200;
                                using (var response = (HttpWebResponse)request.GetResponse())
                                using (var streamReader = new StreamReader(response.GetResponseStream()))
                                {
                                    var data = JObject.Parse(streamReader.ReadToEnd());
                                    if (data != null && data.ContainsKey("DeviceName"))
                                    {
                                        target = target.WithModel(data.Value<string>("DeviceName"));
                                    }
                                }
                            }
                            catch
                            {
                                // Doesn't set a model name in older models
                            }

                            try
                            {
                                var request = (HttpWebRequest)WebRequest.Create("http://" + s.ip + ":8080/about");
                                request.Timeout = 200;
                                using (var response = (HttpWebResponse)request.GetResponse())
                                using (var streamReader = new StreamReader(response.GetResponseStream()))
                                {
                                    var data = JObject.Parse(streamReader.ReadToEnd());
                                    if (data != null && data.ContainsKey("HostName"))
                                    {
                                        target = target.WithName(data.Value<string>("HostName"));
                                    }
                                }
                            }
                            catch
                            {
                                // Doesn't set a host name in older models
                            }

                            return target;
                        }
                    }).Where(s => s != null).ToList();
                    // The new dictionary is keyed by id, the mDNS name.
                    var newTargets = currentRouteTargets.ToDictionary(t => t.id);

                    // Only a change in the set of ids counts: a target that keeps its name but
                    // changes ip, model or channel count updates RouteTargets without a
                    // routeTargets message. E.g. old {A, B} and new {A, C} have the same count,
                    // but C is missing from the old keys, so changed is true.
                    bool changed = newTargets.Count != RouteTargets.Count || !newTargets.Keys.All(k => RouteTargets.ContainsKey(k));

                    // Stored even when unchanged, so refreshed entries serve as the cache for the
                    // next scan.
                    RouteTargets = newTargets;

                    if (wsOpen && changed)
                    {

                        // Send route update
                        EmitMessage("routeTargets", currentRouteTargets.Select(t => new { name = t.name, id = t.id, model = String.IsNullOrWhiteSpace(t.model) ? t.name : t.model, numChannels = t.numChannels, ip = t.ip }));
                    }
                }
            });
        }

        /// <summary>
        /// Windows and Linux only; sends the name for each GPU index from 0 to numGpus - 1.
        /// </summary>
        private void HandleGpuDevices()
        {
            if (Utils.RunningPlatform == Utils.Platform.Windows || Utils.RunningPlatform == Utils.Platform.Linux)
            {
                var gpuList = new List<String>();
                for (var i = 0; i < numGpus; ++i)
                {
                    gpuList.Add(this.gpu.GetGpuName(i));
                }
                EmitMessage("gpuDevices", gpuList.ToArray());
            }
        }

        /// <summary>
        /// Starts the pulseaudio daemon through a shell and polls every 100 ms until the shell
        /// process exits; exit code 0 counts as started.
        /// </summary>
        private void StartPulseAudio()
        {
            var proc = Utils.CreateShellProcess("pulseaudio --start --daemonize=yes --disallow-exit --exit-idle-time=-1 --log-target=syslog");
            proc.Start();

            while (!proc.HasExited)
            {
                Thread.Sleep(100);
            }
            pulseAudioStarted = proc.ExitCode == 0;
        }

        /// <summary>
        /// The returned callback adds this connection's id under idField to each message, creating
        /// an empty object for null data and overwriting any existing id property; e.g. legacy id 7
        /// with {"x":1} is emitted as {"x":1,"port":7}.
        /// </summary>
        private NdiCloudApp.SlaveMessageCallback GetOnSlaveMessage(JToken id)
        {
            return (string message, JObject data) =>
            {
                if (data == null) data = new JObject();
                data[idField] = id;
                EmitMessage(message, data);
            };
        }
        /// <summary>
        /// Splices the id into already serialized JSON without parsing it. The id prefix is built
        /// once, then the leading { of each message is replaced. With idField id and id "abc",
        /// {"a":1} becomes {"id":"abc","a":1}. rawJsonData must be object text that starts with {.
        /// </summary>
        private NdiCloudApp.SlaveRawMessageCallback GetOnSlaveRawMessage(JToken id)
        {
            var idJson = "\"" + idField + "\":" + id.ToString(Formatting.None);
            return (string message, string rawJsonData) =>
            {
                var rawJsonDataWithId = "{" + idJson + "," + rawJsonData.Substring(1);
                EmitRawMessage(message, rawJsonDataWithId);
            };
        }

        /// <summary>
        /// Checks the process id stored in adobe_transmitter.pid under the settings path. A live
        /// process sets initialAdobeRunning; a missing one deletes the pid file. Status is sent
        /// only after a live process has been seen once. A live process gives running true; once it
        /// vanishes, running false is sent once, and the next round finds no file and sends
        /// nothing. A stale file whose process was never seen is deleted silently.
        /// </summary>
        private void HandleAdobeTransmitter()
        {
            string filePath = FenlerioDaemon.settingsPath + "/adobe_transmitter.pid";
            if (File.Exists(filePath))
            {
                string procIdStr = "";
                try
                {
                    procIdStr = File.ReadAllText(filePath);
                }
                catch (Exception) { }


                var processes = Process.GetProcesses();
                bool foundProcess = false;
                foreach (var process in processes)
                {
                    // Ids are compared as text with the exact file contents.
                    if (process.Id.ToString() == procIdStr)
                    {
                        foundProcess = true;
                        break;
                    }
                }

                if (foundProcess)
                {
                    initialAdobeRunning = true;
                }
                else
                {
                    File.Delete(filePath);
                }

                if (initialAdobeRunning)
                {
                    EmitMessage("adobeTransmitter", new { running = foundProcess });
                }
            }
        }

        private void HandleRestart(JObject data)
        {
            FenlerioDaemon.App.OnAppRestart();
        }

        /// <summary>
        /// Ignored on platforms other than Windows.
        /// </summary>
        private void HandleBridgeServiceRestart(JObject data)
        {
            if (Utils.RunningPlatform == Utils.Platform.Windows)
            {
                BridgeServiceManager.RestartBridgeService();
            }
        }
        /// <summary>
        /// Marks the device unregistered and saves before restarting; Run's periodic settings
        /// reload also ends its loop when it reads this flag.
        /// </summary>
        protected override void OnLoginFailed()
        {
            FenlerioDaemon.Settings.Registered = false;
            FenlerioDaemon.SaveSettings();
            FenlerioDaemon.App.OnAppRestart();
        }

        /// <summary>
        /// On disconnect only thumbnail-only slaves are stopped. On connect, one-off reports are
        /// sent: inputs, free audio devices, GPU names, a pending fileTransferAborted notice
        /// (cleared so it goes out once), a pulseaudio failure, and UTC delays.
        /// </summary>
        protected override void OnConnectionStateChanged(bool state)
        {
            FenlerioDaemon.OnConnectionState(state);
            if (!state)
            {
                NdiCloudApp.KillThumbOnlySlaves();
            }
            else
            {
                HandleBlackmagicInputs();
                HandleFreeAudioDevices();
                HandleGpuDevices();

                if (FenlerioDaemon.FileTransferAborted)
                {
                    FenlerioDaemon.FileTransferAborted = false;
                    EmitMessage("fileTransferAborted", null);
                }

                if (!pulseAudioStarted)
                {
                    EmitMessage("pulseAudioError", new JObject() { { "message", "Failed to start pulseaudio" } });
                }

                Task.Factory.StartNew(() =>
                {
                    // Fetch UTC delays.
                    Dictionary<int, Int64> utcDelays = null;
                    int counter = 0;
                    // Up to 10 attempts, counter 0 to 9, each followed by a 200 ms sleep, so about
                    // two seconds at most before giving up without a message.
                    while (utcDelays == null && counter++ < 10) //try not more than 10 times
                    {
                        utcDelays = NdiCloudApp.GetUtcDelays();
                        Thread.Sleep(200);
                    }
                    if (utcDelays == null)
                        return;

                    // One utcDelay message per entry, always using the port property whatever
                    // idField is.
                    foreach (var kvp in utcDelays)
                    {
                        var jdata = new JObject();
                        jdata["port"] = kvp.Key;
                        jdata["utcDelay"] = kvp.Value;
                        EmitMessage("utcDelay", jdata);
                    }
                });
            }
        }

        /// <summary>
        /// Background task. A non-empty recordingDirectory is applied when it differs from the
        /// current one or no watcher runs. The watcher stops before the switch, the directory is
        /// created, leftover *.transferring files are deleted, and the watcher restarts. Any
        /// failure sets error, but settings are saved and recordingDirStatus is sent in both cases.
        /// </summary>
        protected override void OnHandleLicense(JObject data)
        {
            Task.Factory.StartNew(() =>
            {
                if (data["recordingDirectory"] != null && data["recordingDirectory"].Value<string>() != "")
                {
                    if (FenlerioDaemon.Settings.RecordingDirectory != data.Value<string>("recordingDirectory") || !NdiCloudApp.HasRecordingWatcher())
                    {
                        bool error = false;
                        try
                        {
                            NdiCloudApp.StopRecordingDirectoryWatcher();
                            FenlerioDaemon.Settings.RecordingDirectory = data.Value<string>("recordingDirectory");
                            Directory.CreateDirectory(FenlerioDaemon.Settings.RecordingDirectory);
                            // Clean up interrupted file transfer
                            foreach (var transferringFilePath in Directory.GetFiles(FenlerioDaemon.Settings.RecordingDirectory, "*.transferring"))
                            {
                                File.Delete(transferringFilePath);
                            }
                            NdiCloudApp.StartRecordingDirectoryWatcher();
                        }
                        catch (Exception)
                        {
                            error = true;
                        }
                        FenlerioDaemon.SaveSettings();
                        EmitMessage("recordingDirStatus", new { error = error });
                    }
                }

                // SetPort's result is sent as the error field of bridgeServiceStatus.
                if (data["bridgeServicePort"] != null)
                {
                    EmitMessage("bridgeServiceStatus", new { error = BridgeServiceManager.SetPort((int)data["bridgeServicePort"]) });
                }
            });
        }

        /// <summary>
        /// Order: hide the tray icon, report the pending update, shut down the app, then kill all
        /// workers.
        /// </summary>
        protected override void OnUpdatePending()
        {
            FenlerioDaemon.App.OnHideTrayIcon();
            FenlerioDaemon.App.OnUpdatePending();
            NdiCloudApp.Shutdown();
            FenlerioDaemon.KillAllWorkers();
        }

        protected override void OnSocketClusterOfflineOrNotResponding()
        {
            FenlerioDaemon.Logger.Error("SC offline or not responding. Recreating Websocket.");
            this.CreateWebsocket();
        }

        /// <summary>
        /// The flag is saved before Shutdown sets Exit, which ends the Run loop.
        /// </summary>
        protected void OnUnregister()
        {
            FenlerioDaemon.Logger.Info("Device has been unclaimed");

            // Update settings
            FenlerioDaemon.Settings.Registered = false;
            FenlerioDaemon.SaveSettings();

            Shutdown();
        }

         /// <summary>
         /// Immutable description of a device found by HandleRouteTargets. The With methods return
         /// a copy with one field changed, so a target can be built step by step while cached
         /// instances stay untouched.
         /// </summary>
         public class RouteTarget
        {
            public readonly string id;
            public readonly string name;
            public readonly string model;
            public readonly string ip;
            public readonly int numChannels;

            public RouteTarget(string id, string name, string model, string ip, int numChannels)
            {
                this.id = id;
                this.name = name;
                this.model = model;
                this.ip = ip;
                this.numChannels = numChannels;
            }

            public RouteTarget WithName(string name)
            {
                return new RouteTarget(id, name, model, ip, numChannels);
            }

            public RouteTarget WithModel(string model)
            {
                return new RouteTarget(id, name, model, ip, numChannels);
            }

            public RouteTarget WithNumChannels(int numChannels)
            {
                return new RouteTarget(id, name, model, ip, numChannels);
            }
        }
    }
}
