/*
 * Runs a tray-resident daemon that keeps saved transmit and receive links running as slaves
 * started through NdiCloudApp.StartNdiSlave. Main sets the daemon identity, and Run registers this
 * instance as FenlerioDaemon.App, calls FenlerioDaemon.Init, and loads configurations.json,
 * connectionsTX.json and connectionsRX.json from the settings folder. OfflineServer starts only if
 * OnHasOfflineModule has created frmConnectionList. Its watcher thread restarts any link that is
 * neither CONNECTED nor CONNECTING once a second. WithPort tags each slave message with its link's
 * port, so the TX or RX handler can look up the link and update its state. The configurations and
 * the two link lists are shared statics, each guarded by its own lock object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Timers;
using Newtonsoft.Json.Serialization;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using NLog;
using NLog.Targets;
using WN_Common;

using LantaLia;

namespace wn_contribution_for_ndi
{
    /// <summary>
    /// Receives the daemon's IApp callbacks once Run registers the instance. All state is static,
    /// so the static menu handlers and OfflineServer work on the same data.
    /// </summary>
    class Program : IApp
    {
        /// <summary>
        /// Only called on Windows, where user32.dll exists.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        /// <summary>
        /// Stays null until OnHasOfflineModule runs. OfflineServer calls it without a null check,
        /// which is why Run starts OfflineServer only when it is set.
        /// </summary>
        public static frmConnectionList frmConnectionList;

        static NotifyIcon trayIcon;
        /// <summary>
        /// Captured by CreateTrayIcon together with trayIcon, so it is non-null whenever trayIcon
        /// is. Icon changes are marshalled through it.
        /// </summary>
        static SynchronizationContext trayThread;
        static System.Drawing.Icon iconOnline = Properties.Resources.connect;
        static System.Drawing.Icon iconOffline = Properties.Resources.connect_red;

        /// <summary>
        /// Indexed by ConnectionTX.Configuration. It is replaced as a whole under
        /// ConfigurationsLock rather than edited, so a reader's snapshot stays consistent.
        /// </summary>
        public static JArray Configurations { get; set; }
        /// <summary>
        /// The watcher walks both lists while holding the matching lock object, and the slave
        /// message handlers look links up in them by port.
        /// </summary>
        public static List<ConnectionTX> ConnectionsTX { get; set; }
        public static List<ConnectionRX> ConnectionsRX { get; set; }
        public static object ConfigurationsLock = new object();
        public static object ConnectionsTXLock = new object();
        public static object ConnectionsRXLock = new object();

        /// <summary>
        /// DaemonInfo is filled in before Run, so it is already set when FenlerioDaemon.Init is
        /// called.
        /// </summary>
        static void Main(string[] args)
        {
            SharedData.DaemonInfo.AppKey = "YOUR_APP_KEY";
            SharedData.DaemonInfo.Version = SharedData.Constants.VersionWNNDICloudd;
            SharedData.DaemonInfo.AppName = SharedData.Constants.AppNameWNNDICloudd;
            SharedData.DaemonInfo.AppNamePretty = SharedData.Constants.AppNamePrettyWNNDICloudd;
            new Program().Run(args);
        }

        void Run(string[] args)
        {
            // Set before Init, so any IApp callback made during Init reaches this instance.
            FenlerioDaemon.App = this;

            // ProcessExit routes through FenlerioDaemon.Shutdown. Ctrl+C cancels the default kill
            // and ends the message loop, after which the program exits as from the tray's Exit.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => {
                FenlerioDaemon.Shutdown();
            };
            
            Console.CancelKeyPress += (s, e) => {
                e.Cancel = true;
                Application.Exit();
            };

            if (Utils.RunningPlatform == Utils.Platform.Windows)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                SetProcessDPIAware();
            }

            FenlerioDaemon.Init(args);

            // Both loads happen before OfflineServer.Run. Its first step walks both lists, and
            // LoadConnections turns a missing file into an empty list.
            LoadConfigs();
            LoadConnections();

            if(frmConnectionList != null)
            {
                OfflineServer.Run();
            }

            // Mono raises no ProcessExit on SIGTERM; SIGTERM ends the message loop as Ctrl+C does.
            if (Utils.RunningPlatform != Utils.Platform.Windows)
            {
                ExitOnSigterm();
            }

            // Blocks this thread in a message loop without a main form until Application.Exit is
            // called.
            Application.Run();
            menuItem_Exit(null, EventArgs.Empty);
        }

        // Kept apart from Run, so Mono.Posix is only loaded where it exists.
        static void ExitOnSigterm()
        {
            // The signal is created on the calling thread. The background thread only waits on it,
            // and IsBackground keeps that thread from holding the process open.
            var sigterm = new Mono.Unix.UnixSignal(Mono.Unix.Native.Signum.SIGTERM);
            new Thread(() =>
            {
                sigterm.WaitOne();
                Application.Exit();
            }) { IsBackground = true }.Start();
        }

        public void OnShowMessageBox(string title, string message, bool error)
        {
            // The error flag only chooses between the error and information icons.
            MessageBox.Show(message, title, MessageBoxButtons.OK, error ? MessageBoxIcon.Error : MessageBoxIcon.Information);
        }

        public void OnShowClaimWindow(string claimUrl, string claimCode)
        { }

        /// <summary>
        /// Post is asynchronous, so the caller does not wait for the tray thread. Before
        /// CreateTrayIcon has run, nothing happens.
        /// </summary>
        public void OnScConnectionStateChange(bool online)
        {
            if (trayIcon != null)
                trayThread.Post(_ => trayIcon.Icon = online ? iconOnline : iconOffline, null);
        }

        public void OnHasOfflineModule()
        {
            // Creating the form is what later lets Run start OfflineServer. The menu entry goes in
            // at index 0, above Restart and Exit. If no tray icon exists yet, ?. skips the entry
            // and CreateTrayIcon does not add it afterwards.
            frmConnectionList = new frmConnectionList();
            trayIcon?.ContextMenu.MenuItems.Add(0, new MenuItem("Offline connections", menuItem_OfflineConnections));
        }

        public void OnOfflineConfigurations(JArray configs)
        {
            try
            {
                lock (Program.ConfigurationsLock)
                {
                    Program.Configurations = configs;

                    // The configurations are written while still under the lock, so the file and
                    // the in-memory array are replaced together. A write failure is logged and
                    // leaves only the in-memory copy changed.
                    File.WriteAllText(FenlerioDaemon.settingsPath + "/configurations.json", JsonConvert.SerializeObject(configs));
                }
            }
            catch (Exception ex)
            {
                FenlerioDaemon.Logger.Error("Failed to save configurations: " + ex.Message);
            }
        }

        public void OnCreateTrayIcon()
        {
            CreateTrayIcon();
        }

        public void OnHideTrayIcon()
        {
            HideTrayIcon();
        }

        public void OnAppRestart()
        {
            // Takes the same path as the tray's Restart item, so the restart itself runs on its
            // own thread.
            menuItem_Restart(null, new EventArgs());
        }

        public void OnUpdatePending()
        {
        }

        public void OnProxyConnectionsUpdated(int port, string sourceName, bool added)
        {
        }

        public void OnAssociationStateChanged(bool associated)
        {
        }

        static void CreateTrayIcon()
        {
            // Offline until the cloud link is up; "Offline connections" joins the menu with the
            // offline module. The icon is changed only on this thread, the one that runs the
            // message loop: from another thread Mono's tray hangs once the icon is docked.
            trayThread = new WindowsFormsSynchronizationContext();
            // The menu starts with Restart and Exit only.
            trayIcon = new NotifyIcon
            {
                Icon = iconOffline,
                Text = SharedData.DaemonInfo.AppNamePretty,
                ContextMenu = new ContextMenu(new[]
                {
                    new MenuItem("Restart", menuItem_Restart),
                    new MenuItem("Exit", menuItem_Exit)
                }),
                Visible = true
            };
        }
        
        public static void HideTrayIcon()
        {
            // Send is synchronous, so the icon is hidden before the Restart and Exit paths go on
            // to Environment.Exit.
            if (trayIcon != null)
                trayThread.Send(_ => trayIcon.Visible = false, null);
        }

        static void menuItem_Associate(object sender, EventArgs e) {
        }

        public static void menuItem_Restart(object sender, EventArgs e)
        {
            // The whole sequence, including the pause, runs on a new thread, so the caller returns
            // at once.
            Thread restartThread = new Thread(delegate ()
            {
                HideTrayIcon();

                OfflineServer.Shutdown();
                FenlerioDaemon.Shutdown();
                // Waits two seconds after both shutdowns before a new instance is launched.
                Thread.Sleep(2000);

                // On Linux on Arm64, the executing assembly's file is started directly as a new
                // process. Every other platform uses Application.Restart. In both cases
                // Environment.Exit then ends this process.
                if (Utils.RunningPlatform == Utils.Platform.Linux && RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
                {
                    Process restarter = new Process();
                    restarter.StartInfo.FileName = Assembly.GetExecutingAssembly().Location;
                    restarter.Start();
                }
                else
                {
                    Application.Restart();
                }

                Environment.Exit(0);
            });
            restartThread.Start();
        }

        /// <summary>
        /// Also runs after Application.Run returns. Order matters: hide the icon, end the watcher,
        /// shut down the daemon, then exit.
        /// </summary>
        static void menuItem_Exit(object sender, EventArgs e)
        {
            HideTrayIcon();

            OfflineServer.Shutdown();
            FenlerioDaemon.Shutdown();

            Environment.Exit(0);
        }

        static void menuItem_OfflineConnections(object sender, EventArgs e)
        {
            // Only reachable through the menu item, which is added right after the form is
            // created.
            frmConnectionList.Show();
        }

        /// <summary>
        /// A missing file leaves Configurations null, and StartConnection for TX links then returns
        /// without starting anything. The cast throws if the file holds a JSON object rather than
        /// an array.
        /// </summary>
        public void LoadConfigs()
        {
            if (File.Exists(FenlerioDaemon.settingsPath + "/configurations.json"))
            {
                Configurations = (JArray)JsonConvert.DeserializeObject(File.ReadAllText(FenlerioDaemon.settingsPath + "/configurations.json"));
            }
        }

        /// <summary>
        /// Each list is replaced as a whole. A missing file yields an empty list, never null.
        /// </summary>
        public static void LoadConnections()
        {
            if (File.Exists(FenlerioDaemon.settingsPath + "/connectionsTX.json"))
            {
                ConnectionsTX = JsonConvert.DeserializeObject<IEnumerable<ConnectionTX>>(File.ReadAllText(FenlerioDaemon.settingsPath + "/connectionsTX.json")).ToList();
            }
            else
            {
                ConnectionsTX = new List<ConnectionTX>();
            }

            if (File.Exists(FenlerioDaemon.settingsPath + "/connectionsRX.json"))
            {
                ConnectionsRX = JsonConvert.DeserializeObject<IEnumerable<ConnectionRX>>(File.ReadAllText(FenlerioDaemon.settingsPath + "/connectionsRX.json")).ToList();
            }
            else
            {
                ConnectionsRX = new List<ConnectionRX>();
            }
        }

        /// <summary>
        /// Writes both files on every call, TX first, as indented UTF-8 JSON. Properties that are
        /// null are left out.
        /// </summary>
        public static void SaveConnections()
        {
            var jsonSettings = new JsonSerializerSettings();
            jsonSettings.NullValueHandling = NullValueHandling.Ignore;

            File.WriteAllText(FenlerioDaemon.settingsPath + "/connectionsTX.json", JsonConvert.SerializeObject(ConnectionsTX, Formatting.Indented, jsonSettings), Encoding.UTF8);

            File.WriteAllText(FenlerioDaemon.settingsPath + "/connectionsRX.json", JsonConvert.SerializeObject(ConnectionsRX, Formatting.Indented, jsonSettings), Encoding.UTF8);
        }
    }

    /// <summary>
    /// Owns the watcher thread and starts and stops slaves for links. Each slave is keyed by its
    /// link's port.
    /// </summary>
    public static class OfflineServer
    {

        private static Thread watcher;
        /// <summary>
        /// Starting at 1970 makes the elapsed time far above 60 s, so the first pass refreshes the
        /// sources at once.
        /// </summary>
        private static DateTime lastNdiSourcesCheck = new DateTime(1970, 1, 1);

        /// <summary>
        /// Indexed by a configuration's "videoEncoder" integer: for example, 1 selects
        /// "h264_nvenc". A value outside 0–4 throws.
        /// </summary>
        private static string[] videoEncoders = new string[] { "libx264", "h264_nvenc", "hevc_nvenc", "h264_qsv", "hevc_qsv" };

        public static void Run()
        {
            // A second call does nothing, because watcher is never reset, not even by Shutdown.
            if (watcher != null)
                return;

            // All connections/sources are stopped at app start so set to stopped
            lock (Program.ConnectionsTXLock)
            {
                foreach (var connection in Program.ConnectionsTX)
                {
                    connection.State = ConnectionState.STOPPED;
                }
            }
            lock (Program.ConnectionsRXLock)
            {
                foreach (var connection in Program.ConnectionsRX)
                {
                    connection.State = ConnectionState.STOPPED;
                }
            }

            // Each pass starts every link that is STOPPED or FAILED, so a failed link is retried
            // about a second later. Each list's lock is held across all its StartConnection calls,
            // so slave messages for that list wait until the pass moves on.
            watcher = new Thread(() =>
            {
                FenlerioDaemon.Logger.Info("Started offline watcher thread");
                while (true)
                {
                    lock (Program.ConnectionsTXLock)
                    {
                        foreach (var connection in Program.ConnectionsTX)
                        {
                            if (connection.State != ConnectionState.CONNECTED && connection.State != ConnectionState.CONNECTING)
                            {
                                StartConnection(connection);
                            }
                        }
                    }
                    lock (Program.ConnectionsRXLock)
                    {
                        foreach (var connection in Program.ConnectionsRX)
                        {
                            if (connection.State != ConnectionState.CONNECTED && connection.State != ConnectionState.CONNECTING)
                            {
                                StartConnection(connection);
                            }
                        }
                    }

                    // Refresh the NDI sources once a minute
                    if ((DateTime.Now - lastNdiSourcesCheck).TotalSeconds > 60)
                    {
                        lastNdiSourcesCheck = DateTime.Now;
                        FenlerioDaemon.NdiCloudServer.HandleNdiSources(60000);
                    }

                    // Sets the one-second cadence of the retry passes.
                    Thread.Sleep(1000);
                }
            });

            watcher.Start();
        }

        /// <summary>
        /// Copies the configuration array under its lock, then reads it without the lock. This is
        /// consistent because OnOfflineConfigurations swaps in a new array instead of editing the
        /// old one.
        /// </summary>
        public static void StartConnection(ConnectionTX connection)
        {
            JArray configurations = null;
            lock (Program.ConfigurationsLock)
            {
                configurations = Program.Configurations;
            }

            // Invalid configuration
            if (configurations == null || connection.Configuration >= configurations.Count)
            {
                return;
            }

            JObject settings = new JObject();
            // The port is the slave's key. StopNdiSlave uses the same key, and the message
            // handlers use it to find the link.
            settings["_key"] = connection.Port; // Required/supported by NdiCloudApp.StartNdiSlave

            settings["connectTimeout"] = 1000;
            settings["role"] = "tx";
            settings["showStats"] = true;
            settings["ip"] = connection.Ip.Replace(" ", "");
            settings["port"] = connection.Port;
            settings["latency"] = connection.SrtLatency;
            settings["overhead"] = connection.SrtOverhead;
            settings["dropPackets"] = connection.SrtDropPackets;

            settings["connectionType"] = 2;
            settings["ptz"] = connection.Ptz;
            settings["alpha"] = connection.Alpha;
            settings["tally"] = connection.Tally;
            settings["debug"] = connection.DebugLog;
            settings["ndiSourceNames"] = JArray.FromObject(connection.NdiSources);

            settings["videoEncoder"] = videoEncoders[configurations[connection.Configuration]["videoEncoder"].Value<int>()];
            settings["preset"] = configurations[connection.Configuration]["preset"].Value<string>();
            settings["profile"] = configurations[connection.Configuration]["profile"].Value<string>();
            settings["tune"] = configurations[connection.Configuration]["tune"].Value<string>();
            settings["gopSize"] = configurations[connection.Configuration]["gopSize"].Value<int>();

            // Example: a configuration with videoEncoder 2, isCbr false and bitrate 5000 yields
            // "hevc_nvenc" and mbr 5000, with no cbr key.
            if (configurations[connection.Configuration]["isCbr"].Value<bool>())
                settings["cbr"] = configurations[connection.Configuration]["bitrate"].Value<int>();
            else
                settings["mbr"] = configurations[connection.Configuration]["bitrate"].Value<int>();

            // Zero or a negative value sends neither keyLength nor password.
            if (connection.SrtEncryption > 0)
            {
                settings["keyLength"] = connection.SrtEncryption;
                settings["password"] = connection.SrtEncryptionKey;
            }

            // recordingType is added only when Recording is set.
            if (connection.Recording)
            {
                settings["recordingType"] = 0;
            }

            settings["offline"] = true;

            // WithPort wraps OnSlaveMessageTX, so every message from this slave carries this
            // link's port.
            NdiCloudApp.StartSlaveResult result = NdiCloudApp.StartNdiSlave(settings, WithPort(OnSlaveMessageTX, connection.Port), true);
            // Success only means the slave was started. The link moves to CONNECTED only when
            // the "srtConnected" message arrives.
            if (result == NdiCloudApp.StartSlaveResult.Success)
            {
                connection.State = ConnectionState.CONNECTING;
            }
            else
            {
                connection.State = ConnectionState.STOPPED;
            }

            Program.frmConnectionList.ReloadTableTX();
        }

        /// <summary>
        /// STOPPED counts as restartable. A link that is still in ConnectionsTX is started again by
        /// the next watcher pass.
        /// </summary>
        public static void StopConnection(ConnectionTX connection)
        {
            NdiCloudApp.StopNdiSlave(new JObject() { ["_key"] = connection.Port });
            connection.State = ConnectionState.STOPPED;
        }

        /// <summary>
        /// Unlike the TX path, this uses no configuration entry, so it sends no encoder, bitrate,
        /// latency, overhead, drop, debug or source-name settings.
        /// </summary>
        public static void StartConnection(ConnectionRX connection)
        {
            JObject settings = new JObject();
            settings["_key"] = connection.Port; // Required/supported by NdiCloudApp.StartNdiSlave

            settings["connectTimeout"] = 1000;
            settings["role"] = "rx";
            settings["showStats"] = true;
            settings["ip"] = connection.Ip.Replace(" ", "");
            settings["port"] = connection.Port;

            settings["connectionType"] = 2;
            settings["ptz"] = connection.Ptz;
            settings["alpha"] = connection.Alpha;
            settings["tally"] = connection.Tally;

            if (connection.SrtEncryption > 0)
            {
                settings["keyLength"] = connection.SrtEncryption;
                settings["password"] = connection.SrtEncryptionKey;
            }

            if (connection.Recording)
            {
                settings["recordingType"] = 0;
            }

            settings["offline"] = true;

            NdiCloudApp.StartSlaveResult result = NdiCloudApp.StartNdiSlave(settings, WithPort(OnSlaveMessageRX, connection.Port), true);
            if (result == NdiCloudApp.StartSlaveResult.Success)
            {
                connection.State = ConnectionState.CONNECTING;
            }
            else
            {
                connection.State = ConnectionState.STOPPED;
            }

            Program.frmConnectionList.ReloadTableRX();
        }

        /// <summary>
        /// As with TX, a link still in ConnectionsRX is started again by the next watcher pass.
        /// </summary>
        public static void StopConnection(ConnectionRX connection)
        {
            NdiCloudApp.StopNdiSlave(new JObject() { ["_key"] = connection.Port });
            connection.State = ConnectionState.STOPPED;
        }

        /// <summary>
        /// Returns true only when the link's state changes, which tells the caller to reload its
        /// table. Statistics are passed to the form without a reload. A null link, meaning no link
        /// has that port, is ignored. A FAILED link is picked up again by the watcher.
        /// </summary>
        static bool HandleSlaveMessage(Connection connection, string message, JObject data)
        {
            if (connection != null)
            {
                if (message == "srtConnected")
                {
                    connection.State = ConnectionState.CONNECTED;
                    return true;
                }
                else if (message == "srtConnectionFailed" || message == "ndiError" || message == "exited")
                {
                    connection.State = ConnectionState.FAILED;
                    return true;
                }
                else if (message == "srtStatistics")
                {
                    Program.frmConnectionList.HandleSrtStatistic(data);
                }
                else if (message == "stats")
                {
                    Program.frmConnectionList.HandleStats(data);
                }
            }

            return false;
        }

        /// <summary>
        /// Puts the link's port into every message, as the worker's own lines carry none.
        /// </summary>
        static NdiCloudApp.SlaveMessageCallback WithPort(NdiCloudApp.SlaveMessageCallback callback, int port)
        {
            return (message, data) =>
            {
                // A missing payload is replaced so the port can be added. An existing payload is
                // changed in place, and any "port" it already has is overwritten. Example:
                // ("srtConnected", null) on port 9000 reaches the handler as {"port":9000}.
                if (data == null) data = new JObject();
                data["port"] = port;
                callback(message, data);
            };
        }

        static void OnSlaveMessageTX(string message, JObject data)
        {
            FenlerioDaemon.Logger.Debug(message);

            lock (Program.ConnectionsTXLock)
            {
                // Find returns the first link with this port, so if two links share a port only
                // the first one is updated. The lock stays held through the table reload.
                int port = data["port"].Value<int>();
                ConnectionTX connection = Program.ConnectionsTX.Find(p => p.Port == port);

                if (HandleSlaveMessage(connection, message, data))
                {
                    Program.frmConnectionList.ReloadTableTX();
                }
            }
        }

        static void OnSlaveMessageRX(string message, JObject data)
        {
            FenlerioDaemon.Logger.Debug(message);

            lock (Program.ConnectionsRXLock)
            {
                int port = data["port"].Value<int>();
                ConnectionRX connection = Program.ConnectionsRX.Find(p => p.Port == port);

                if (HandleSlaveMessage(connection, message, data))
                {
                    Program.frmConnectionList.ReloadTableRX();
                }
            }
        }

        /// <summary>
        /// Ends the watcher if Run started it. The slaves are not stopped here.
        /// </summary>
        public static void Shutdown()
        {
            if (watcher != null)
                watcher.Abort();
        }
    }
}
