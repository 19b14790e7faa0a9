/*
 * Covers the plugin's own process behaviour rather than the API: it must register with the UUID it
 * was given, quit on bad arguments, and draw the key background. Host is used here without an API
 * URL, and the argument test starts the plugin directly with Started, with no host at all.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace sdPlugin.Tests
{
    public class PluginTests
    {
        [Fact]
        public void RegistersWithItsUuidAndExitsWhenTheHostCloses()
        {
            using (var host = new Host())
            {
                // StreamDeck.exe writes the plugin's command line to stderr, so the UUID is cut
                // from there, taking the token that follows -pluginUUID.
                string uuid = Regex.Match(host.Line(line => line.Contains("-pluginUUID"), host.Errors), @"-pluginUUID (\S+)").Groups[1].Value;
                var sent = host.Messages(m => (string)m["event"] == "getGlobalSettings");
                // Everything up to the first getGlobalSettings must be exactly these two events,
                // in this order, with nothing sent between or before them.
                Assert.Equal(new[] { "registerPlugin", "getGlobalSettings" }, sent.Select(m => (string)m["event"]));
                Assert.Equal(uuid, (string)sent[0]["uuid"]);
                Assert.Equal(uuid, (string)sent[1]["context"]);

                // Closing stdin makes StreamDeck.exe stop its WebSocket server, and the plugin
                // must then exit with code 0 within 20 seconds.
                host.Process.StandardInput.Close();
                Assert.True(host.Process.WaitForExit(20000));
                Assert.Equal(0, host.Process.ExitCode);
            }
        }

        [Theory]
        [InlineData("-port {0} -pluginUUID U -registerEvent registerPlugin -info")]
        [InlineData("-verbose -port {0} -pluginUUID U -registerEvent registerPlugin -info {{}}")]
        public void ExitsWithoutConnectingOnAMissingOrUnknownArgument(string arguments)
        {
            // The listener only reserves a port that the plugin is told to use; its queue is never
            // accepted, so Pending shows whether the plugin tried to connect.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The first case leaves -info without a value and the second adds the unknown
            // -verbose, and both must end the process without any connection.
            using (var plugin = new Started("sdPlugin.exe", string.Format(arguments, ((IPEndPoint)listener.LocalEndpoint).Port)))
            {
                Assert.True(plugin.Process.WaitForExit(20000));
            }
            Assert.False(listener.Pending());
            listener.Stop();
        }

        [Fact]
        public void KeyImageTakesTheBackgroundColourAndIsClearedWhenTheOverrideIsOff()
        {
            using (var host = new Host())
            {
                const string colours = "\"foregroundColor\":\"#FFFFFF\",\"backgroundColor\":\"#336699\"";
                host.Send("willAppear", "K1", "{\"settings\":{\"overrideColor\":true," + colours + "}}");
                host.Send("didReceiveSettings", "K1", "{\"settings\":{\"overrideColor\":false," + colours + "}}");

                // Collection stops at the first setImage with an empty payload, which is the
                // clearing one expected after overrideColor turns false. That clearing message is
                // therefore last, and Count - 2 picks the coloured image sent just before it.
                var images = host.Messages(m => (string)m["event"] == "setImage" && !m["payload"].HasValues)
                    .Where(m => (string)m["event"] == "setImage" && (string)m["context"] == "K1").ToList();
                string image = (string)images[images.Count - 2]["payload"]["image"];
                Assert.StartsWith("data:image/png;base64,", image);
                using (var bitmap = new Bitmap(new MemoryStream(Convert.FromBase64String(image.Substring("data:image/png;base64,".Length)))))
                {
                    Assert.Equal(Color.FromArgb(0x33, 0x66, 0x99), bitmap.GetPixel(bitmap.Width / 2, bitmap.Height / 2));
                }
            }
        }
    }
}
