/*
 * Runs the built exe under mono as its own process, with its own temporary config folder and PATH,
 * a Cloud on port 18100 and a system tray program. The tests cover what ends or restarts the
 * process: restart, updatePending, loginFailed, a silent server, unregister and SIGTERM. xUnit
 * makes a new instance for each test, so the constructor and Dispose run once per test. Dispose
 * kills any leftover exe process before disposing the children in the order they started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The program run as its users run it (the built exe under mono, with a system tray on the
    /// display), for what ends or restarts the process.
    /// </summary>
    public class ProcessTests : IDisposable
    {
        const string Exe = "wn_contribution_for_ndi.exe";
        readonly string settingsFile;
        /// <summary>
        /// Passed only to the mono child, so the in-process daemon fixture's environment is
        /// untouched.
        /// </summary>
        readonly Dictionary<string, string> environment = new Dictionary<string, string>();
        readonly List<IDisposable> children = new List<IDisposable>();

        public ProcessTests()
        {
            var configHome = Repo.TempDir();
            Directory.CreateDirectory(Path.Combine(configHome, "meldefen_connect"));
            settingsFile = Path.Combine(configHome, "meldefen_connect", "settings.json");
            // Registered true with Environment on port 18100, the Cloud's port here, so the
            // process connects at start.
            File.WriteAllText(settingsFile, @"{ ""Registered"": true, ""Code"": ""DEV-9"", ""Environment"": ""http://127.0.0.1:18100"", ""MdnsAddress"": ""127.0.0.1"" }");
            environment["XDG_CONFIG_HOME"] = configHome;
            environment["PATH"] = Path.Combine(Repo.Stubs, "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        }

        Cloud StartCloud(string options = "")
        {
            var cloud = new Cloud(18100, options);
            children.Add(cloud);
            // A system tray on the display, as on a desktop, so the daemon's icon docks in it.
            children.Add(new Child("trayer", "--edge bottom --widthtype request"));
            // A second's pause so the tray is up before the daemon starts and docks its icon.
            Thread.Sleep(1000);
            children.Add(new Child("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Exe), environment));
            return cloud;
        }

        /// <summary>
        /// Waits until exactly one process matches the exe name and returns its pid; zero or
        /// several matches fail the wait.
        /// </summary>
        static int Daemon()
        {
            List<int> pids = null;
            Assert.True(Repo.WaitUntil(() => (pids = Repo.Pids(Exe)).Count == 1));
            return pids[0];
        }

        static bool Registered(string file) => (bool)JObject.Parse(File.ReadAllText(file))["Registered"];

        [Fact]
        public void J15_RestartUpdateAndLoginFailed()
        {
            var cloud = StartCloud();
            cloud.Ack("identify", 0, 60);
            var first = Daemon();
            cloud.Send("startSlave", new { id = "p-rx", role = "rx", ip = "127.0.0.1", port = 19700, connectionType = 0 });
            Assert.True(Repo.WaitUntil(() => Repo.Pids("--port 19700 ").Count == 1));

            // restart: the workers stop, and a new process connects again.
            var mark = cloud.Mark;
            cloud.Send("restart", new { });
            // "connected 2" is the Cloud's second connection, made by the new process after the
            // restart.
            Assert.NotNull(cloud.WaitLine(l => l == "connected 2", mark, 40));
            cloud.Ack("identify", mark, 30);
            // A different pid shows the process was replaced, not just reconnected.
            Assert.NotEqual(first, Daemon());
            Assert.Empty(Repo.Pids("--port 19700 "));

            // updatePending: the workers stop, the link stays.
            cloud.Send("startSlave", new { id = "p-rx", role = "rx", ip = "127.0.0.1", port = 19701, connectionType = 0 });
            Assert.True(Repo.WaitUntil(() => Repo.Pids("--port 19701 ").Count == 1));
            cloud.Send("updatePending", new { });
            Assert.True(Repo.WaitUntil(() => Repo.Pids("--port 19701 ").Count == 0));

            // loginFailed: Registered is saved false, and the restarted program stays offline.
            var second = Daemon();
            mark = cloud.Mark;
            cloud.Send("loginFailed", new { });
            // The second connection closes after loginFailed, and Registered must be false on disk
            // afterward.
            Assert.NotNull(cloud.WaitLine(l => l == "closed 2", mark, 30));
            Assert.False(Registered(settingsFile));
            // A new process replaces the second one within 30 s; with Registered false it must not
            // connect within 5 s.
            Assert.True(Repo.WaitUntil(() => Repo.Pids(Exe).Count == 1 && Repo.Pids(Exe)[0] != second, 30));
            Assert.Null(cloud.WaitLine(l => l.StartsWith("connected"), mark, 5));
        }

        [Fact]
        public void J15_J16_SilenceUnregisterAndSigterm()
        {
            // A server that never pings: the daemon makes a new websocket after the ping timeout.
            var cloud = StartCloud("--ping-interval 0 --ping-timeout 3000");
            cloud.Ack("identify", 0, 60);
            var daemon = Daemon();
            Assert.NotNull(cloud.WaitLine(l => l == "connected 2", 0, 30));
            // The same pid shows the second connection came from inside the running process, not
            // from a restart.
            Assert.Equal(daemon, Daemon());

            var mark = cloud.Mark;
            cloud.Ack("identify", mark);
            cloud.Send("unregister", new { });
            Assert.NotNull(cloud.WaitLine(l => l.StartsWith("closed"), mark));
            Assert.True(Repo.WaitUntil(() => !Registered(settingsFile)));
            mark = cloud.Mark;
            Assert.Null(cloud.WaitLine(l => l.StartsWith("connected"), mark, 5));
            // After unregister the process keeps running, offline.
            Assert.Equal(daemon, Daemon());

            // SIGTERM alone must end the process within the wait.
            Process.Start("kill", "-TERM " + daemon).WaitForExit();
            Assert.True(Repo.WaitUntil(() => Repo.Pids(Exe).Count == 0));
        }

        [Fact]
        public void J16_SigtermStopsTheWorkers()
        {
            var cloud = StartCloud();
            // Command-line part of the thumbnail worker for route rEnd, expected under the output
            // name MachineName (End).
            var thumbnails = "--mode thumb-stats --ndi-source " + Environment.MachineName + " (End)";
            cloud.Ack("identify", 0, 60);
            cloud.Send("startSlave", new { id = "p-rx", role = "rx", ip = "127.0.0.1", port = 19703, connectionType = 0 });
            cloud.Send("createRoute", new { name = "rEnd" });
            cloud.Send("routeSource", new { route = "rEnd", source = "CAM1 (Camera 1)", thumbnailRefreshInterval = 1000 });
            Assert.True(Repo.WaitUntil(() => Repo.Pids("--port 19703 ").Count == 1 && Repo.Pids(thumbnails).Count == 1));

            var mark = cloud.Mark;
            // After SIGTERM the websocket must close, the process must exit, and both the link
            // worker and the thumbnail worker must be gone.
            Process.Start("kill", "-TERM " + Daemon()).WaitForExit();
            Assert.NotNull(cloud.WaitLine(l => l.StartsWith("closed"), mark));
            Assert.True(Repo.WaitUntil(() => Repo.Pids(Exe).Count == 0));
            Assert.Empty(Repo.Pids("--port 19703 "));
            Assert.Empty(Repo.Pids(thumbnails));
        }

        public void Dispose()
        {
            // SIGKILL on any leftover process, so a failed test does not leave a daemon holding
            // port 18100 for the next test.
            foreach (var pid in Repo.Pids(Exe))
                Process.Start("kill", "-KILL " + pid).WaitForExit();
            children.ForEach(c => c.Dispose());
        }
    }
}
