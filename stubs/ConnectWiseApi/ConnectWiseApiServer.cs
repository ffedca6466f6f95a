// Stand-in for the ConnectWise Manage REST API server, which can't be had here:
// serves the records of a JSON data file, page by page, over https to requests with the file's credentials.

using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;

namespace ConnectWiseApi
{
    public class ConnectWiseApiServer
    {
        private readonly WebApplication _app;

        // { "companyId", "publicKey", "privateKey", "paths": { API path: [records] } }
        public JObject Data { get; set; }

        public static void Main(string[] args)
        {
            var server = new ConnectWiseApiServer { Data = JObject.Parse(File.ReadAllText(args[0])) };
            Console.WriteLine("ConnectWise API stand-in listening on https://localhost:443/");
            server._app.WaitForShutdown();
        }

        public ConnectWiseApiServer()
        {
            /* https with the ASP.NET Core development certificate ("dotnet dev-certs https --trust") */
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.ConfigureKestrel(options => options.ListenLocalhost(443, listen => listen.UseHttps()));
            _app = builder.Build();
            _app.Run(answer);
            _app.StartAsync().Wait();
        }

        /// <summary>
        /// The same answer is given for any HTTP method, unlike the ConnectWise API, where methods
        /// such as POST or DELETE change records.
        /// </summary>
        private Task answer(HttpContext Context)
        {
            var request = Context.Request;
            var credentials = string.Format("{0}+{1}:{2}", Data["companyId"], Data["publicKey"], Data["privateKey"]);
            var records = Data["paths"][request.Path.Value] as JArray;

            JToken body;
            if (request.Headers.Authorization != "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(credentials)))
            {
                Context.Response.StatusCode = 401;
                body = new JObject { ["code"] = "Unauthorized", ["message"] = "The credentials are not valid." };
            }
            else if (records == null)
            {
                Context.Response.StatusCode = 404;
                body = new JObject { ["code"] = "NotFound", ["message"] = "No resource at " + request.Path.Value };
            }
            else
            {
                // Query parameters other than page and pageSize, such as conditions or orderBy,
                // are ignored here, unlike the ConnectWise API, which filters and sorts by them.
                int page = int.Parse(request.Query["page"].FirstOrDefault() ?? "1");
                int pageSize = int.Parse(request.Query["pageSize"].FirstOrDefault() ?? "25");
                body = new JArray(records.Skip((page - 1) * pageSize).Take(pageSize));
            }

            Context.Response.ContentType = "application/json";
            return Context.Response.WriteAsync(body.ToString());
        }
    }
}
