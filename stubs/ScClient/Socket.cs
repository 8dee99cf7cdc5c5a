// Replacement for the SocketCluster client library (ScClient), which no registry here serves.
// Only the members the daemon calls, over WebSocket4Net, with SocketCluster's JSON text frames:
// a "#handshake" event on open, "#1"/"#2" pings, {"event","data","cid"} events and
// {"rid","error","data"} answers.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocket4Net;

namespace ScClient
{
    public class Emitter
    {
        public delegate void Ackcall(string name, object error, object data);
        public delegate void AckListener(string name, object data, Ackcall ack);
    }

    public class ReconnectStrategy
    {
        // Null means no limit.
        public int? MaxAttempts;

        public ReconnectStrategy SetMaxAttempts(int maxAttempts)
        {
            MaxAttempts = maxAttempts;
            return this;
        }
    }

    public class Socket
    {
        public WebSocket _socket;
        public string AuthToken;
        // Set from the handshake answer; LastFrame is the time of the last frame from the server.
        public int PingTimeout = 20000;
        public DateTime LastFrame = DateTime.Now;
        public bool Connected;
        public event Action<Socket> OnDisconnected;

        private string url;
        private ReconnectStrategy reconnectStrategy = new ReconnectStrategy();
        private int attempts = 0;
        private bool closing = false;
        private long lastCid = 0;
        private Dictionary<string, Emitter.AckListener> listeners = new Dictionary<string, Emitter.AckListener>();
        private Dictionary<long, KeyValuePair<string, Emitter.Ackcall>> acks = new Dictionary<long, KeyValuePair<string, Emitter.Ackcall>>();

        public Socket(string url)
        {
            this.url = url;
        }

        public void SetReconnectStrategy(ReconnectStrategy strategy)
        {
            reconnectStrategy = strategy;
        }

        public void On(string name, Emitter.AckListener listener)
        {
            lock (listeners)
                listeners[name] = listener;
        }

        public void Connect()
        {
            var socket = new WebSocket(url);
            bool lost = false;
            Action onLost = () =>
            {
                // Error and Closed can both come for one connection; only the first counts.
                if (socket != _socket || lost) return;
                lost = true;
                Connected = false;
                OnDisconnected?.Invoke(this);
                if (!closing && (reconnectStrategy.MaxAttempts == null || attempts++ < reconnectStrategy.MaxAttempts))
                {
                    Task.Delay(3000).ContinueWith(_ => { if (!closing) Connect(); });
                }
            };
            socket.Opened += (s, e) =>
            {
                Emit("#handshake", new { authToken = AuthToken }, (name, error, data) =>
                {
                    var pingTimeout = (data as JObject)?["pingTimeout"];
                    if (pingTimeout != null) PingTimeout = pingTimeout.Value<int>();
                    attempts = 0;
                    Connected = true;
                });
            };
            socket.MessageReceived += (s, e) => OnFrame(e.Message);
            socket.DataReceived += (s, e) => LastFrame = DateTime.Now;
            socket.Error += (s, e) => onLost();
            socket.Closed += (s, e) => onLost();
            LastFrame = DateTime.Now;
            _socket = socket;
            socket.Open();
        }

        public void Disconnect()
        {
            closing = true;
            Connected = false;
            try { _socket?.Close(); } catch (Exception) { }
        }

        public void Emit(string name, object data)
        {
            Send(name, data, 0);
        }

        public void Emit(string name, object data, Emitter.Ackcall ack)
        {
            long cid = Interlocked.Increment(ref lastCid);
            lock (acks)
                acks[cid] = new KeyValuePair<string, Emitter.Ackcall>(name, ack);
            Send(name, data, cid);
        }

        private void Send(string name, object data, long cid)
        {
            var socket = _socket;
            if (socket == null || socket.State != WebSocketState.Open) return;
            // The data is serialized as given, so a JRaw goes out unparsed.
            socket.Send("{\"event\":" + JsonConvert.ToString(name) + ",\"data\":" + JsonConvert.SerializeObject(data)
                + (cid > 0 ? ",\"cid\":" + cid : "") + "}");
        }

        private void OnFrame(string text)
        {
            LastFrame = DateTime.Now;
            if (text == "#1")
            {
                _socket.Send("#2");
                return;
            }

            JObject frame;
            try { frame = JObject.Parse(text); }
            catch (Exception) { return; }

            var data = frame["data"];
            if (data != null && data.Type == JTokenType.Null) data = null;
            if (frame["rid"] != null)
            {
                long rid = frame.Value<long>("rid");
                KeyValuePair<string, Emitter.Ackcall> ack;
                lock (acks)
                {
                    if (!acks.TryGetValue(rid, out ack)) return;
                    acks.Remove(rid);
                }
                var error = frame["error"];
                ack.Value?.Invoke(ack.Key, error == null || error.Type == JTokenType.Null ? null : error, data);
            }
            else if (frame["event"] != null)
            {
                string name = frame.Value<string>("event");
                var cid = frame["cid"];
                Emitter.AckListener listener;
                lock (listeners)
                {
                    if (!listeners.TryGetValue(name, out listener)) return;
                }
                listener(name, data, (ackName, error, ackData) =>
                {
                    if (cid == null) return;
                    _socket.Send("{\"rid\":" + cid.ToString(Formatting.None) + ",\"error\":" + JsonConvert.SerializeObject(error)
                        + ",\"data\":" + JsonConvert.SerializeObject(ackData) + "}");
                });
            }
        }
    }
}
