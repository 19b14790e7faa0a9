/*
 * Each test starts CloudApi.exe first, so that its URL can go into the plugin's settings file, and
 * then runs the plugin under StreamDeck.exe. Events are written to the host's stdin and the
 * plugin's replies are read from its stdout. The API's printed "restored" lines show what a key
 * press actually asked the API to do. The inner using disposes the host first, which closes stdin
 * and lets the plugin exit, and only then kills the API process.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace sdPlugin.Tests
{
    public class ApiTests
    {
        [Fact]
        public void TitleShowsTheSnapshotNameOnceTheTokenArrives()
        {
            using (var api = new Api())
            using (var host = new Host(api.Url))
            {
                // The key appears before any token is known, so its setTitle is expected only once
                // the token arrives; Message passes over anything printed before that.
                host.Send("willAppear", "K1", "{\"settings\":{\"snapshotId\":\"2\"}}");
                host.SendToken(Api.Token);
                Assert.Equal("Interview", (string)host.Message("setTitle")["payload"]["title"]);

                // The test expects id 9 to have no entry in snapshots.json, so the title for K2
                // must fall back to the literal "<unknown>".
                host.Send("willAppear", "K2", "{\"settings\":{\"snapshotId\":\"9\"}}");
                var title = host.Message("setTitle");
                Assert.Equal("K2", (string)title["context"]);
                Assert.Equal("<unknown>", (string)title["payload"]["title"]);
            }
        }

        [Fact]
        public void KeyPressRestoresTheSnapshotOrShowsAnAlert()
        {
            using (var api = new Api())
            using (var host = new Host(api.Url))
            {
                host.SendToken(Api.Token);
                host.Send("willAppear", "K1", "{\"settings\":{\"snapshotId\":\"3\",\"clearAll\":true}}");
                host.Send("keyDown", "K1");
                Assert.Equal("K1", (string)host.Message("showOk")["context"]);
                // The line is read from CloudApi.exe's own output, so it proves the request
                // reached the API with id 3 and with clear_all true, taken from the key's clearAll
                // setting.
                Assert.Equal("restored snapshot 3 (Closing), clear_all true", api.Line(line => line.StartsWith("restored")));

                host.Send("willAppear", "K2", "{\"settings\":{\"snapshotId\":\"9\"}}");
                // The API answers 404 for the unknown id 9, and the plugin is expected to turn
                // that into showAlert on K2 rather than showOk.
                host.Send("keyDown", "K2");
                Assert.Equal("K2", (string)host.Message("showAlert")["context"]);
            }
        }

        [Fact]
        public void SnapshotListAnswersTheInspectorOrSaysTheApiFailed()
        {
            using (var api = new Api())
            using (var host = new Host(api.Url))
            {
                host.SendToken(Api.Token);
                host.Send("sendToPlugin", "K1", "{\"message\":\"listSnapshots\"}");
                var reply = host.Message("sendToPropertyInspector");
                Assert.Equal("snapshots", (string)reply["payload"]["message"]);
                // DeepEquals compares the JSON trees, so the list must reach the inspector
                // unchanged, with every entry and field of the file and in the same order.
                Assert.True(JToken.DeepEquals(JArray.Parse(File.ReadAllText(Path.Combine(Started.Folder, "snapshots.json"))), reply["payload"]["data"]));

                // With the wrong token the API answers 401, which the plugin must report to the
                // inspector as apiError rather than as a list.
                host.SendToken("wrong-token");
                host.Send("sendToPlugin", "K1", "{\"message\":\"listSnapshots\"}");
                Assert.Equal("apiError", (string)host.Message("sendToPropertyInspector")["payload"]["message"]);
            }
        }

        [Fact]
        public void KeyThatDisappearedDoesNothing()
        {
            using (var api = new Api())
            using (var host = new Host(api.Url))
            {
                host.SendToken(Api.Token);
                host.Send("willAppear", "K1", "{\"settings\":{\"snapshotId\":\"1\"}}");
                host.Send("willAppear", "K2", "{\"settings\":{\"snapshotId\":\"2\"}}");
                host.Send("willDisappear", "K1");
                host.Send("keyDown", "K1");
                host.Send("keyDown", "K2");

                // Messages stops at the first showOk, so if K1's press, which is sent first, had
                // produced one, Last() would be K1 and the next assert would fail.
                var sent = host.Messages(m => (string)m["event"] == "showOk");
                Assert.Equal("K2", (string)sent.Last()["context"]);
                Assert.DoesNotContain(sent, m => (string)m["context"] == "K1" && ((string)m["event"]).StartsWith("show"));
                // The first "restored" line must be for snapshot 2, so the press on the vanished
                // K1 must not have reached the API.
                Assert.Equal("restored snapshot 2 (Interview), clear_all false", api.Line(line => line.StartsWith("restored")));
            }
        }
    }
}
