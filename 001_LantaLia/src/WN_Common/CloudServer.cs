/*
 * Keeps a websocket link to the cloud and routes the server's events to subclass hooks. Handlers
 * are kept in a table keyed by event name, so every socket that CreateWebsocket builds, including
 * a replacement, is given all handlers registered so far. The link counts as open only after the
 * server's identify event has been acked with the device's credentials, and EmitMessage sends
 * nothing until then. Run must be called with the url before anything connects. A one-second timer
 * then reports a silent link to the subclass.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using ScClient;

namespace WN_Common
{
    /// <summary>
    /// The websocket link to the cloud: identifies the device, dispatches the server's events to
    /// registered handlers and sends messages while the link is open.
    /// </summary>
    public abstract class CloudServer
    {
        public Socket ws;
        public bool wsOpen = false;
        public bool LegacyBackend { get; private set; }

        private Logger logger;
        private string code;
        private string appKey;
        private string version;
        private string licenseKey;
        private string authToken;
        private List<KeyValuePair<Regex, string>> filters;
        private string wsUrl;
        /// <summary>
        /// Registering a name again replaces the earlier handler in this table.
        /// </summary>
        private Dictionary<string, Emitter.AckListener> events = new Dictionary<string, Emitter.AckListener>();
        private System.Timers.Timer pingTimer;

        /// <summary>
        /// Each filter's pattern is replaced in the logged event data, so secrets stay out of the
        /// log.
        /// </summary>
        public CloudServer(Logger logger, string code, string appKey, string version, string licenseKey, string authToken, List<KeyValuePair<Regex, string>> filters, bool legacyBackend)
        {
            this.logger = logger;
            this.code = code;
            this.appKey = appKey;
            this.version = version;
            this.licenseKey = licenseKey;
            this.authToken = authToken;
            // A null filter list becomes empty, so OnEvent can loop over it without a check.
            this.filters = filters ?? new List<KeyValuePair<Regex, string>>();
            LegacyBackend = legacyBackend;

            // These are registered in the constructor, so they are already in the table when Run
            // builds the first socket.
            RegisterEvent("identify", EventIdentify);
            RegisterHandler("license", OnHandleLicense);
            RegisterHandler("loginFailed", data => OnLoginFailed());
            RegisterHandler("updatePending", data => OnUpdatePending());
        }

        public virtual void Run(string wsUrl)
        {
            this.wsUrl = wsUrl;
            CreateWebsocket();

            // A link that brings no frame, not even a ping, for longer than the server's ping
            // timeout is taken as dead.
            pingTimer = new System.Timers.Timer(1000);
            pingTimer.Elapsed += (s, e) =>
            {
                // ws is copied to a local because CreateWebsocket may replace it on another thread
                // during the check.
                var socket = ws;
                // For example, with a PingTimeout of 20000 and a last frame 21 seconds ago, the
                // hook fires.
                if (socket != null && socket.Connected && (DateTime.Now - socket.LastFrame).TotalMilliseconds > socket.PingTimeout)
                {
                    // Resetting LastFrame stops the timer from firing the hook every second until
                    // the next frame arrives or another timeout passes.
                    socket.LastFrame = DateTime.Now;
                    OnSocketClusterOfflineOrNotResponding();
                }
            };
            pingTimer.Start();
        }

        public void CreateWebsocket()
        {
            if (ws != null)
            {
                ws.Disconnect();
                // The old socket may already have reported its own disconnect, but SetDisconnected
                // only acts while wsOpen is true, so the closed state is reported once.
                SetDisconnected();
            }

            var socket = new Socket(wsUrl) { AuthToken = authToken };
            lock (events)
            {
                foreach (var e in events)
                    socket.On(e.Key, e.Value);
            }
            socket.OnDisconnected += s =>
            {
                // A replaced socket fails this check, so its late disconnect cannot mark the new
                // link closed.
                if (s == ws) SetDisconnected();
            };
            ws = socket;
            socket.Connect();
        }

        private void SetDisconnected()
        {
            if (wsOpen)
            {
                wsOpen = false;
                OnConnectionStateChanged(false);
            }
        }

        public virtual void Shutdown()
        {
            pingTimer?.Stop();
            wsOpen = false;
            ws?.Disconnect();
        }

        /// <summary>
        /// Registers a handler for a server event that may be answered with an ack.
        /// </summary>
        public void RegisterEvent(string name, Emitter.AckListener listener)
        {
            // The wrapper keeps a handler's exception from reaching the socket library; the
            // exception is logged instead.
            Emitter.AckListener safeListener = (eventName, data, ack) =>
            {
                try
                {
                    listener(eventName, data, ack);
                }
                catch (Exception e)
                {
                    logger.Error("Handling " + eventName + " failed: " + e);
                }
            };
            lock (events)
                events[name] = safeListener;
            // This attaches the handler to a socket that already exists; sockets built later take
            // it from the table.
            ws?.On(name, safeListener);
        }

        /// <summary>
        /// Registers a handler for a plain server event.
        /// </summary>
        public void RegisterHandler(string name, Action<JObject> handler)
        {
            RegisterEvent(name, (eventName, data, ack) =>
            {
                // The filtered data is logged first; data that is not a JObject reaches the
                // handler as null.
                OnEvent(eventName, data);
                handler(data as JObject);
            });
        }

        public void EmitMessage(string name, object obj)
        {
            // Messages sent before identify or after a disconnect are dropped without notice.
            if (wsOpen)
                ws.Emit(name, obj);
        }

        /// <summary>
        /// The text is sent as the event's data without being parsed again.
        /// </summary>
        public void EmitRawMessage(string name, string rawJson)
        {
            EmitMessage(name, new JRaw(rawJson));
        }

        public void OnEvent(string name, object data)
        {
            string text = JsonConvert.SerializeObject(data);
            foreach (var filter in filters)
                text = filter.Key.Replace(text, filter.Value);
            logger.Info("Event " + name + ": " + text);
        }

        protected virtual void EventIdentify(string name, object data, Emitter.Ackcall ack)
        {
            OnEvent(name, data);
            // The ack carries the device's credentials, and only after it is sent is the link
            // marked open.
            ack(name, null, new { code, appKey, version, licenseKey, authToken });
            wsOpen = true;
            OnConnectionStateChanged(true);
        }

        protected abstract void OnConnectionStateChanged(bool state);
        protected abstract void OnHandleLicense(JObject data);
        protected abstract void OnLoginFailed();
        protected abstract void OnSocketClusterOfflineOrNotResponding();
        protected abstract void OnUpdatePending();
    }
}
