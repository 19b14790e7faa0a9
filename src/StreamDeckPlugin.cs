/*
 * Connects to the host's local WebSocket, registers the plugin and asks for global settings, whose
 * apiToken unlocks the synchronous REST calls to the cloud API. Incoming events are routed by
 * their context to action objects. willAppear creates these from a UUID-to-type table built by
 * reflection, and the actions call back into SendWSMessage, Rest and GetSnapshotName. Snapshot
 * names are cached in one dictionary shared by all actions and refilled whole by ListSnapshots.
 * Run only keeps the main thread alive while the socket is open.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;

namespace sdPlugin
{
    class StreamDeckPlugin
    {
        private int port;
        private string pluginUuid;
        private string registerEvent;
        private JObject info;

        private string apiUrl;
        private string apiToken;
        
        private WebSocket ws = null;
        /// <summary>
        /// Set by Ws_OnOpen and cleared by Ws_OnClose; gates both sending and the Run loop.
        /// </summary>
        private bool wsOpen = false;

        private Dictionary<string, Type> actionFactory;
        /// <summary>
        /// Keyed by the context JValue; lookups from later messages work because JValue compares by
        /// value.
        /// </summary>
        private Dictionary<object, IAction> actions;

        /// <summary>
        /// Null until the first successful list-snapshots reply; afterwards replaced as a whole on
        /// each refetch.
        /// </summary>
        private Dictionary<string, string> snapshotNames = null;

        public StreamDeckPlugin(int port, string pluginUuid, string registerEvent, JObject info, string apiUrl)
        {
            this.port = port;
            this.pluginUuid = pluginUuid;
            this.registerEvent = registerEvent;
            this.info = info;

            this.apiUrl = apiUrl + "rest/";

            actions = new Dictionary<object, IAction>();
            Program.Logger.Debug("{0} version {1} starting", Program.AppName, Program.AppVersion);

            // Collects every non-interface IAction type with a public static UUID property and
            // maps that UUID to the type; two types with the same UUID make ToDictionary throw.
            actionFactory = Assembly.GetExecutingAssembly().GetTypes()
                .Where(t => typeof(IAction).IsAssignableFrom(t) && !t.IsInterface && t.GetProperty("UUID", BindingFlags.Static | BindingFlags.Public) != null)
                .ToDictionary(t => (string)t.GetProperty("UUID", BindingFlags.Static | BindingFlags.Public).GetValue(null));

            // The socket is opened during construction, so Program calls Run only after the
            // connection attempt.
            ConnectWebsocket();
        }

        /// <summary>
        /// Serves the name from the cache when present; on a miss it refetches the whole list and
        /// reports &lt;unknown&gt; if the id is still absent. An empty id, or a failed fetch, never
        /// calls cb, leaving the title unchanged.
        /// </summary>
        internal void GetSnapshotName(string snapshotId, string actionUid, JValue context, Action<string> cb)
        {
            if(String.IsNullOrEmpty(snapshotId))
            {
                return;
            }
            if(snapshotNames != null && snapshotNames.TryGetValue(snapshotId, out string name))
            {
                cb(name);
                return;
            }
            ListSnapshots(actionUid, context, () =>
            {
                cb(snapshotNames.TryGetValue(snapshotId, out string listedName) ? listedName : "<unknown>");
            });
        }

        private void ConnectWebsocket()
        {
            // Handlers are detached before the old socket is closed so its close event cannot
            // clear wsOpen for the new one; close errors are only logged.
            if (ws != null)
            {
                try
                {
                    var tmp = ws;
                    ws = null;
                    tmp.OnOpen -= Ws_OnOpen;
                    tmp.OnClose -= Ws_OnClose;
                    tmp.OnError -= Ws_OnError;
                    tmp.OnMessage -= Ws_OnMessage;
                    tmp.Close();
                }
                catch (Exception e)
                {
                    Program.Logger.Debug(e);
                }
            }

            ws = new WebSocket("ws://localhost:" + port);
            // Ping frames are not raised as OnMessage events.
            ws.EmitOnPing = false;
            ws.OnOpen += Ws_OnOpen;
            ws.OnClose += Ws_OnClose;
            ws.OnError += Ws_OnError;
            ws.OnMessage += Ws_OnMessage;
            ws.Connect();
        }

        public void SendWSMessage(object data)
        {
            string wsData = JsonConvert.SerializeObject(data);
            // Messages sent while the socket is not open are dropped without error.
            if (ws != null && wsOpen)
            {
                ws.Send(wsData);
                Program.Logger.Debug("Sent Message: " + wsData);
            }
        }

        public void Rest(string endpoint, string method, object data, Action<JToken> success, Action<JToken> error = null)
        {
            // Without an API token no request is made and error receives null.
            if (apiToken == null)
            {
                error?.Invoke(null);
                return;
            }

            try
            {
                // The token travels as a query parameter; the 15-second timeout and disabled proxy
                // apply to every call.
                var request = (HttpWebRequest)WebRequest.Create(apiUrl + endpoint + "?api_token=" + apiToken);
                request.Method = method;
                request.ContentType = "application/json";
                request.Timeout = 15000; // ms
                request.Proxy = null;

                if (Program.Settings.Environment == "dev")
                {
                    // This is to fix self-signed certificates on dev
                    request.ServerCertificateValidationCallback += delegate { return true; };
                }

                // Only a non-null data object becomes a JSON request body; GET calls pass null.
                if (data != null)
                {
                    var dataBytes = System.Text.Encoding.UTF8.GetBytes(
                        Newtonsoft.Json.JsonConvert.SerializeObject(data)
                    );
                    request.ContentLength = dataBytes.Length;
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(dataBytes, 0, dataBytes.Length);
                    }
                }
                using (var reader = new System.IO.StreamReader(request.GetResponse().GetResponseStream()))
                {
                    // success runs inside the try block, so an exception thrown by the callback is
                    // caught below and becomes an error(null) call.
                    success((JToken)JsonConvert.DeserializeObject(reader.ReadToEnd()));
                }
            }
            catch (WebException e)
            {
                if (error != null)
                {
                    try
                    {
                        // For HTTP error statuses the response body is parsed and passed to error;
                        // a missing response or a non-JSON body yields error(null) instead.
                        using (var reader = new System.IO.StreamReader(e.Response.GetResponseStream()))
                        {
                            error((JToken)JsonConvert.DeserializeObject(reader.ReadToEnd()));
                        }
                    }
                    catch (Exception)
                    {
                        error?.Invoke(null);
                    }
                }
            }
            catch (Exception)
            {
                error?.Invoke(null);
            }
        }

        /// <summary>
        /// Polls wsOpen every 500 ms and returns once it is false, after which Main returns; it
        /// also returns at once if the flag is false when called.
        /// </summary>
        internal void Run()
        {
            while (wsOpen)
            {
                System.Threading.Thread.Sleep(500);
            }
        }

        private void Ws_OnOpen(object sender, EventArgs e)
        {
            Program.Logger.Debug("Websocket connected");
            // The flag is set before the two sends, since SendWSMessage drops anything while it is
            // false. The getGlobalSettings reply arrives as didReceiveGlobalSettings and supplies
            // the API token.
            wsOpen = true;
            SendWSMessage(new JObject
            {
                { "event", registerEvent },
                { "uuid", pluginUuid }
            });
            SendWSMessage(new JObject
            {
                { "event", "getGlobalSettings" },
                { "context", pluginUuid }
            });
        }

        private void Ws_OnClose(object sender, CloseEventArgs e)
        {
            Program.Logger.Debug("Websocket closed: {0}", e.Reason);
            wsOpen = false;
        }

        private void Ws_OnError(object sender, ErrorEventArgs e)
        {
            Program.Logger.Debug("Websocket error: {0}", e.Message);
        }

        private void Ws_OnMessage(object sender, MessageEventArgs e)
        {
            if (e.IsBinary)
            {
                return;
            }
            Program.Logger.Debug("Received message {0}", e.Data);
            // Each text message is a JSON object; action, device, context and payload are read
            // when present, and the existing action is found by context.
            JObject data = (JObject)JsonConvert.DeserializeObject(e.Data);
            string eventString = data.Value<string>("event");

            string actionUid = data.Value<string>("action");
            JValue device = data.Value<JValue>("device");
            JValue context = data.Value<JValue>("context");
            JObject payload = data.Value<JObject>("payload");

            IAction action = null;
            if (context != null)
            {
                actions.TryGetValue(context, out action);
            }

            if (actionUid != null && context != null && device != null)
            {
                Program.Logger.Debug("{0} for {1} {2} on {3}", eventString, actionUid, context, device);
            }

            switch (eventString)
            {
                case "didReceiveSettings":
                    if (action != null) action.OnDidReceiveSettings(payload.Value<JObject>("settings"));
                    break;
                case "didReceiveGlobalSettings":
                    Program.Logger.Debug("Received global settings");
                    DidReceiveGlobalSettings(payload.Value<JObject>("settings"));
                    break;
                case "keyDown":
                    if (action != null) action.OnKeyDown(payload);
                    break;
                case "keyUp":
                    if (action != null) action.OnKeyUp(payload);
                    break;
                case "willAppear":
                    // willAppear always builds a fresh action for the context, replacing any
                    // earlier one, and feeds it the settings from the payload; an unknown action
                    // UUID creates nothing.
                    action = CreateAction(actionUid, context);
                    if (action != null) action.OnDidReceiveSettings(payload.Value<JObject>("settings"));
                    break;
                case "willDisappear":
                    actions.Remove(context);
                    break;
                case "titleParametersDidChange":
                    if (action != null) action.OnTitleParametersDidChange(payload);
                    break;
                case "sendToPlugin":
                    string message = payload.Value<string>("message");
                    if(message == "listSnapshots")
                    {
                        // The property inspector asks for the snapshot list and receives an array
                        // of id/name objects, or an apiError message if the fetch fails.
                        ListSnapshots(actionUid, context, () =>
                        {
                            SendToPropertyInspector(actionUid, context, "snapshots", new JArray(snapshotNames.Select(s => new JObject
                            {
                                { "id", s.Key },
                                { "name", s.Value }
                            })));
                        });
                    }
                    break;
                case "propertyInspectorDidAppear":
                    break;
            }
        }

        /// <summary>
        /// Stores the token and asks every live action to refresh its title, but only when the
        /// token changed to a non-empty value. For example, null to abc refreshes, while abc to abc
        /// does not.
        /// </summary>
        private void DidReceiveGlobalSettings(JObject settings)
        {
            var oldToken = apiToken;
            apiToken = settings.Value<string>("apiToken");
            if(apiToken != oldToken && !String.IsNullOrEmpty(apiToken))
            {
                foreach(var entry in actions)
                {
                    entry.Value.OnTitleAvailable();
                }
            }
        }

        private IAction CreateAction(string actionUid, JValue context)
        {
            if (!actionFactory.TryGetValue(actionUid, out var type))
            {
                return null;
            }

            // The action is registered and given Plugin and Context before it is returned, because
            // its settings setters call into both straight away.
            IAction action = (IAction)Activator.CreateInstance(type);
            actions[context] = action;

            action.Plugin = this;
            action.Context = context;

            return action;
        }

        private void ListSnapshots(string actionUid, JValue context, Action cb)
        {
            Rest("list-snapshots", "GET", null, (data) => {
                // Expects a JSON array of objects with id and name; a duplicate id makes
                // ToDictionary throw, which Rest routes to the error callback and so to
                // SendApiError.
                snapshotNames = data.Value<JArray>().ToDictionary(s => s.Value<string>("id"), s => s.Value<string>("name"));
                cb();
            },
            (error) => {
                SendApiError(actionUid, context);
            });
        }

        private void SendApiError(string actionUid, JValue context)
        {
            // Tells the property inspector about the failed call, with a null data field.
            SendToPropertyInspector(actionUid, context, "apiError", null);
            Program.Logger.Debug("Api Error");
        }

        private void SendToPropertyInspector(string actionUid, JValue context, string message, JToken data)
        {
            SendWSMessage(new JObject
            {
                { "action", actionUid },
                { "event", "sendToPropertyInspector" },
                { "context", context },
                { "payload", new JObject
                    {
                        { "message", message },
                        { "data", data },
                    }
                }
            });
        }
    }
}
