// Stand-in for the renvalia app, another program that does not run here. Like the app it serves
// the pane on 127.0.0.1 and tells the add-in where through instance.json (port, token, pid); it
// has none of the app's features: its pane page only names itself.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Renvalia
{
    static class RenvaliaApp
    {
        static void Main()
        {
            var finder = new TcpListener(IPAddress.Loopback, 0);
            finder.Start();
            int port = ((IPEndPoint)finder.LocalEndpoint).Port;
            finder.Stop();

            // 24 random bytes make 32 URL-safe base64 characters.
            var bytes = new byte[24];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            string token = Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_');

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();

            string dataDir = Environment.GetEnvironmentVariable("RENVALIA_DATA_DIR");
            if (string.IsNullOrWhiteSpace(dataDir))
                dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "renvalia", "data");
            Directory.CreateDirectory(dataDir);
            int pid = Process.GetCurrentProcess().Id;
            var instance = new Dictionary<string, object> { { "port", port }, { "token", token }, { "pid", pid } };
            File.WriteAllText(Path.Combine(dataDir, "instance.json"), new JavaScriptSerializer().Serialize(instance));
            Console.WriteLine("renvalia stand-in listening on 127.0.0.1:" + port + ", pid " + pid);

            // Runs until it is stopped.
            while (true)
            {
                var context = listener.GetContext();
                try { Answer(context, token, port, pid); }
                catch (Exception ex) { Console.WriteLine("answer failed: " + ex.Message); }
            }
        }

        static void Answer(HttpListenerContext context, string token, int port, int pid)
        {
            var request = context.Request;
            var response = context.Response;
            string path = request.Url.AbsolutePath;
            string body;
            if (request.HttpMethod != "GET" || (path != "/api/ping" && path != "/"))
            {
                response.StatusCode = 404;
                body = "not found";
            }
            else if (token != (path == "/" ? request.QueryString["t"] : request.Headers["X-Renvalia-Token"]))
            {
                response.StatusCode = 401;
                body = "wrong token";
            }
            else if (path == "/api/ping")
            {
                response.ContentType = "application/json";
                body = "{\"ok\":true,\"app\":\"renvalia\"}";
            }
            else
            {
                response.ContentType = "text/html; charset=utf-8";
                body = "<!doctype html><html><head><title>renvalia</title></head><body><h1>renvalia</h1>"
                    + "<p>The renvalia stand-in, serving the pane on port " + port + " (pid " + pid + ").</p></body></html>";
            }
            var data = Encoding.UTF8.GetBytes(body);
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
            response.Close();
        }
    }
}
