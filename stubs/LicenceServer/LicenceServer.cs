// Stand-in for the licence web API that LibHelper.Reg calls, which can't be had here.
// It ALWAYS REFUSES: every request gets success and activated "false", an error code and an
// error built from the request itself. It listens on http://localhost:80/ because Reg drops
// the port of the URL it is given.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace LicenceServer
{
    public class LicenceServer
    {
        private readonly HttpListener listener = new HttpListener();

        public void Start()
        {
            listener.Prefixes.Add("http://localhost:80/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; //stopped
                }
                var query = context.Request.QueryString;
                string keyName = query["license_key"] != null ? "license_key" : "api_key";
                var reply = new Dictionary<string, object>
                {
                    ["success"] = "false",
                    ["activated"] = "false",
                    ["code"] = "101",
                    ["error"] = $"{query["request"]} refused: {keyName} '{query[keyName]}' is not valid for product '{query["product_id"]}'",
                    ["message"] = "",
                    ["instance"] = query["instance"],
                    ["sig"] = "",
                    ["timestamp"] = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds,
                };
                byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(reply));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public static void Main()
        {
            new LicenceServer().Start();
            Console.WriteLine("Licence server stand-in on http://localhost:80/, refusing every request. Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
