// Stand-in for the ConnectWise Manage REST API server, which can't be had here:
// serves the records of a JSON data file, page by page, to requests with the file's credentials.

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ConnectWiseApi
{
    public class ConnectWiseApiServer
    {
        private readonly HttpListener _listener = new HttpListener();

        // { "companyId", "publicKey", "privateKey", "paths": { API path: [records] } }
        public JObject Data { get; set; }

        public static void Main(string[] args)
        {
            var server = new ConnectWiseApiServer { Data = JObject.Parse(File.ReadAllText(args[0])) };
            Console.WriteLine("ConnectWise API stand-in listening on http://localhost:443/");
            Thread.Sleep(Timeout.Infinite);
        }

        public ConnectWiseApiServer()
        {
            _listener.Prefixes.Add("http://localhost:443/");
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    answer(await _listener.GetContextAsync());
                }
            });
        }

        private void answer(HttpListenerContext Context)
        {
            var request = Context.Request;
            var credentials = string.Format("{0}+{1}:{2}", Data["companyId"], Data["publicKey"], Data["privateKey"]);
            var records = Data["paths"][request.Url.AbsolutePath] as JArray;

            JToken body;
            if (request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(credentials)))
            {
                Context.Response.StatusCode = 401;
                body = new JObject { ["code"] = "Unauthorized", ["message"] = "The credentials are not valid." };
            }
            else if (records == null)
            {
                Context.Response.StatusCode = 404;
                body = new JObject { ["code"] = "NotFound", ["message"] = "No resource at " + request.Url.AbsolutePath };
            }
            else
            {
                int page = int.Parse(request.QueryString["page"] ?? "1");
                int pageSize = int.Parse(request.QueryString["pageSize"] ?? "25");
                body = new JArray(records.Skip((page - 1) * pageSize).Take(pageSize));
            }

            var bytes = Encoding.UTF8.GetBytes(body.ToString());
            Context.Response.ContentType = "application/json";
            Context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            Context.Response.Close();
        }
    }
}
