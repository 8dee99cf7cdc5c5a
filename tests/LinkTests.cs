/*
 * Drives remote links through the Cloud. Each test takes a mark in the Cloud's record, sends
 * commands such as startSlave and stopSlave, and waits for events after that mark whose data
 * carries the link's id. Workers are found by searching process command lines with Repo.Pids, so
 * the expected argument strings pin down each worker's exact command-line format. Each test uses
 * its own ports, which keeps these port-based searches from matching workers started by other
 * tests sharing the daemon.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    [Collection("daemon")]
    public class LinkTests : DaemonTests
    {
        public LinkTests(DaemonFixture daemon) : base(daemon)
        {
        }

        /// <summary>
        /// True only when the event's "id" equals the given id; an event without an id casts to
        /// null and never matches.
        /// </summary>
        static bool Id(JToken data, string id) => (string)data["id"] == id;

        [Fact]
        public void J2_RemoteLinkRunsReportsRestartsAndStops()
        {
            // Waits below look only at events recorded after this mark, so events from earlier
            // tests cannot satisfy them.
            var mark = cloud.Mark;
            // RX and TX are given the same ip and port 19100, so the two workers connect to each
            // other.
            cloud.Send("startSlave", new { id = "rx-1", role = "rx", ip = "127.0.0.1", port = 19100, connectionType = 0, latency = 900, showStats = true });
            cloud.Send("startSlave", new { id = "tx-1", role = "tx", ip = "127.0.0.1", port = 19100, connectionType = 0, latency = 900, connectTimeout = 5000, ndiSourceNames = new[] { "CAM2 (Camera 2)" } });
            cloud.Event("srtConnected", mark, d => Id(d, "rx-1"));
            cloud.Event("srtConnected", mark, d => Id(d, "tx-1"));
            // Only checks that realFps is present and not negative; the Cast throws if the field
            // is missing.
            Assert.True((double)cloud.Event("stats", mark, d => Id(d, "tx-1"))["realFps"] >= 0);
            Assert.NotNull(cloud.Event("srtStatistics", mark, d => Id(d, "rx-1"))["rtt"]);
            // The order shown is pinned: connectTimeout 5000 maps to --connect-timeout,
            // ndiSourceNames to --ndi-source, latency 900 to --latency, followed by --mode single.
            Assert.Single(Repo.Pids("--json --tx --ip 127.0.0.1 --port 19100 --connect-timeout 5000 --ndi-source CAM2 (Camera 2) --latency 900 --mode single"));

            // An exited worker is started again while the cloud is connected.
            mark = cloud.Mark;
            // Kills the single RX worker on 19100 from outside the daemon, which must report the
            // exit and start the worker again.
            Process(19100, "--rx").Kill();
            cloud.Event("exited", mark, d => Id(d, "rx-1"));
            cloud.Event("srtConnected", mark, d => Id(d, "rx-1"));

            cloud.Send("stopSlave", new { id = "tx-1" });
            cloud.Send("stopSlave", new { id = "rx-1" });
            // The trailing space after the port keeps a longer port such as 191001 from matching.
            Assert.True(Repo.WaitUntil(() => Repo.Pids("--port 19100 ").Count == 0));
        }

        static System.Diagnostics.Process Process(int port, string role)
        {
            var pids = Repo.Pids(role + " --ip 127.0.0.1 --port " + port + " ");
            Assert.Single(pids);
            return System.Diagnostics.Process.GetProcessById(pids[0]);
        }

        [Fact]
        public void LinkErrorsComeBackToTheCloud()
        {
            var mark = cloud.Mark;
            // Sent without a connectionType.
            cloud.Send("startSlave", new { id = "tx-none", role = "tx", ip = "127.0.0.1", port = 19110, latency = 900 });
            // With no connectionType given, the link is expected to fail as srtConnectionFailed
            // with "Connect timed out".
            Assert.Equal("Connect timed out", (string)cloud.Event("srtConnectionFailed", mark, d => Id(d, "tx-none"))["message"]);
            cloud.Send("startSlave", new { id = "tx-unknown", role = "tx", ip = "127.0.0.1", port = 19111, connectionType = 0, ndiSourceNames = new[] { "NOBODY (Nothing)" } });
            Assert.Equal("NDI source not found: NOBODY (Nothing)", (string)cloud.Event("ndiError", mark, d => Id(d, "tx-unknown"))["message"]);
            cloud.Event("exited", mark, d => Id(d, "tx-unknown"));
            // Neither failed link is started again.
            Thread.Sleep(2000);
            // "--port 1911" is a prefix of both 19110 and 19111, so one search covers both failed
            // links.
            Assert.Empty(Repo.Pids("--port 1911"));
        }

        [Fact]
        public void J3_CommandsReachTheRunningLink()
        {
            var mark = cloud.Mark;
            cloud.Send("startSlave", new { id = "krx", role = "rx", ip = "127.0.0.1", port = 19120, connectionType = 0, latency = 900 });
            // kinesisChannelName "room-1" ties this link to the addStream below, whose channel
            // must match it.
            cloud.Send("startSlave", new { id = "ktx", role = "tx", ip = "127.0.0.1", port = 19120, connectionType = 0, latency = 900, connectTimeout = 5000, kinesisChannelName = "room-1" });
            cloud.Event("srtConnected", mark, d => Id(d, "ktx"));

            cloud.Send("lectureCmd", new { id = "ktx", data = new { type = "slide", page = 4 } });
            // The ack carries the command back; data.data.page is the 4 that was sent.
            Assert.Equal(4, (int)cloud.Ack("lectureCmd", mark)["data"]["data"]["page"]);
            cloud.Send("addStream", new { channel = "room-1", clientId = "guest-7", name = "Guest", slot = 2, incoming = true, outgoing = false });
            // The ack's port is the slot, 2, because room-1 belongs to ktx; room-9 has no link, so
            // its ack further on carries -1.
            Assert.Equal(2, (int)cloud.Ack("addStream", mark)["data"]["port"]);
            // A separate mark makes the next Ack wait for the second addStream's ack instead of
            // finding the first one.
            var other = cloud.Mark;
            cloud.Send("addStream", new { channel = "room-9", clientId = "guest-8", name = "Guest", slot = 5, incoming = true, outgoing = false });
            Assert.Equal(-1, (int)cloud.Ack("addStream", other)["data"]["port"]);
            cloud.Send("setOnAir", new { kinesisChannelName = "room-1", clientId = "guest-7", ndiAudioSource = 1 });
            cloud.Send("removeStream", new { channel = "room-1", slot = 2 });
            // Marks just before the ptz command so the final check sees only acks sent after it.
            other = cloud.Mark;
            cloud.Send("lectureCmd", new { id = "ktx", data = new { type = "ptz", pan = 3 } });

            // Waits for the last command's stdin line; the checks below then read one snapshot of
            // the log.
            Assert.True(Repo.WaitUntil(() => daemon.Log().Contains(@"stdin: {""type"":""ptz"",""pan"":3}")));
            var log = daemon.Log();
            Assert.Contains("kinesis stdInThread started", log);
            Assert.Contains(@"stdin: {""type"":""slide"",""page"":4}", log);
            // addStream reaches the worker as a "command" field with keys in this order, and the
            // channel is left out.
            Assert.Contains(@"stdin: {""command"":""addStream"",""clientId"":""guest-7"",""name"":""Guest"",""slot"":2,""outgoing"":false,""incoming"":true}", log);
            Assert.Contains(@"stdin: {""command"":""setOnAir"",""clientId"":""guest-7"",""ndiAudioSource"":1}", log);
            // removeStream was sent with only channel and slot, yet it reaches the worker with
            // clientId guest-7, the stream added earlier on slot 2.
            Assert.Contains(@"stdin: {""command"":""removeStream"",""clientId"":""guest-7"",""slot"":2}", log);
            // Expects no ack for the ptz command within 1 s, although the slide command was acked.
            Assert.Null(cloud.WaitLine(l => l.StartsWith("ack lectureCmd"), other, 1));

            cloud.Send("stopSlave", new { id = "ktx" });
            cloud.Send("stopSlave", new { id = "krx" });
        }

        [Fact]
        public void J4_ZoomBridgeJoinsAndLeaves()
        {
            var mark = cloud.Mark;
            cloud.Send("startZoom", new { id = "zoom-1", meetingId = "555", displayName = "Studio", ndiSource = "CAM1 (Camera 1)", thumbs = false, connectionType = 0 });
            cloud.Event("zoomConnected", mark, d => Id(d, "zoom-1"));
            Assert.Equal("Studio", (string)cloud.Event("zoomParticipants", mark, d => Id(d, "zoom-1"))["participants"][0]["name"]);
            cloud.Send("stopZoom", new { id = "zoom-1" });
            cloud.Event("zoomDisconnected", mark, d => Id(d, "zoom-1"));
            // Stopping this link is expected to send a shutdown command on its process's stdin.
            Assert.Contains(@"stdin: {""command"":""shutdown""}", daemon.Log());
        }

        [Fact]
        public void J5_FileTransferCarriesTheRecording()
        {
            var source = Path.Combine(Repo.TempDir(), "talk.mp4");
            // 300000 bytes of (i*7) truncated to a byte, so the content varies and a byte-for-byte
            // comparison means something.
            File.WriteAllBytes(source, Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray());
            var folder = Repo.TempDir();
            var mark = cloud.Mark;
            // The recordingDirectory set here is where the received file must land;
            // recordingDirStatus confirms it before any transfer starts.
            cloud.Send("license", new { recordingDirectory = folder });
            cloud.Event("recordingDirStatus", mark);

            cloud.Send("startSlave", new { id = "file-rx", role = "rx", fileTransfer = true, sourceFile = "talk.mp4", ip = "", port = 19130, connectType = 2, cbr = 8000000, connectionType = 0 });
            Thread.Sleep(1000);
            cloud.Send("startSlave", new { id = "file-tx", role = "tx", fileTransfer = true, sourceFile = source, ip = "127.0.0.1", port = 19130, connectType = 1, cbr = 8000000, connectionType = 0 });
            cloud.Event("fileTransferStarted", mark, d => Id(d, "file-rx"));
            cloud.Event("fileTransferStarted", mark, d => Id(d, "file-tx"));
            cloud.Event("fileTransferFinished", mark, d => Id(d, "file-rx"));
            cloud.Event("exited", mark, d => Id(d, "file-rx"));
            var received = Path.Combine(folder, "talk.mp4");
            Assert.True(Repo.WaitUntil(() => File.Exists(received)));
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(received));
            // The received file is expected to appear under its own name, with no
            // talk.transferring file left behind.
            Assert.False(File.Exists(Path.Combine(folder, "talk.transferring")));
        }

        [Fact]
        public void J10_FreeAudioDevicesAreListedAndLinked()
        {
            var mark = cloud.Mark;
            cloud.Send("listFreeAudioDevices", new { });
            var devices = cloud.Event("freeAudioDevices", mark);
            // Compared as compact JSON, so key order and spacing must match exactly: the index
            // restarts at 0 for each of input and output.
            Assert.Equal(@"[{""value"":0,""label"":""Mic"",""isOutput"":false},{""value"":0,""label"":""Speakers"",""isOutput"":true}]", devices.ToString(Newtonsoft.Json.Formatting.None));

            cloud.Send("startSlave", new { id = "audio-1", role = "tx", freeAudio = true, deviceIndex = 0, sourceName = "Desk (Audio)", gain = 5, connectionType = 0 });
            // With gain 5 the first reported level is expected to be -15.
            Assert.Equal(-15, (int)cloud.Event("levels", mark, d => Id(d, "audio-1"))["levels"][0]);
            cloud.Send("startSlave", new { id = "audio-2", role = "rx", freeAudio = true, deviceIndex = 4, sourceName = "Desk (Audio)", gain = 0, connectionType = 0 });
            // Index 4 is past the single input the stubs list, so the link reports an error
            // instead of starting.
            Assert.Equal("No input device found", (string)cloud.Event("ndiError", mark, d => Id(d, "audio-2"))["message"]);
            cloud.Send("stopSlave", new { id = "audio-1" });
            Assert.True(Repo.WaitUntil(() => Repo.Pids("ndi-free-audio").Count == 0));
        }

        [Fact]
        public void J11_WebStreamSignsInOnceAtATime()
        {
            var mark = cloud.Mark;
            cloud.Send("startSlave", new { id = "web-1", role = "rx", webRtc = true, ip = "127.0.0.1", port = 19140, connectionType = 0 });
            cloud.Event("webRtcConnected", mark, d => Id(d, "web-1"));
            // The web-stream worker is given the Cloud's socketcluster URL on port 18000.
            Assert.Single(Repo.Pids("--webrtc-url ws://127.0.0.1:18000/socketcluster/"));
            cloud.Send("startSlave", new { id = "web-2", role = "rx", webRtc = true, ip = "127.0.0.1", port = 19141, connectionType = 0 });
            // While web-1 runs, a second web stream is refused with maxConnectionsReached.
            cloud.Event("maxConnectionsReached", mark, d => Id(d, "web-2"));
            cloud.Send("stopSlave", new { id = "web-1" });
            Assert.True(Repo.WaitUntil(() => Repo.Pids("meldefen_connect_webstream_worker").Count == 0));
        }
    }
}
