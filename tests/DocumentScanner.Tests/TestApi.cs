/*
 * The vendor web API as the tests need it, on loopback: it grants or refuses the licence and
 * counts credits as the test sets them, and answers OCR with what tesseract reads off the posted
 * page.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;

namespace DocumentScanner.Tests;

internal static class TestApi
{
    public static readonly string BaseUrl;
    public static bool GrantLicence = true;
    public static int Credits = 5;
    /// <summary>
    /// CreditsUsed and Charges both rise once per granted scan/initiate, and CreditsUsed also feeds
    /// last_scan in User.
    /// </summary>
    public static int CreditsUsed;
    public static int Charges;
    public static int OcrCalls;

    /// <summary>Found before a test empties PATH to take local OCR away.</summary>
    private static readonly string Tesseract = Environment.GetEnvironmentVariable("PATH")!.Split(':')
        .Select(dir => Path.Combine(dir, "tesseract")).First(File.Exists);

    static TestApi()
    {
        // Port 0 lets the OS choose a free loopback port, and the probe is stopped at once so
        // HttpListener can bind it.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The prefix ends in /api/, which Handle strips before matching.
        BaseUrl = $"http://127.0.0.1:{port}/api/";
        var listener = new HttpListener();
        listener.Prefixes.Add(BaseUrl);
        listener.Start();
        // A background thread serves requests one at a time, so it does not keep the test process
        // alive and handlers never overlap.
        new Thread(() => { while (true) Handle(listener.GetContext()); }) { IsBackground = true }.Start();
    }

    public static void Reset(bool grantLicence = true, int credits = 5)
    {
        GrantLicence = grantLicence;
        Credits = credits;
        CreditsUsed = 0;
        Charges = 0;
        OcrCalls = 0;
    }

    private static object User() => new { name = "Test Operator", credits = Credits, credits_used = CreditsUsed, last_scan = $"scan {CreditsUsed}" };

    private static void Handle(HttpListenerContext context)
    {
        // Substring(5) drops the leading /api/, so /api/scan/initiate matches as scan/initiate.
        switch (context.Request.Url.AbsolutePath.Substring(5))
        {
            // Guarded cases come first, so a refused licence makes login fall to the plain case
            // below, which answers 401.
            case "login" when GrantLicence:
                Reply(context, 200, new { token = "test-token", user = User() });
                break;
            // With Credits at 1, one call leaves Credits at 0 and CreditsUsed at 1, and the next
            // call falls to default and gets 402.
            case "scan/initiate" when Credits > 0:
                Charges++;
                Credits--;
                CreditsUsed++;
                Reply(context, 200, User());
                break;
            case "ocr":
                OcrCalls++;
                Reply(context, 200, new { text = Ocr(context.Request.InputStream) });
                break;
            case "login":
                Reply(context, 401, new { error = "refused" });
                break;
            default:
                Reply(context, 402, new { error = "no credits" });
                break;
        }
    }

    private static string Ocr(Stream png)
    {
        // The posted image goes to a unique temp file for tesseract, and its stdout argument sends
        // the text to standard output.
        string file = Path.Combine(Path.GetTempPath(), $"testapi_{Guid.NewGuid():N}.png");
        using (var fs = File.Create(file)) png.CopyTo(fs);
        var psi = new ProcessStartInfo(Tesseract, $"\"{file}\" stdout -l eng") { UseShellExecute = false, RedirectStandardOutput = true };
        using var process = Process.Start(psi)!;
        // Output is read to the end before waiting, so a full pipe cannot stall the process.
        string text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        File.Delete(file);
        return text;
    }

    private static void Reply(HttpListenerContext context, int status, object body)
    {
        // Anonymous object property names become JSON keys as written, such as credits_used.
        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
        context.Response.StatusCode = status;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }
}
