// Stand-in for the Stream Deck host app, which can't run here. It does the host's part and no more:
// serves a WebSocket on a free localhost port, starts the plugin from its folder as the host does,
// prints each message the plugin sends on stdout (one JSON a line) and sends each line of stdin to the plugin.
// A property inspector page that registers with registerPropertyInspector is served as the host serves it.
// Stdin is read once the plugin has registered and has its global settings; when stdin ends it closes the socket and waits for the plugin to exit.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace StreamDeck
{
    class Program
    {
        static string pluginUuid = Guid.NewGuid().ToString("N").ToUpper();
        /// <summary>
        /// Global settings start empty on each run and live only in memory, whereas the Stream Deck
        /// app keeps a plugin's global settings between runs.
        /// </summary>
        static JObject globalSettings = new JObject();
        static WebSocket plugin;
        static ConcurrentDictionary<string, WebSocket> inspectors = new ConcurrentDictionary<string, WebSocket>();
        static ManualResetEvent ready = new ManualResetEvent(false);

        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono StreamDeck.exe PLUGIN_FOLDER");
                return 2;
            }
            string folder = Path.GetFullPath(args[0]);
            var manifest = JObject.Parse(File.ReadAllText(Path.Combine(folder, "manifest.json")));

            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var server = new WebSocketServer(IPAddress.Loopback, port);
            server.Log.Output = (data, file) => { };
            server.AddWebSocketService<Connection>("/");
            server.Start();

            // The -info passed here holds only the plugin version, whereas the Stream Deck app
            // also puts application, device and colour details in it.
            var info = new JObject { { "plugin", new JObject { { "version", manifest["Version"] } } } };
            string arguments = string.Format("\"{0}\" -port {1} -pluginUUID {2} -registerEvent registerPlugin -info \"{3}\"",
                Path.Combine(folder, (string)manifest["CodePath"]), port, pluginUuid, info.ToString(Formatting.None).Replace("\"", "\\\""));
            Console.Error.WriteLine("serving ws://localhost:{0}; starting: mono {1}", port, arguments);
            var process = Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false });

            while (!ready.WaitOne(200) && !process.HasExited)
            {
            }
            if (ready.WaitOne(0))
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Trim().Length > 0) plugin.Send(line);
                }
            }
            server.Stop();
            process.WaitForExit();
            return process.ExitCode;
        }

        static void SendEvent(WebSocket to, string eventString, JToken context, JObject payload)
        {
            to?.Send(new JObject { { "event", eventString }, { "context", context }, { "payload", payload } }.ToString(Formatting.None));
        }

        class Connection : WebSocketBehavior
        {
            string inspectorContext;

            protected override void OnMessage(MessageEventArgs e)
            {
                var message = JObject.Parse(e.Data);
                string eventString = (string)message["event"];
                JToken context = message["context"];
                if (eventString == "registerPropertyInspector")
                {
                    inspectorContext = (string)message["uuid"];
                    inspectors[inspectorContext] = Context.WebSocket;
                }
                if (inspectorContext == null)
                {
                    Console.WriteLine(message.ToString(Formatting.None));
                    if (eventString == "registerPlugin" && (string)message["uuid"] == pluginUuid)
                    {
                        plugin = Context.WebSocket;
                    }
                    else if (eventString == "getGlobalSettings")
                    {
                        SendEvent(plugin, "didReceiveGlobalSettings", context, new JObject { { "settings", globalSettings } });
                        ready.Set();
                    }
                    else if (eventString == "sendToPropertyInspector" && inspectors.TryGetValue((string)context, out var inspector))
                        inspector.Send(e.Data);
                    return;
                }

                Console.Error.WriteLine("inspector: " + message.ToString(Formatting.None));
                switch (eventString)
                {
                    case "getGlobalSettings":
                        SendEvent(Context.WebSocket, "didReceiveGlobalSettings", context, new JObject { { "settings", globalSettings } });
                        break;
                    case "setGlobalSettings":
                        globalSettings = (JObject)message["payload"];
                        SendEvent(plugin, "didReceiveGlobalSettings", pluginUuid, new JObject { { "settings", globalSettings } });
                        break;
                    case "setSettings":
                        // This didReceiveSettings carries only event, context and payload, with no
                        // coordinates in the payload, while the Stream Deck app also sends the
                        // action and device.
                        SendEvent(plugin, "didReceiveSettings", context, new JObject { { "settings", message["payload"] } });
                        break;
                    case "sendToPlugin":
                        plugin?.Send(e.Data);
                        break;
                }
            }

            protected override void OnClose(CloseEventArgs e)
            {
                if (inspectorContext != null) inspectors.TryRemove(inspectorContext, out _);
            }
        }
    }
}
