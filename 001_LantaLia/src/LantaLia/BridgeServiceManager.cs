/*
 * Runs an NDI bridge in two ways: it starts and watches a local ndi-embedded-bridge process, and
 * it calls a bridge service on localhost over HTTP. HandleBridgeSetup claims the one static
 * connection slot, picks host or join mode from the role, and starts the process. The process's
 * output lines become bridgeStats messages, and PerformBridgeStop kills the process. The
 * connection-test calls post to the URL built from bridgeServicePort, which SetPort can rewrite in
 * the service's settings file. Setup and test outcomes, failures included, go back through the
 * SlaveMessageCallback the caller passes in.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using WN_Common;

namespace LantaLia
{
using static FenlerioDaemon;
using static NdiCloudApp;

public class BridgeServiceManager
{
    /// <summary>
    /// Only one bridge process exists at a time. While this is non-null, StartNdiEmbeddedBridge
    /// returns early, and StopNdiEmbeddedBridge clears it.
    /// </summary>
    static Process bridgeProc = null;
    /// <summary>
    /// Taken from the process's own output and stored upper-cased. Once set it is not read again,
    /// and stopping the bridge doesn't clear it.
    /// </summary>
    private static string bridgeId = null;

    public static int bridgeServicePort = 8090;
    public static string bridgeServiceUrl => $"http://localhost:{bridgeServicePort}/api";
    /// <summary>
    /// While this is non-empty, HandleBridgeSetup refuses any other connection id.
    /// </summary>
    public static string bridgeConnectionId = "";
    public static string bridgeRuntimeMode = ""; // "host" or "join"

    private static SlaveMessageCallback wsBridgeMessageCallback = null;
    private static WebSocket4Net.WebSocket wsBridge = null;

    /// <summary>
    /// Returns the trimmed text after the first occurrence of keyword, or null if the line lacks
    /// it. For example, "Bridge id: ab12 " with keyword "Bridge id: " gives "ab12".
    /// </summary>
    private static string ExtractValue(string line, string keyword) {
        int idx = line.IndexOf(keyword);
        return idx >= 0 ? line.Substring(idx + keyword.Length).Trim() : null;
    }

    /// <summary>
    /// Escapes a value that the caller wraps in double quotes on a Windows-style command line.
    /// Backslashes before a quote are doubled and the quote is escaped, so a\"b becomes a\\\"b.
    /// Trailing backslashes are doubled so they can't escape the closing quote, so dir\ becomes
    /// dir\\. Null stays null, which concatenates as an empty argument.
    /// </summary>
    private static string EscapeArgument(string value) {
        if (value == null) return null;
        value = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
        return Regex.Replace(value, @"(\\+)$", "$1$1");
    }

    /// <summary>
    /// ip and port are read without a null check, while bridgeName and password are optional; a
    /// password adds -secure. If Start throws, the error is only logged and bridgeProc is reset so
    /// a later setup can retry.
    /// </summary>
    private static void StartNdiEmbeddedBridge(JObject data, SlaveMessageCallback slaveMessageCallback) {
        if (bridgeProc != null) return;

        string args = "-reportstats 1000 -vendorid \"VENDOR_ID_PLACEHOLDER\" -vendorname \"ExampleVendor\" -bridge_name \"" + EscapeArgument(data["bridgeName"]?.Value<string>()) + "\" -address \"" + EscapeArgument(data["ip"].Value<string>()) + "\" -port " + data["port"].Value<int>();
        if (!string.IsNullOrEmpty(data["password"]?.Value<string>()))
            args += " -secure \"" + EscapeArgument(data["password"].Value<string>()) + "\"";

        bridgeProc = CreateProcess("ndi-embedded-bridge", args);
        try
        {
            bridgeProc.OutputDataReceived += (sender, e) =>
            {
                // A null line marks the end of the stream.
                if (string.IsNullOrEmpty(e.Data)) return;
                string data = e.Data;
                JObject result = new JObject();
                // The first line containing "Bridge id: " fixes the id used to recognise this
                // bridge's join status lines.
                if (string.IsNullOrEmpty(bridgeId))
                    bridgeId = ExtractValue(data, "Bridge id: ")?.ToUpper();
                var bandwidth = ExtractValue(data, "Bandwidth usage: ");
                if (!string.IsNullOrEmpty(bandwidth))
                    result["bandwidth"] = bandwidth;
                else if (!string.IsNullOrEmpty(bridgeId))
                {
                    // The line is upper-cased only to match; the status is cut from the original
                    // line. The extra 8 skips "[JOIN] " (7 characters) plus the separator after
                    // the id. For "[join] AB12 Connected", 0 + 4 + 8 = 12, which leaves
                    // "Connected".
                    int idx = data.ToUpper().IndexOf("[JOIN] " + bridgeId);
                    if (idx >= 0) {
                        var status = data.Substring(idx + bridgeId.Length + 8).Trim();
                        result["status"] = status;
                        if (status.StartsWith("Rejected source unique") || status.StartsWith("[")) {
                            return;
                        }
                    }
                }
                // A line matching neither pattern leaves result empty and sends nothing.
                if (result.HasValues)
                    slaveMessageCallback("bridgeStats", result);
            };
            bridgeProc.Start();
            bridgeProc.BeginOutputReadLine();
        } catch (Exception e) {
            Logger.Error("Error starting NDI bridge: " + e.Message);
            bridgeProc = null;
        }
    }

    private static void StopNdiEmbeddedBridge() {
        // Kill failures are swallowed, including when bridgeProc is null, so this can be called in
        // any state.
        try { bridgeProc.Kill(); } catch {}
        bridgeProc = null;
    }

    // -- API calls

    public static void HandleBridgeSetup(JObject data, SlaveMessageCallback bridgeMessageCallback)
    {
        // Runs on a thread-pool task, so the call returns at once and every outcome arrives
        // through the callback.
        Task.Factory.StartNew(() =>
        {
            JObject result = new JObject();
            try {
                string id = data["id"].Value<string>();
                result["id"] = id;
                // A repeat of the owning id passes this check, and StartNdiEmbeddedBridge then
                // returns early if the process is already running.
                if (!string.IsNullOrEmpty(bridgeConnectionId) && id != bridgeConnectionId) {
                    var errorJson = new JObject();
                    errorJson["id"] = id;
                    errorJson["message"] = "Bridge is already running";
                    bridgeMessageCallback("bridgeError", errorJson);
                    return;
                }
                bridgeConnectionId = id;
                bridgeRuntimeMode = (data["role"].Value<string>() == "tx") ? "host" : "join";

                StartNdiEmbeddedBridge(data, bridgeMessageCallback);
            }
            catch (Exception e) {
                HandleBridgeWebException(e, bridgeMessageCallback);
            }
        });
    }

    /// <summary>
    /// Runs synchronously. The bitrate is posted as a string, and the start request is sent only if
    /// that call succeeds. A success:false reply at either step sends bridgeError with the
    /// service's error text.
    /// </summary>
    public static void StartConnectionTest(int bitrate, SlaveMessageCallback bridgeMessageCallback)
    {
        JObject result = new JObject();
        try
        {
            JObject data = new JObject();
            data["value"] = bitrate.ToString();
            var webResult = JObject.Parse(Utils.SendPostRequest(bridgeServiceUrl + "/connection_test_bitrate", data));
            if (webResult["success"].Value<bool>() == false)
            {
                result["message"] = webResult["error"]?.Value<string>();
                bridgeMessageCallback("bridgeError", result);
                return;
            }    
            webResult = JObject.Parse(Utils.SendPostRequest(bridgeServiceUrl + "/connection_test_start", new JObject()));
            if (webResult["success"].Value<bool>() == true)
            {
                result["message"] = webResult["content"].Value<string>();
                bridgeMessageCallback("bridgeConnectionTestStarted", result);
            } else
            {
                result["message"] = webResult["error"]?.Value<string>();
                bridgeMessageCallback("bridgeError", result);
            }
        } catch (Exception e)
        {
            HandleBridgeWebException(e, bridgeMessageCallback);
        }
    }

    public static void StopConnectionTest(SlaveMessageCallback bridgeMessageCallback)
    {
        JObject result = new JObject();
        try
        {
            // Success reports the service's content as bridgeConnectionTestStopped; otherwise the
            // service's error text goes out as bridgeError.
            JObject webResult = JObject.Parse(Utils.SendPostRequest(bridgeServiceUrl + "/connection_test_stop", new JObject()));
            if (webResult["success"].Value<bool>() == true)
            {
                result["message"] = webResult["content"]?.Value<string>();
                bridgeMessageCallback("bridgeConnectionTestStopped", result);
            }
            else
            {
                result["message"] = webResult["error"]?.Value<string>();
                bridgeMessageCallback("bridgeError", result);
            }
        }
        catch (Exception e)
        {
            HandleBridgeWebException(e, bridgeMessageCallback);
        }
    }

    private static bool SendBridgeConfiguration(string endpoint, string value, SlaveMessageCallback bridgeMessageCallback)
    {
        JObject req = new JObject();
        req["value"] = value;
        JObject webResult = JObject.Parse(Utils.SendPostRequest(bridgeServiceUrl + "/" + bridgeRuntimeMode + "/" + endpoint, req));
        if (webResult["success"].Value<bool>() == false)
        {
            JObject result = new JObject();
            result["id"] = bridgeConnectionId;
            result["message"] = webResult["error"]?.Value<string>();
            bridgeMessageCallback("bridgeError", result);
            return false;
        }
        return true;
    }

    public static void PerformBridgeStop(SlaveMessageCallback bridgeMessageCallback)
    {
        StopNdiEmbeddedBridge();
    }

    // Windows only
    public static string SetPort(int newPort)
    {
        // Returns an empty string on success and the error text otherwise. If the settings file is
        // absent, nothing changes, not even bridgeServicePort. If the stored port already matches,
        // the service keeps running and only bridgeServicePort is updated.
        string serviceSettingsPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NDI", "NDI Bridge Service", "service_settings.json");
        string error = "";
        if (File.Exists(serviceSettingsPath))
        {
            try
            {
                JObject content = JObject.Parse(File.ReadAllText(serviceSettingsPath));
                int currentPort = content["port"].Value<int>();
                if (currentPort != newPort)
                {
                    // Stop the service before updating its port and then restart it
                    try
                    {
                        ExecutePowerShellCommand("Stop-Service -Name 'NDI Bridge Service' -Force");
                        content["port"] = newPort;
                        File.WriteAllText(serviceSettingsPath, content.ToString(Formatting.Indented));
                        ExecutePowerShellCommand("Start-Service -Name 'NDI Bridge Service'");
                    }
                    catch (Exception e) {
                        error = "Failed to restart bridge service: " + e.Message;
                        Logger.Error(error);
                        // Returning here skips the bridgeServicePort update, so web calls stay on
                        // the old port.
                        return error;
                    }
                }
                bridgeServicePort = newPort;
            }
            catch (Exception e)
            {
                error = "Failed to update bridge service settings file: " + e.Message;
                Logger.Error(error);
                return error;
            }
        }
        return error;
    }

    public static void RestartBridgeService() {
        try {
            ExecutePowerShellCommand($"Restart-Service -Name 'NDI Bridge Service' -Force");
        }
        catch (Exception e)
        {
            string error = "Failed to restart bridge service: " + e.Message;
            Logger.Error(error);
        }
    }

    public static JArray GetGpus()
    {
        try {
            // Returns the service's content array. It returns null if content isn't an array or if
            // the request or parse fails.
            return ((JObject)JsonConvert.DeserializeObject(Utils.SendGetRequest(bridgeServiceUrl + "/gpu_list")))["content"] as JArray;
        }
        catch (Exception e)
        {
            string error = "Failed to get bridge gpus: " + e.Message;
            Logger.Error(error);
            return null;
        }
    }

    // -- helpers

    public static void Shutdown() {
        if (wsBridge != null) {
            wsBridge.Close();
        }
    }

    /// <summary>
    /// Starts a hidden, elevated PowerShell; the runas verb needs UseShellExecute. It blocks until
    /// PowerShell exits. Only a failure to launch, such as a declined elevation prompt, throws, and
    /// the exit code is never read.
    /// </summary>
    private static void ExecutePowerShellCommand(string arguments) {
        ProcessStartInfo processStartInfo = new() {
            WindowStyle = ProcessWindowStyle.Hidden,
            FileName = "powershell.exe",
            Arguments = $"-Command \"{arguments}\"",
            Verb = "runas",
            UseShellExecute = true
        };

        using (Process process = Process.Start(processStartInfo)) {
            process.WaitForExit();
        }
    }

    /// <summary>
    /// Every exception gets the same fixed message to the caller; the exception's own text goes
    /// only to the log.
    /// </summary>
    private static void HandleBridgeWebException(Exception ex, SlaveMessageCallback bridgeMessageCallback) {
        string error = "Failed to connect to bridge service";
        JObject content = new JObject();
        content["message"] = error;
        bridgeMessageCallback("bridgeError", content);
        Logger.Error(error + ": " + ex.Message);
    }

    private static void WebSocket_Opened(object sender, EventArgs e) {
        Logger.Debug("Connected to the NDI Bridge Service.");
    }

    private static void WebSocket_Closed(object sender, EventArgs e) {
        Logger.Debug("Disconnected from the NDI Bridge Service.");
    }

    private static void WebSocket_MessageReceived(object sender, WebSocket4Net.MessageReceivedEventArgs e) {
        if (FenlerioDaemon.Settings.ExtensiveLogging) Logger.Debug("BRIDGE:" + e.Message);
        try {
            var message = JObject.Parse(e.Message);
            var key = message["Key"]?.ToString();
            var val = message["Value"]?.ToString();

            if (key != null && val != null) {
                var result = new JObject();

                if (key == $"{bridgeRuntimeMode}/bandwidth_message") {
                    result["bandwidth"] = val;
                }
                else if (key == $"{bridgeRuntimeMode}/status_message") {
                    result["status"] = val;
                }

                if (result.HasValues && wsBridgeMessageCallback != null) {
                    wsBridgeMessageCallback("bridgeStats", result);
                }
            }
        }
        catch (Exception ex) {
            Logger.Error("Error parsing message: " + ex.Message);
        }
    }

    private static void WebSocket_Error(object sender, SuperSocket.ClientEngine.ErrorEventArgs e) {
        Logger.Error("WS error: " + e.Exception.Message);
    }
}
}
