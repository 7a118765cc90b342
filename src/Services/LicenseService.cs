/*
 * Checks an RSA-signed license file against a public key beside the executable and against this
 * PC, and keeps the outcome in the shared Current state. Load validates the fixed license path and
 * stores the result. HasFeature and GetLicenseStatusText only read Current, so they report demo
 * until Load has run. ValidateLicense catches every exception, so any failure becomes a demo state
 * whose Message gives the reason.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PriveVia.Services;

public class LicenseState
{
    public bool IsValid { get; set; }
    public bool IsDemo => !IsValid;
    public DateTime? Expires { get; set; }
    /// <summary>
    /// A valid license with no expiry date counts as unlimited, not time-limited.
    /// </summary>
    public bool IsTimeLimited => IsValid && Expires.HasValue;

    public int? DaysRemaining
    {
        get
        {
            if (!IsValid || !Expires.HasValue)
                return null;

            // Whole calendar days, clamped at zero: expiry on the 10th gives 3 on the 7th and 0 on
            // the 10th, while that last day still passes validation.
            return Math.Max(0, (Expires.Value.Date - DateTime.Today).Days);
        }
    }    
    public string Customer { get; set; } = "";
    public string Machine { get; set; } = "";
    public string[] Features { get; set; } = Array.Empty<string>();
    public string Message { get; set; } = "DEMO";
}

public static class LicenseService
{
    /// <summary>
    /// Starts invalid, so everything reads as demo until Load replaces it.
    /// </summary>
    public static LicenseState Current { get; private set; } = new();

    public static string LicensePath
    {
        get
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "CyvaZo",
                "PriveVia");

            // Each read of this property creates the folder if it is absent.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "license.lic");
        }
    }

    public static string PublicKeyPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "public_key.pem");

    public static string GetMachineCode()
    {
        string guid = GetWindowsMachineGuid();
        using var sha = SHA256.Create();
        // Gives 64 uppercase hex characters; the license check compares them ignoring case.
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(guid)));
    }

    public static LicenseState Load()
    {
        Current = ValidateLicense(LicensePath);
        return Current;
    }

    public static bool HasFeature(string feature)
    {
        // Matching ignores case, and a demo state never grants any feature.
        return Current.IsValid &&
               Current.Features.Any(f => string.Equals(f, feature, StringComparison.OrdinalIgnoreCase));
    }
    
    public static string GetLicenseStatusText()
    {
        LicenseState lic = Current;

        if (lic.IsDemo)
            return "DEMO";

        if (lic.Expires.HasValue)
        {
            // DaysRemaining is never null here because the state is valid and has an expiry.
            int days = lic.DaysRemaining ?? 0;
            string expiresText = lic.Expires.Value.ToString("dd/MM/yyyy");

            // Only exactly one day uses the singular text; zero falls through to the plural one.
            if (days == 1)
                return string.Format(LocalizationService.T("Licenza temporanea valida fino al {0} - 1 giorno rimanente"), expiresText);

            return string.Format(LocalizationService.T("Licenza temporanea valida fino al {0} - {1} giorni rimanenti"),
                expiresText,
                days);
        }

        return LocalizationService.T("Licenza valida senza scadenza");
    }

    public static LicenseState ValidateLicense(string path)
    {
        try
        {
            if (!File.Exists(path))
                return Demo("File license.lic non trovato.");

            if (!File.Exists(PublicKeyPath))
                return Demo("File public_key.pem non trovato.");

            string json = File.ReadAllText(path, Encoding.UTF8);
            var container = JsonSerializer.Deserialize<LicenseContainer>(json);

            // The container's fields default to empty strings, so absent JSON fields are rejected
            // here.
            if (container == null || string.IsNullOrWhiteSpace(container.PayloadB64) || string.IsNullOrWhiteSpace(container.SigB64))
                return Demo("Licenza non valida.");

            // Malformed Base64 throws and ends up in the catch below.
            byte[] payloadBytes = Convert.FromBase64String(container.PayloadB64);
            byte[] sigBytes = Convert.FromBase64String(container.SigB64);

            string publicPem = File.ReadAllText(PublicKeyPath);

            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicPem);

            // The signature covers the exact decoded payload bytes, checked with SHA-256 and
            // PKCS#1 v1.5 padding before the payload is parsed.
            bool ok = rsa.VerifyData(
                payloadBytes,
                sigBytes,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);

            if (!ok)
                return Demo("Firma licenza non valida.");

            string payloadJson = Encoding.UTF8.GetString(payloadBytes);
            var payload = JsonSerializer.Deserialize<LicensePayload>(payloadJson);

            if (payload == null)
                return Demo("Payload licenza non valido.");

            string currentMachine = GetMachineCode();

            if (!string.Equals(payload.Machine, currentMachine, StringComparison.OrdinalIgnoreCase))
                return Demo("Licenza non valida per questo PC.");

            // Only dates are compared, so a license is still accepted on its expiry day.
            if (payload.Expires.HasValue && payload.Expires.Value.Date < DateTime.Today)
                return Demo("Licenza scaduta.");

            // Null optional payload fields become empty values, so callers need no null checks.
            return new LicenseState
            {
                IsValid = true,
                Customer = payload.Customer ?? "",
                Machine = payload.Machine ?? "",
                Expires = payload.Expires,
                Features = payload.Features ?? Array.Empty<string>(),
                Message = payload.Expires.HasValue ? "Licenza temporanea valida" : "Licenza valida"
            };
        }
        catch (Exception ex)
        {
            // Bad JSON, an unreadable key or a failed import all become a demo state with the
            // exception text.
            return Demo("Errore licenza: " + ex.Message);
        }
    }

    private static LicenseState Demo(string message)
    {
        return new LicenseState
        {
            IsValid = false,
            Message = message
        };
    }

    private static string GetWindowsMachineGuid()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        // Without the registry value the machine code is derived from the computer name instead.
        return key?.GetValue("MachineGuid")?.ToString() ?? Environment.MachineName;
    }

    /// <summary>
    /// JSON property names must match these exactly, since System.Text.Json is case-sensitive by
    /// default.
    /// </summary>
    private class LicenseContainer
    {
        public string PayloadB64 { get; set; } = "";
        public string SigB64 { get; set; } = "";
    }

    /// <summary>
    /// Every field is optional; a missing Machine fails the machine match.
    /// </summary>
    private class LicensePayload
    {
        public string? Customer { get; set; }
        public string? Machine { get; set; }
        public DateTime? Expires { get; set; }
        public string[]? Features { get; set; }
    }
}
