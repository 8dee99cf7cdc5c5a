/*
 * Covers routes, decoders and the bridge through the shared daemon and its Cloud: commands go out,
 * events are awaited after a mark, and the expected worker processes are searched for on their
 * command lines. Output names are expected as the machine name followed by a name in parentheses,
 * so the searches depend on Environment.MachineName.
 */
using System;
using Xunit;

namespace Tests
{
    [Collection("daemon")]
    public class RoutingTests : DaemonTests
    {
        public RoutingTests(DaemonFixture daemon) : base(daemon)
        {
        }

        [Fact]
        public void J7_RoutesGetAnOutputAndThumbnails()
        {
            var mark = cloud.Mark;
            cloud.Send("createRoute", new { name = "rStage" });
            cloud.Send("routeSource", new { route = "rStage", source = "CAM1 (Camera 1)", thumbnailRefreshInterval = 500 });
            var output = Environment.MachineName + " (Stage)";
            // The routerOutput for rStage names the output MachineName (Stage), and that name is
            // then the source of its thumbnails and stats.
            Assert.Equal(output, (string)cloud.Event("routerOutput", mark, d => (string)d["route"] == "rStage")["ndiName"]);
            Assert.Equal(output, (string)cloud.Event("routerThumbnail", mark, d => (string)d["source"] == output)["source"]);
            // Expects a width of 1920 reported for the routed output.
            Assert.Equal(1920, (int)cloud.Event("routerStats", mark, d => (string)d["source"] == output)["width"]);

            // Switching a route's source restarts its thumbnail worker; its thumbnails go on.
            var desk = Environment.MachineName + " (Desk)";
            cloud.Send("createRoute", new { name = "rDesk" });
            // Switches rDesk four times, CAM1, CAM2, CAM1, CAM2, and each time waits for a
            // thumbnail recorded after a fresh mark, so thumbnails must keep coming across
            // restarts.
            for (int i = 0; i < 4; i++)
            {
                cloud.Send("routeSource", new { route = "rDesk", source = i % 2 == 0 ? "CAM1 (Camera 1)" : "CAM2 (Camera 2)", thumbnailRefreshInterval = 100 });
                cloud.Event("routerThumbnail", cloud.Mark, d => (string)d["source"] == desk);
            }
            cloud.Event("routerThumbnail", cloud.Mark, d => (string)d["source"] == desk);
            // After the switches exactly one thumbnail worker remains for the Desk output.
            Assert.True(Repo.WaitUntil(() => Repo.Pids("--mode thumb-stats --ndi-source " + desk).Count == 1));
            cloud.Send("deleteRoute", new { name = "rDesk" });

            cloud.Send("routeSource", new { route = "rMissing", source = "CAM1 (Camera 1)", thumbnailRefreshInterval = 500 });
            // rMissing was never created, so its routerOutput carries a null ndiName.
            Assert.Equal(Newtonsoft.Json.Linq.JTokenType.Null, cloud.Event("routerOutput", mark, d => (string)d["route"] == "rMissing")["ndiName"].Type);

            cloud.Send("deleteRoute", new { name = "rStage" });
            Assert.True(Repo.WaitUntil(() => Repo.Pids("--mode thumb-stats --ndi-source " + output).Count == 0));
        }

        [Fact]
        public void J8_DecoderIsFoundAndPlaysASource()
        {
            // Searches from mark 0 with up to 60 s, so a routeTargets event sent before this test
            // still counts; its fields match the decoder helper started with "Decoder-1 2".
            var target = cloud.Event("routeTargets", 0, seconds: 60)[0];
            Assert.Equal("Decoder-1", (string)target["name"]);
            Assert.Equal("Decoder-1", (string)target["id"]);
            Assert.Equal("Stand-in decoder (2 channels)", (string)target["model"]);
            Assert.Equal(2, (int)target["numChannels"]);
            Assert.Equal("127.0.0.1", (string)target["ip"]);

            cloud.Send("playSource", new { source = "CAM2 (Camera 2)", routeTarget = new { name = "Decoder-1", channel = "2" }, thumbnailRefreshInterval = 1000 });
            // The decoder helper prints the channel and source it was told to play; channel is
            // sent as the string "2".
            Assert.NotNull(daemon.Decoder.WaitLine(l => l == "connectTo channel 2: CAM2 (Camera 2)"));
        }

        [Fact]
        public void J9_BridgeRunsOnceAndTestsTheConnection()
        {
            var mark = cloud.Mark;
            cloud.Send("startSlave", new { bridge = true, id = "bridge-1", role = "rx", ip = "127.0.0.1", port = 19150, bridgeName = "Studio", password = "secret" });
            // The first stats carry bandwidth and a later one carries a status; nothing listens on
            // 19150, so the status starts with "Cannot reach".
            Assert.NotNull(cloud.Event("bridgeStats", mark, d => d["bandwidth"] != null)["id"]);
            Assert.StartsWith("Cannot reach 127.0.0.1:19150", (string)cloud.Event("bridgeStats", mark, d => d["status"] != null)["status"]);
            cloud.Send("startSlave", new { bridge = true, id = "bridge-2", role = "tx", ip = "127.0.0.1", port = 19151 });
            // A second bridge is refused while bridge-1 runs, even with a different role and port.
            Assert.Equal("Bridge is already running", (string)cloud.Event("bridgeError", mark, d => (string)d["id"] == "bridge-2")["message"]);

            mark = cloud.Mark;
            cloud.Send("stopBridgeConnectionTest", new { id = "bridge-1" });
            // Stopping a test that was never started is expected to report "not running".
            cloud.Event("bridgeError", mark, d => ((string)d["message"]).Contains("not running"));
            cloud.Send("startBridgeConnectionTest", new { id = "bridge-1", bitrate = -5 });
            // A negative bitrate is rejected before any test starts; 8000 then starts one.
            cloud.Event("bridgeError", mark, d => ((string)d["message"]).StartsWith("Invalid bitrate"));
            cloud.Send("startBridgeConnectionTest", new { id = "bridge-1", bitrate = 8000 });
            cloud.Event("bridgeConnectionTestStarted", mark);
            cloud.Send("stopBridgeConnectionTest", new { id = "bridge-1" });
            cloud.Event("bridgeConnectionTestStopped", mark);
            // Port 8090 matches the bridge-service helper started by the fixture; an empty error
            // means the service was reached.
            cloud.Send("license", new { bridgeServicePort = 8090 });
            Assert.Equal("", (string)cloud.Event("bridgeServiceStatus", mark)["error"]);

            cloud.Send("stopSlave", new { id = "bridge-1" });
            // Stopping bridge-1 must end the bridge process.
            Assert.True(Repo.WaitUntil(() => Repo.Pids("ndi-embedded-bridge").Count == 0));
        }
    }
}
