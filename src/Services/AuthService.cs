/*
 * Logs in with a license key tied to this machine's processor ID, keeps the returned bearer token
 * on a shared HttpClient, and tracks the user's credit balance from server replies.
 * CheckStatusAsync and InitiateScanAsync return false until LoginAsync has stored a token. A key
 * that logs in is saved to disk so TrySavedLicenseAsync can reuse it at the next start, and a
 * saved key that fails is deleted. Network and parse errors become a false result, not an
 * exception.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace DocumentScanner.Services;

public class AuthService
{
    /// <summary>
    /// Static, so the Authorization header set at login applies to every instance sharing this
    /// client.
    /// </summary>
    private static readonly HttpClient _httpClient = new()
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("SCAN_API_URL") ?? "https://scan-api.example/api/"),
    };

    /// <summary>
    /// The vendor API's client, for the other services that call it; SCAN_API_URL sets its base.
    /// </summary>
    internal static HttpClient Client => _httpClient;

    /// <summary>
    /// Null until a login succeeds; IsAuthenticated depends only on this.
    /// </summary>
    private string? _token;
    private readonly string _hwid;

    public bool IsAuthenticated => !string.IsNullOrEmpty(_token);
    public int Credits { get; private set; }
    public int CreditsUsed { get; private set; }
    public string? LastScan { get; private set; }
    public string? UserName { get; private set; }

    // Store license locally
    private static readonly string _licenseDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRIVIRIO");
    private static readonly string _licenseFile = Path.Combine(_licenseDir, "license.dat");

    public AuthService()
    {
        // Read once per instance; the same value is sent with every login.
        _hwid = GetMachineId();
    }

    public async Task<bool> TrySavedLicenseAsync()
    {
        var savedKey = LoadSavedLicense();
        if (string.IsNullOrWhiteSpace(savedKey)) return false;
        // saveLicense is false because the key is already on disk and needs no rewrite.
        var success = await LoginAsync(savedKey, saveLicense: false);
        // Any failure, network errors included, deletes the saved key, so the next
        // TrySavedLicenseAsync returns false at once.
        if (!success) ClearSavedLicense();
        return success;
    }

    public async Task<bool> LoginAsync(string licenseKey, bool saveLicense = true)
    {
        try
        {
            var response = await _httpClient.PostAsJsonAsync("login", new
            {
                license_key = licenseKey,
                hwid = _hwid
            });

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                DiagnosticLogger.Log($"Login failed: {error}", "ERROR");
                return false;
            }

            // A missing or mistyped field throws here and is caught below, so the call returns
            // false.
            var result = await response.Content.ReadFromJsonAsync<JsonElement>();
            _token = result.GetProperty("token").GetString();

            var user = result.GetProperty("user");
            UserName = user.GetProperty("name").GetString();
            Credits = user.GetProperty("credits").GetInt32();
            CreditsUsed = user.GetProperty("credits_used").GetInt32();
            LastScan = user.GetProperty("last_scan").GetString();

            // Set on the shared client so later status and scan calls carry the token without
            // passing it.
            _httpClient.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);

            if (saveLicense) SaveLicense(licenseKey);

            DiagnosticLogger.Log($"User logged in: {UserName} (Credits: {Credits})", "INFO");
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log($"Auth error: {ex.Message}", "ERROR");
            return false;
        }
    }

    public async Task<bool> CheckStatusAsync()
    {
        if (!IsAuthenticated) return false;

        try
        {
            // Refreshes only Credits; CreditsUsed and LastScan keep their values from login or the
            // last scan.
            var response = await _httpClient.GetAsync("status");
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<JsonElement>();
                Credits = result.GetProperty("credits").GetInt32();
                return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> InitiateScanAsync()
    {
        if (!IsAuthenticated) return false;

        try
        {
            // The reply's balance replaces the local one; nothing is subtracted on this side.
            var response = await _httpClient.PostAsync("scan/initiate", null);
            if (response.StatusCode == System.Net.HttpStatusCode.PaymentRequired || 
                response.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
            {
                return false; // Out of credits
            }

            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<JsonElement>();
                Credits = result.GetProperty("credits").GetInt32();
                CreditsUsed = result.GetProperty("credits_used").GetInt32();
                LastScan = result.GetProperty("last_scan").GetString();
                return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    public static void ClearSavedLicense()
    {
        // Errors are swallowed; a file that can't be deleted is read again by the next
        // TrySavedLicenseAsync.
        try { if (File.Exists(_licenseFile)) File.Delete(_licenseFile); } catch { }
    }

    public static bool HasSavedLicense() => File.Exists(_licenseFile);

    private static void SaveLicense(string key)
    {
        try
        {
            Directory.CreateDirectory(_licenseDir);
            // The key is written as Base64 of its UTF-8 bytes; LoadSavedLicense reverses this.
            File.WriteAllText(_licenseFile, Convert.ToBase64String(
                System.Text.Encoding.UTF8.GetBytes(key)));
        }
        catch { }
    }

    private static string? LoadSavedLicense()
    {
        try
        {
            if (!File.Exists(_licenseFile)) return null;
            // A corrupt file fails Base64 decoding and yields null, which TrySavedLicenseAsync
            // treats as no saved key.
            var data = System.Text.Encoding.UTF8.GetString(
                Convert.FromBase64String(File.ReadAllText(_licenseFile)));
            return data;
        }
        catch { return null; }
    }

    private string GetMachineId()
    {
        try
        {
            // WMI query; only the first processor returned is used.
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT ProcessorId FROM Win32_Processor");
            foreach (System.Management.ManagementBaseObject result in searcher.Get())
            {
                // Falls back to a fixed string when ProcessorId is null or no processor is
                // returned; a query error gives a different fixed string.
                return result["ProcessorId"]?.ToString() ?? "DEV";
            }
            return "DEV";
        }
        catch { return "DEV_MACHINE_001"; }
    }
}
