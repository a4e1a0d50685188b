/*
 * Reads the 12-digit ID number and the word positions off a scanned page. Local OCR runs Debian's
 * tesseract command with English data; Initialize must find it before the local methods do any
 * work, and until then they find nothing. When local OCR finds no number, the page can go to the
 * vendor API's cloud OCR instead. Failures become an empty result, never an exception.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DocumentScanner.Services;

public class OcrService : IDisposable
{
    /// <summary>
    /// Three groups of four digits, spaces or dashes allowed between them, the first digit 2 to 9:
    /// the same numbers AadhaarInputDialog accepts.
    /// </summary>
    private static readonly Regex AadhaarPattern = new(@"(?<!\d)([2-9]\d{3})[ -]*(\d{4})[ -]*(\d{4})(?!\d)");

    /// <summary>Empty means tesseract's own data folder.</summary>
    private readonly string _tessDataPath;
    private bool _ready;

    public OcrService(string tessDataPath)
    {
        _tessDataPath = tessDataPath;
    }

    /// <summary>
    /// True when tesseract answers and has English data; the result also gates the local methods.
    /// </summary>
    public bool Initialize()
    {
        try
        {
            _ready = RunTesseract("--list-langs").Split('\n').Any(l => l.Trim() == "eng");
        }
        catch (Exception ex)
        {
            DiagnosticLogger.LogError("Tesseract not available", ex);
            _ready = false;
        }
        DiagnosticLogger.Log($"Local OCR ready: {_ready}");
        return _ready;
    }

    /// <summary>
    /// The first ID number on the page as 12 bare digits, or null when there is none or the engine
    /// is not ready.
    /// </summary>
    public string? ExtractAadhaarNumber(Bitmap page)
    {
        if (!_ready) return null;
        try
        {
            string? number = FindAadhaar(ReadPage(page, ""));
            DiagnosticLogger.Log($"Local OCR number: {number ?? "none"}");
            return number;
        }
        catch (Exception ex)
        {
            DiagnosticLogger.LogError("Local OCR failed", ex);
            return null;
        }
    }

    /// <summary>
    /// Posts the page as PNG to the vendor API's OCR and applies the same number rule to the text
    /// it returns; null on any failure.
    /// </summary>
    public async Task<string?> ExtractAadhaarWebAsync(Bitmap page)
    {
        try
        {
            using var ms = new MemoryStream();
            page.Save(ms, ImageFormat.Png);
            var content = new ByteArrayContent(ms.ToArray());
            content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            // The vendor API's shared client, so the request carries the login's token.
            var response = await AuthService.Client.PostAsync("ocr", content);
            response.EnsureSuccessStatusCode();
            var result = await response.Content.ReadFromJsonAsync<JsonElement>();
            string? number = FindAadhaar(result.GetProperty("text").GetString());
            DiagnosticLogger.Log($"Cloud OCR number: {number ?? "none"}");
            return number;
        }
        catch (Exception ex)
        {
            DiagnosticLogger.LogError("Cloud OCR failed", ex);
            return null;
        }
    }

    /// <summary>
    /// Each recognised word with its pixel rectangle in the page; empty when the engine is not
    /// ready or fails.
    /// </summary>
    public List<WordLayout> GetWords(Bitmap page)
    {
        var words = new List<WordLayout>();
        if (!_ready) return words;
        try
        {
            // TSV columns: level, page, block, paragraph, line, word, left, top, width, height,
            // confidence, text; level 5 rows are words.
            foreach (var line in ReadPage(page, "tsv").Split('\n'))
            {
                var cols = line.TrimEnd('\r').Split('\t');
                if (cols.Length < 12 || cols[0] != "5" || string.IsNullOrWhiteSpace(cols[11])) continue;
                words.Add(new WordLayout
                {
                    Text = cols[11],
                    Region = new Rectangle(int.Parse(cols[6]), int.Parse(cols[7]), int.Parse(cols[8]), int.Parse(cols[9]))
                });
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogger.LogError("Word layout failed", ex);
        }
        return words;
    }

    public void Dispose()
    {
        _ready = false;
    }

    private static string? FindAadhaar(string? text)
    {
        var m = AadhaarPattern.Match(text ?? "");
        return m.Success ? m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value : null;
    }

    /// <summary>
    /// OCRs the page through a temp PNG, in tesseract's plain text or the named output format.
    /// </summary>
    private string ReadPage(Bitmap page, string format)
    {
        string png = Path.Combine(Path.GetTempPath(), $"ocr_{Guid.NewGuid():N}.png");
        page.Save(png, ImageFormat.Png);
        try
        {
            return RunTesseract($"\"{png}\" stdout -l eng {format}");
        }
        finally
        {
            File.Delete(png);
        }
    }

    private string RunTesseract(string arguments)
    {
        if (_tessDataPath != "") arguments = $"--tessdata-dir \"{_tessDataPath}\" {arguments}";
        var psi = new ProcessStartInfo("tesseract", arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };
        using var process = Process.Start(psi)!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException($"tesseract exited with {process.ExitCode}");
        return output;
    }
}
