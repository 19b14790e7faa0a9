// Small working replacement of the cloud's REST API, which can't be reached here: serves the two endpoints
// that the plugin calls, on http://127.0.0.1:PORT/rest/, for one API token and the snapshots of a JSON file.
//   GET  list-snapshots    the file's snapshots, [{ "id", "name" }]
//   POST restore-snapshot  { "snapshot_id", "clear_all" }: restores that snapshot, which here is to print it
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudApi
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: mono CloudApi.exe PORT API_TOKEN SNAPSHOTS_JSON");
                return 2;
            }
            string token = args[1];
            var snapshots = JArray.Parse(File.ReadAllText(args[2]));

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/rest/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:{0}/", args[0]);

            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                string route = request.HttpMethod + " " + request.Url.AbsolutePath;
                int status = 200;
                JToken reply;
                if (request.QueryString["api_token"] != token)
                {
                    status = 401;
                    reply = new JObject { { "error", "invalid api token" } };
                }
                else if (route == "GET /rest/list-snapshots")
                {
                    reply = snapshots;
                }
                else if (route == "POST /rest/restore-snapshot")
                {
                    var body = JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
                    string id = (string)body["snapshot_id"];
                    var snapshot = snapshots.FirstOrDefault(s => (string)s["id"] == id);
                    if (snapshot == null)
                    {
                        status = 404;
                        reply = new JObject { { "error", "unknown snapshot " + id } };
                    }
                    else
                    {
                        bool clearAll = (bool?)body["clear_all"] ?? false;
                        Console.WriteLine("restored snapshot {0} ({1}), clear_all {2}", id, snapshot["name"], clearAll ? "true" : "false");
                        reply = new JObject { { "snapshot_id", id }, { "clear_all", clearAll } };
                    }
                }
                else
                {
                    status = 404;
                    reply = new JObject { { "error", "no such endpoint" } };
                }

                var bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
