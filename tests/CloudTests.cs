/*
 * Runs end-to-end checks of the daemon against a test cloud, shared through the "daemon"
 * collection fixture. Each step records cloud.Mark, sends a message, and then waits with Ack,
 * Event or WaitLine for what the daemon produced after that mark, so earlier traffic cannot
 * satisfy an assertion. The tests cover the identify handshake and reports, the recording folder
 * workflow, masking of credentials in the log, and that a CloudServer emits nothing while its
 * socket is down.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using LantaLia;
using WN_Common;
using Xunit;

namespace Tests
{
    [Collection("daemon")]
    public class CloudTests : DaemonTests
    {
        public CloudTests(DaemonFixture daemon) : base(daemon)
        {
        }

        [Fact]
        public void J1_DaemonIdentifiesAndReportsTheMachine()
        {
            // Mark 0 searches from the start, so this matches the identify sent when the daemon
            // first connected.
            var identity = cloud.Ack("identify", 0)["data"];
            Assert.Equal("DEV-1", (string)identity["code"]);
            Assert.Equal("YOUR_APP_KEY", (string)identity["appKey"]);
            Assert.Equal("1.0.13", (string)identity["version"]);
            Assert.Equal("LK-1", (string)identity["licenseKey"]);
            Assert.Equal("AT-1", (string)identity["authToken"]);

            var stats = cloud.Event("systemStats", 0);
            Assert.InRange((double)stats["cpuUsage"], 0, 100);
            Assert.NotNull(stats["gpuUsages"]);
            Assert.NotNull(stats["vpuUsages"]);
            cloud.Event("blackmagicInputs", 0);
            cloud.Event("gpuDevices", 0);
            cloud.Event("freeAudioDevices", 0);
            cloud.Event("pulseAudioError", 0);
            // The fixture's source list is '|'-separated, and the reported list must match it in
            // the same order.
            Assert.Equal(DaemonFixture.Sources.Split('|'), cloud.Event("ndiSources", 0).ToObject<string[]>());
        }

        [Fact]
        public void J6_RecordingsAreFixedListedDeletedAndUploaded()
        {
            var folder = Repo.TempDir();
            var mark = cloud.Mark;
            cloud.Send("license", new { recordingDirectory = folder });
            Assert.False((bool)cloud.Event("recordingDirStatus", mark)["error"]);

            // The 250000 bytes follow a repeating 0–255 pattern, so a shifted or truncated upload
            // fails the byte comparison below.
            File.WriteAllBytes(Path.Combine(folder, "old.mov"), Enumerable.Range(0, 250000).Select(i => (byte)i).ToArray());
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a recording");
            // This needs ffmpeg on the PATH. The daemon is expected to turn new.mp4.processing
            // into new.mp4 within 30 seconds.
            Process.Start("ffmpeg", "-loglevel error -f lavfi -i testsrc=duration=1:size=64x48 -f mp4 \"" + Path.Combine(folder, "new.mp4.processing") + "\"").WaitForExit();
            Assert.True(Repo.WaitUntil(() => File.Exists(Path.Combine(folder, "new.mp4")), 30), "the duration of new.mp4.processing was not fixed");

            mark = cloud.Mark;
            cloud.Send("listRecordings", new { });
            var list = cloud.Ack("listRecordings", mark)["data"];
            // notes.txt must not be listed. With this order, sizes[1] belongs to old.mov.
            Assert.Equal(new[] { "new.mp4", "old.mov" }, list["names"].ToObject<string[]>());
            Assert.Equal(250000, (long)list["sizes"][1]);

            var outside = Repo.TempDir();
            File.WriteAllText(Path.Combine(outside, "x"), "");
            mark = cloud.Mark;
            // The name climbs out of the recording folder with "../", so the delete must fail and
            // the outside file must stay.
            cloud.Send("deleteRecording", new { fileName = "../" + Path.GetFileName(outside) + "/x" });
            Assert.Equal("Delete recording failed", (string)cloud.Ack("deleteRecording", mark)["error"]);
            Assert.True(File.Exists(Path.Combine(outside, "x")));

            mark = cloud.Mark;
            cloud.Send("initiateUpload", new { fileName = "old.mov" });
            Assert.Equal(250000, (long)cloud.Ack("initiateUpload", mark)["data"]["fileSize"]);
            cloud.Send("upload", new { fileName = "old.mov", authToken = "upload-token", offset = 0 });
            cloud.Event("finishUpload", mark);
            // The third space-separated field of the cloud's "binary" line is the path where the
            // received bytes were saved.
            var uploaded = cloud.WaitLine(l => l.StartsWith("binary "), mark).Split(' ')[2];
            Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "old.mov")), File.ReadAllBytes(uploaded));

            // An upload whose second connection can't be made is ended by stopUpload, and the next
            // one is accepted.
            var master = NdiCloudServer.WebsocketMasterUrl;
            // This port differs from the test cloud's 18000, so the upload's second connection
            // cannot be made.
            NdiCloudServer.WebsocketMasterUrl = "ws://127.0.0.1:18001/socketcluster/";
            mark = cloud.Mark;
            cloud.Send("initiateUpload", new { fileName = "old.mov" });
            cloud.Ack("initiateUpload", mark);
            cloud.Send("upload", new { fileName = "old.mov", authToken = "upload-token", offset = 0 });
            cloud.Send("stopUpload", new { fileName = "old.mov" });
            cloud.Ack("stopUpload", mark);
            // The master URL is restored so later steps and tests reach the test cloud again.
            NdiCloudServer.WebsocketMasterUrl = master;
            mark = cloud.Mark;
            cloud.Send("initiateUpload", new { fileName = "old.mov" });
            Assert.Equal(250000, (long)cloud.Ack("initiateUpload", mark)["data"]["fileSize"]);

            mark = cloud.Mark;
            cloud.Send("deleteRecording", new { fileName = "old.mov" });
            Assert.Null((string)cloud.Ack("deleteRecording", mark)["error"]);
            Assert.False(File.Exists(Path.Combine(folder, "old.mov")));
        }

        [Fact]
        public void EventLogMasksTheKinesisSecrets()
        {
            var mark = cloud.Mark;
            cloud.Send("updateCredentials", new { kinesisChannelName = "none", kinesisAccessKey = "ACCESS-42", kinesisSecretKey = "SECRET-42", kinesisSessionToken = "TOKEN-42" });
            // The test waits for the event's log line to appear before reading the whole log for
            // the secrets.
            Assert.True(Repo.WaitUntil(() => daemon.Log().Contains(@"""kinesisChannelName"":""none""")));
            var log = daemon.Log();
            Assert.Contains(@"""kinesisSecretKey"":""***""", log);
            Assert.DoesNotContain("SECRET-42", log);
            Assert.DoesNotContain("ACCESS-42", log);
            Assert.DoesNotContain("TOKEN-42", log);
        }

        /// <summary>
        /// A second link to the stand-in cloud that reports what reaches its handlers.
        /// </summary>
        class Link : CloudServer
        {
            public List<bool> States = new List<bool>();

            public Link() : base(FenlerioDaemon.Logger, "DEV-2", "KEY", "1", "LK", "AT", null, false) { }

            /// <summary>
            /// Recording each state change lets the test check that Shutdown did not report a drop.
            /// </summary>
            protected override void OnConnectionStateChanged(bool state) { States.Add(state); }
            protected override void OnHandleLicense(JObject data) { }
            protected override void OnLoginFailed() { }
            protected override void OnSocketClusterOfflineOrNotResponding() { }
            protected override void OnUpdatePending() { }
        }

        [Fact]
        public void NothingIsEmittedWhileTheLinkIsDown()
        {
            var link = new Link();
            var mark = cloud.Mark;
            // This is sent before Run, while there is no connection, so it must never reach the
            // cloud.
            link.EmitMessage("beforeRun", new { });
            link.Run("ws://127.0.0.1:18000/socketcluster/");
            Assert.True(Repo.WaitUntil(() => link.wsOpen));
            link.EmitMessage("whileOpen", new { n = 1 });
            cloud.Event("whileOpen", mark);
            link.Shutdown();
            link.EmitMessage("afterShutdown", new { });
            Assert.NotNull(cloud.WaitLine(l => l.StartsWith("closed"), mark));
            // The test waits 2 seconds for either forbidden message; null means neither arrived.
            Assert.Null(cloud.WaitLine(l => l.Contains("beforeRun") || l.Contains("afterShutdown"), mark, 2));
            // Exactly one true is expected: the connect was reported, and Shutdown added no false.
            Assert.Equal(new[] { true }, link.States);
        }
    }
}
