/*
 * Stand-in for the vendor's web API, on HttpListener, loopback only, port from the first
 * argument. It stands in for a licence server, so login always refuses; credits are answered
 * unpaid; ocr runs Debian's tesseract on the posted PNG and answers {"text": "..."}.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;

namespace ScanApi
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
            listener.Start();
            Console.WriteLine($"Vendor API stand-in on http://127.0.0.1:{args[0]}/");
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Reply(context, 500, new { error = ex.Message });
                }
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            string route = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath.TrimEnd('/');
            if (route.EndsWith("/login") && route.StartsWith("POST"))
                Reply(context, 401, new { error = "This licence server stand-in grants no licence." });
            else if (route.EndsWith("/status") && route.StartsWith("GET"))
                Reply(context, 200, new { credits = 0 });
            else if (route.EndsWith("/scan/initiate") && route.StartsWith("POST"))
                Reply(context, 402, new { error = "No credits: this account is unpaid." });
            else if (route.EndsWith("/ocr") && route.StartsWith("POST"))
                Reply(context, 200, new { text = Ocr(context.Request.InputStream) });
            else
                Reply(context, 404, new { error = "Not found" });
        }

        private static string Ocr(Stream png)
        {
            string file = Path.Combine(Path.GetTempPath(), $"scanapi_{Guid.NewGuid():N}.png");
            using (var fs = File.Create(file)) png.CopyTo(fs);
            try
            {
                var psi = new ProcessStartInfo("tesseract", $"\"{file}\" stdout -l eng")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                using (var process = Process.Start(psi))
                {
                    string text = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return text;
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        private static void Reply(HttpListenerContext context, int status, object body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
