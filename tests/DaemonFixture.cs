/*
 * Builds one daemon shared by every class in the "daemon" collection. It points XDG_CONFIG_HOME at
 * a new temporary folder and puts stubs/bin first on PATH. It writes the settings and link files
 * the program loads, starts the Cloud on port 18000 and two node helpers, then runs the program's
 * entry point on a background thread. The constructor returns only after the Cloud has seen an
 * identify ack, so every test starts with a signed-in daemon. DaemonTests gives each test class
 * the fixture and its Cloud, and Dispose shuts the daemon down before its helpers.
 */
using System;
using System.IO;
using System.Threading;
using LantaLia;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One daemon for the test run, started the way the program starts (Program.Main on a thread
    /// of its own, which then runs the message loop), with a temporary settings folder, the
    /// stand-in cloud, decoder and bridge service, and stubs/bin on PATH.
    /// </summary>
    public class DaemonFixture : IDisposable
    {
        /// <summary>
        /// Given to the stubs through STUB_NDI_SOURCES; tests send these exact names in commands
        /// and expect them in worker arguments, so renaming one here means renaming it there too.
        /// </summary>
        public const string Sources = "CAM1 (Camera 1)|CAM2 (Camera 2)";
        internal readonly Cloud Cloud;
        internal readonly Child Decoder;
        internal readonly Child Bridge;
        public readonly string SettingsPath;

        public DaemonFixture()
        {
            var configHome = Repo.TempDir();
            // Set before the entry point runs so the program resolves its settings folder under
            // this temporary directory, which SettingsPath then mirrors.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
            // Joined with ':' as on Unix, so stubs/bin is searched first and its executables
            // shadow any real ones with the same names.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo.Stubs, "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("STUB_NDI_SOURCES", Sources);
            Environment.SetEnvironmentVariable("STUB_AUDIO_INPUTS", "Mic");
            Environment.SetEnvironmentVariable("STUB_AUDIO_OUTPUTS", "Speakers");

            SettingsPath = Path.Combine(configHome, "meldefen_connect");
            Directory.CreateDirectory(SettingsPath);
            // Registered is true and Environment points at port 18000, the port the Cloud is built
            // on below, so the daemon connects without registering first.
            File.WriteAllText(Path.Combine(SettingsPath, "settings.json"), @"{ ""Registered"": true, ""Code"": ""DEV-1"", ""LicenseKey"": ""LK-1"", ""AuthToken"": ""AT-1"",
                ""Environment"": ""http://127.0.0.1:18000"", ""Modules"": [""offline""], ""MdnsAddress"": ""127.0.0.1"" }");
            File.WriteAllText(Path.Combine(SettingsPath, "configurations.json"), @"[{ ""videoEncoder"": 0, ""preset"": ""fast"", ""profile"": ""main"", ""tune"": ""zerolatency"", ""gopSize"": 50, ""isCbr"": true, ""bitrate"": 4000 }]");
            // The second TX link names a configuration that does not exist.
            File.WriteAllText(Path.Combine(SettingsPath, "connectionsTX.json"), @"[{ ""Ip"": ""127.0.0.1"", ""Port"": 19600, ""Configuration"": 0, ""NdiSources"": [""CAM1 (Camera 1)""] },
                { ""Ip"": ""127.0.0.1"", ""Port"": 19602, ""Configuration"": 3 }]");
            // One RX link on 19601; its sending peer is started by the offline link test.
            File.WriteAllText(Path.Combine(SettingsPath, "connectionsRX.json"), @"[{ ""Ip"": ""127.0.0.1"", ""Port"": 19601 }]");

            // Built before the entry point is invoked so the server is listening when the daemon
            // first connects.
            Cloud = new Cloud(18000);
            Decoder = new Child("node", "decoder.js Decoder-1 2");
            Bridge = new Child("node", "bridge-service.js 8090");
            // Calls the assembly's entry point with an empty argument array, as a normal start
            // would; IsBackground keeps this thread from holding the test process open after the
            // run.
            new Thread(() => typeof(wn_contribution_for_ndi.Program).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] })) { IsBackground = true }.Start();
            // Searches the Cloud's record from mark 0, so an identify that arrived before this
            // call still counts.
            Cloud.Ack("identify", 0, 60);
        }

        public string Log()
        {
            // FileShare.ReadWrite lets the log be opened while the daemon still holds it open for
            // writing.
            using (var reader = new StreamReader(new FileStream(Path.Combine(SettingsPath, "meldefen_connect.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        public void Dispose()
        {
            // The daemon is shut down before the Cloud and helpers it talks to are disposed.
            FenlerioDaemon.Shutdown();
            Cloud.Dispose();
            Decoder.Dispose();
            Bridge.Dispose();
        }
    }

    /// <summary>
    /// Tests that share the daemon and its stand-in cloud.
    /// </summary>
    public abstract class DaemonTests
    {
        protected readonly DaemonFixture daemon;
        internal readonly Cloud cloud;

        protected DaemonTests(DaemonFixture daemon)
        {
            this.daemon = daemon;
            cloud = daemon.Cloud;
        }
    }

    /// <summary>
    /// Classes tagged [Collection("daemon")] share one DaemonFixture instance, and xUnit does not
    /// run tests of one collection in parallel.
    /// </summary>
    [CollectionDefinition("daemon")]
    public class DaemonCollection : ICollectionFixture<DaemonFixture>
    {
    }
}
