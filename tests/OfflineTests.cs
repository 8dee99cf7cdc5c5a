/*
 * Checks what runs without cloud commands: configurations written to disk, the TX and RX links
 * read from the fixture's files, the connection list window and the tray icon. Tests read the
 * program's static state under the program's own locks. They reach the window through Invoke so
 * its controls are touched on the window's thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using LantaLia;
using wn_contribution_for_ndi;
using Xunit;

namespace Tests
{
    [Collection("daemon")]
    public class OfflineTests : DaemonTests
    {
        public OfflineTests(DaemonFixture daemon) : base(daemon)
        {
        }

        /// <summary>
        /// Holds both link-list locks, TX first then RX, while reading State so the read does not
        /// overlap the daemon's updates.
        /// </summary>
        static ConnectionState State(Connection connection)
        {
            lock (Program.ConnectionsTXLock)
                lock (Program.ConnectionsRXLock)
                    return connection.State;
        }

        [Fact]
        public void J12_ConfigurationsAreSavedForOfflineLinks()
        {
            var mark = cloud.Mark;
            cloud.Send("configurations", new { configurations = new[] { new { videoEncoder = 0, preset = "fast", profile = "main", tune = "zerolatency", gopSize = 50, isCbr = true, bitrate = 4000 }, new { videoEncoder = 1, preset = "p4", profile = "high", tune = "ll", gopSize = 25, isCbr = false, bitrate = 6000 } } });
            var file = Path.Combine(daemon.SettingsPath, "configurations.json");
            // Waits for "p4", which appears only in the second configuration, before counting two
            // entries in the file.
            Assert.True(Repo.WaitUntil(() => File.ReadAllText(file).Contains("p4")));
            Assert.Equal(2, JArray.Parse(File.ReadAllText(file)).Count);
            // The in-memory list is read under ConfigurationsLock; entry 1 holds the bitrate 6000
            // that was sent.
            lock (Program.ConfigurationsLock)
                Assert.Equal(6000, (int)Program.Configurations[1]["bitrate"]);
        }

        [Fact]
        public void J13_OfflineLinksRunAndAreEditedInTheWindow()
        {
            // The peers of the two links in the fixture's files: a receiver for the TX link and a
            // sender for the RX link.
            using (new Child("meldefen_connect_worker", "--json --rx --ip 127.0.0.1 --port 19600"))
            using (new Child("meldefen_connect_worker", "--json --tx --ip 127.0.0.1 --port 19601 --connect-timeout 30000"))
            {
                ConnectionTX tx = Program.ConnectionsTX[0], txWithoutConfiguration = Program.ConnectionsTX[1];
                ConnectionRX rx = Program.ConnectionsRX[0];
                // Waits up to 30 s for both links; on failure the message shows the two states.
                Assert.True(Repo.WaitUntil(() => State(tx) == ConnectionState.CONNECTED && State(rx) == ConnectionState.CONNECTED, 30), State(tx) + " " + State(rx));
                // Built from the saved TX link and configuration 0. videoEncoder 0 becomes
                // libx264, isCbr with bitrate 4000 becomes --cbr 4000, and --connect-timeout 1000
                // and --latency 1000 appear although the file does not set them.
                Assert.Single(Repo.Pids("--json --tx --ip 127.0.0.1 --port 19600 --connect-timeout 1000 --ndi-source CAM1 (Camera 1) --latency 1000 --overhead-bandwidth 25 --show-stats --mode multi-stream --video-encoder libx264 --tune zerolatency --preset fast --profile main --gop-size 50 --cbr 4000"));
                // Configuration 3 does not exist in the one-entry configurations file, so this
                // link stays STOPPED and starts no worker on 19602.
                Assert.Equal(ConnectionState.STOPPED, State(txWithoutConfiguration));
                Assert.Empty(Repo.Pids("--port 19602"));

                var window = Program.frmConnectionList;
                window.Show();
                var lists = new ListView[0];
                Assert.True(Repo.WaitUntil(() =>
                {
                    // lists[0] is expected to hold the two TX rows and lists[1] the RX row; the
                    // state column must read CONNECTED and the next checked column must begin with
                    // '{'.
                    lists = (ListView[])window.Invoke(new Func<ListView[]>(() => window.Controls[0].Controls.OfType<ListView>().ToArray()));
                    return ((string)window.Invoke(new Func<string>(() => lists[1].Items[0].SubItems[2].Text + lists[1].Items[0].SubItems[4].Text))).StartsWith("CONNECTED{");
                }));
                Assert.Equal(2, (int)window.Invoke(new Func<int>(() => lists[0].Items.Count)));

                // Edit: the RX link moves to another port, so its old worker stops.
                var moved = new ConnectionRX { Ip = "127.0.0.1", Port = 19603 };
                // SaveConnection takes the new link first and the one it replaces second.
                window.Invoke(new Action(() => window.SaveConnection(moved, rx)));
                // The old RX worker on 19601 must stop and exactly one worker must start on 19603.
                Assert.True(Repo.WaitUntil(() => Repo.Pids("--port 19601 --connect-timeout 1000").Count == 0 && Repo.Pids("--port 19603 ").Count == 1));
                Assert.Contains("19603", File.ReadAllText(Path.Combine(daemon.SettingsPath, "connectionsRX.json")));

                window.Invoke(new Action(() => window.DeleteConnection(moved)));
                window.Invoke(new Action(() => window.DeleteConnection(tx)));
                // Checked without waiting: deleting the moved link is expected to have stopped its
                // worker before DeleteConnection returns, unlike the TX worker awaited below.
                Assert.Empty(Repo.Pids("--port 19603 "));
                Assert.True(Repo.WaitUntil(() => Repo.Pids("--port 19600 --connect-timeout 1000").Count == 0));
                Assert.Equal("[]", File.ReadAllText(Path.Combine(daemon.SettingsPath, "connectionsRX.json")));
                Assert.DoesNotContain("19600", File.ReadAllText(Path.Combine(daemon.SettingsPath, "connectionsTX.json")));
            }
        }

        [Fact]
        public void J14_TrayIconShowsTheCloudLinkAndHasTheMenu()
        {
            // trayIcon is a private static field of Program, read through reflection.
            var tray = (NotifyIcon)typeof(Program).GetField("trayIcon", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            Func<string, object> icon = name => typeof(Program).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            Assert.True(tray.Visible);
            Assert.Equal(new[] { "Offline connections", "Restart", "Exit" }, tray.ContextMenu.MenuItems.Cast<MenuItem>().Select(m => m.Text));
            Assert.Same(icon("iconOnline"), tray.Icon);
            // The icon change is awaited, not checked at once, because it happens after
            // OnConnectionState returns.
            FenlerioDaemon.OnConnectionState(false);
            Assert.True(Repo.WaitUntil(() => tray.Icon == icon("iconOffline")));
            FenlerioDaemon.OnConnectionState(true);
            Assert.True(Repo.WaitUntil(() => tray.Icon == icon("iconOnline")));
        }
    }
}
