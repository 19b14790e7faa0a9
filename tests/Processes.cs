/*
 * Runs the built programs under mono and feeds each output line into blocking queues, which the
 * tests then take from in order. Each process gets its own config folder through XDG_CONFIG_HOME,
 * and a settings.json with ApiUrl is written there when one is given. StreamDeck.exe passes its
 * environment on to the plugin it starts. Line, Messages and Message consume lines, so each call
 * carries on from where the last one stopped. Host writes events to the host's stdin, and Api
 * reads its URL from the program's first matching line.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace sdPlugin.Tests
{
    // One of the built programs, run with Mono: its output lines are read as they come, stdout's and stderr's apart.
    class Started : IDisposable
    {
        /// <summary>
        /// The executables and snapshots.json are looked up beside the test assembly.
        /// </summary>
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        public readonly Process Process;
        /// <summary>
        /// Both queues are filled by the asynchronous read handlers and emptied by TryTake, so a
        /// line can be matched at most once.
        /// </summary>
        public readonly BlockingCollection<string> Output = new BlockingCollection<string>();
        public readonly BlockingCollection<string> Errors = new BlockingCollection<string>();
        private readonly string configHome;

        public Started(string exe, string arguments, string apiUrl = null)
        {
            // A fresh folder under the temp path keeps tests that run at the same time from
            // sharing plugin settings.
            configHome = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(configHome + "/tv.meldefen.cloud.sdPlugin");
            if (apiUrl != null)
            {
                File.WriteAllText(configHome + "/tv.meldefen.cloud.sdPlugin/settings.json", new JObject { { "ApiUrl", apiUrl } }.ToString());
            }
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, exe) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = configHome;
            Process = new Process { StartInfo = start };
            // A null Data marks the end of the stream and is not queued.
            Process.OutputDataReceived += (sender, e) => { if (e.Data != null) Output.Add(e.Data); };
            Process.ErrorDataReceived += (sender, e) => { if (e.Data != null) Errors.Add(e.Data); };
            Process.Start();
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        /// <summary>
        /// The method is virtual so that Host can close stdin and wait first; the process is killed
        /// only if still running, and the config folder is then deleted with everything in it.
        /// </summary>
        public virtual void Dispose()
        {
            if (!Process.HasExited) Process.Kill();
            Directory.Delete(configHome, true);
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a port, which is released again so that CloudApi.exe
        /// can bind it.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // The next line of stdout, or of the lines given, that matches; the lines before it are passed over.
        public string Line(Func<string, bool> match, BlockingCollection<string> lines = null)
        {
            lines = lines ?? Output;
            string line;
            var passed = new List<string>();
            // Each wait for the next line lasts up to 20 seconds. On a timeout, every line passed
            // over is put into the exception message.
            while (lines.TryTake(out line, 20000))
            {
                if (match(line)) return line;
                passed.Add(line);
            }
            throw new TimeoutException("no matching line after:\n" + string.Join("\n", passed));
        }

        // The JSON messages up to and including the next one that matches.
        public List<JObject> Messages(Func<JObject, bool> match)
        {
            var seen = new List<JObject>();
            Line(line =>
            {
                // Lines that are not JSON are consumed and dropped without being added to the
                // result.
                if (!line.StartsWith("{")) return false;
                seen.Add(JObject.Parse(line));
                return match(seen[seen.Count - 1]);
            });
            return seen;
        }

        public JObject Message(string eventString)
        {
            var seen = Messages(m => (string)m["event"] == eventString);
            // The matching message is always the last one collected, since Messages stops there.
            return seen[seen.Count - 1];
        }
    }

    // The host stand-in with the plugin under it, as the README starts them.
    class Host : Started
    {
        /// <summary>
        /// The test output folder is passed as PLUGIN_FOLDER, so manifest.json and the plugin are
        /// read from there.
        /// </summary>
        public Host(string apiUrl = null) : base("StreamDeck.exe", "\"" + Folder + "\"", apiUrl)
        {
        }

        public void Send(string eventString, string context, string payload = "{}")
        {
            // The JSON is built by concatenation: payload is inserted as raw JSON, and eventString
            // and context must contain no quotes. Action and device are fixed for every event.
            Process.StandardInput.WriteLine("{\"event\":\"" + eventString + "\",\"action\":\"tv.meldefen.cloud.sdplugin.recall-snapshot\",\"context\":\""
                + context + "\",\"device\":\"D1\",\"payload\":" + payload + "}");
        }

        public void SendToken(string token)
        {
            // StreamDeck.exe forwards this line to the plugin unchanged, as if the host had sent
            // new global settings.
            Send("didReceiveGlobalSettings", "plugin", "{\"settings\":{\"apiToken\":\"" + token + "\"}}");
        }

        public override void Dispose()
        {
            // Closing stdin ends the host's read loop, which closes the socket and waits for the
            // plugin. The 20-second wait gives that time before base.Dispose kills the process.
            Process.StandardInput.Close();
            Process.WaitForExit(20000);
            base.Dispose();
        }
    }

    // The replacement of the cloud's REST API on a free port, with stubs/CloudApi/snapshots.json.
    class Api : Started
    {
        public const string Token = "test-token";
        public readonly string Url;

        public Api() : base("CloudApi.exe", FreePort() + " " + Token + " \"" + Path.Combine(Folder, "snapshots.json") + "\"")
        {
            // CloudApi.exe prints this line once its listener has started, so the constructor
            // blocks until the API accepts requests; the URL keeps its trailing slash.
            Url = Line(line => line.StartsWith("listening on ")).Substring("listening on ".Length);
        }
    }
}
