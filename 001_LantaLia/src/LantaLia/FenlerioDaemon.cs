/*
 * Sets up and tears down the daemon's process-wide state. Init makes the settings folder under the
 * user's application data, points logging at the console and a log file there, loads
 * settings.json, and then creates the router and the cloud server. After that it either starts the
 * cloud connection on a background thread or, when the device is not registered, asks the app to
 * show the claim window. App must be assigned before Init, because Init and the callback
 * forwarders call it directly. Shutdown stops the cloud link, the router and the bridges.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using NLog;
using NLog.Config;
using NLog.Targets;
using SharedData;
using WN_Common;

namespace LantaLia
{
    /// <summary>
    /// The daemon's shared state and lifecycle: settings, logger, router and the cloud link.
    /// </summary>
    public static class FenlerioDaemon
    {
        /// <summary>
        /// Init and the On… forwarders call this without a null check, so it must be set before
        /// Init runs.
        /// </summary>
        public static IApp App;
        public static string settingsPath;
        public static Logger Logger;
        public static Settings Settings;
        public static NdiCloudServer NdiCloudServer;
        public static NdiRouter NdiRouter;
        public static DateTime LinkerTime;
        public static bool FileTransferAborted = false;

        public static void Init(string[] args)
        {
            // settings.json and the log file both live here; CreateDirectory does nothing if the
            // folder already exists.
            settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DaemonInfo.AppName);
            Directory.CreateDirectory(settingsPath);

            var config = new LoggingConfiguration();
            config.AddRuleForAllLevels(new ConsoleTarget("console"));
            config.AddRuleForAllLevels(new FileTarget("file") { FileName = Path.Combine(settingsPath, DaemonInfo.AppName + ".log") });
            LogManager.Configuration = config;
            Logger = LogManager.GetLogger(DaemonInfo.AppName);

            // GetEntryAssembly can be null, for example when a test host loads the daemon, so the
            // executing assembly's file is used instead.
            LinkerTime = File.GetLastWriteTime((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);

            // This must run before the checks below, which read Settings; a missing file yields
            // default settings.
            LoadSettings();
            if (!string.IsNullOrEmpty(Settings.MdnsAddress))
            {
                // IPAddress.Parse throws on a malformed address, which stops Init before the
                // router and cloud server are created.
                mdns.Mdns.QueryAddress = IPAddress.Parse(Settings.MdnsAddress);
            }

            App.OnCreateTrayIcon();
            if (Settings.Modules.Contains("offline"))
            {
                App.OnHasOfflineModule();
            }

            NdiRouter = new NdiRouter();
            // Created even when the device is not registered: the offline links use it too.
            NdiCloudServer = new NdiCloudServer(false);

            if (Settings.Registered)
            {
                var urls = Utils.GetEnvironmentUrls(Settings.Environment, "wnc");
                NdiCloudServer.WebsocketMasterUrl = urls["ws"];
                // Run gets its own background thread so Init can return, and the thread does not
                // keep the process alive on exit.
                new Thread(() => NdiCloudServer.Run(urls["ws"])) { IsBackground = true }.Start();
            }
            else
            {
                App.OnShowClaimWindow(Settings.ClaimUrl, Settings.Code);
            }
        }

        public static void Shutdown()
        {
            // Null-conditional calls let Shutdown run even if Init failed before these objects
            // were created.
            NdiCloudServer?.Shutdown();
            NdiRouter?.Shutdown();
            BridgeServiceManager.PerformBridgeStop(null);
            BridgeServiceManager.Shutdown();
        }

        public static void LoadSettings()
        {
            string path = Path.Combine(settingsPath, "settings.json");
            // A missing file gives new defaults in memory only; nothing is written until
            // SaveSettings is called.
            Settings = File.Exists(path) ? JsonConvert.DeserializeObject<Settings>(File.ReadAllText(path)) : new Settings();
        }

        public static void SaveSettings()
        {
            File.WriteAllText(Path.Combine(settingsPath, "settings.json"), JsonConvert.SerializeObject(Settings, Formatting.Indented));
        }

        public static void OnConnectionState(bool state)
        {
            App.OnScConnectionStateChange(state);
        }

        public static void OnProxyConnectionsUpdated(int port, string sourceName, bool added)
        {
            App.OnProxyConnectionsUpdated(port, sourceName, added);
        }

        /// <summary>
        /// Kills every running worker program by its process name.
        /// </summary>
        public static void KillAllWorkers()
        {
            foreach (var name in new[] { NdiCloudApp.workerName, "meldefen_connect_zoom_worker", "meldefen_connect_webstream_worker", "ndi-free-audio", "srt-file-transmit", "ndi-embedded-bridge" })
            {
                foreach (var process in Process.GetProcessesByName(name))
                {
                    // Kill can throw if the process has already exited or cannot be accessed; the
                    // error is ignored so the remaining names are still handled.
                    try { process.Kill(); } catch (Exception) { }
                }
            }
        }
    }
}
