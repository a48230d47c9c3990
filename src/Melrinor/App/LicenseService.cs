/*
 * Issues and checks licence strings of the form base64 JSON payload, a dot, then Security.Hmac of
 * that base64 part with Secret. A licence passes only if the signature matches, the product is the
 * current or legacy name, the machine ID matches this computer and the expiry date has not passed.
 * EnsureLicense runs the start-up check: it copies any licence from the legacy data folder,
 * accepts a valid saved licence, and otherwise shows LicenseForm.
 */
using Microsoft.Win32;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Melrinor.App;

public sealed record LicensePayload(string Customer, string MachineId, DateTime ExpiresAt, string Product);

public static class LicenseService
{
    public const string ProductName = "Melrinor";
    private const string LegacyProductName = "MyBarRi";
    public const string Secret = "CHANGE-ME-LICENSE-SECRET";
    public static string AppDataDir { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductName);
    public static string LegacyAppDataDir { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), LegacyProductName);
    public static string LicensePath => Path.Combine(AppDataDir, "license.dat");

    /// <summary>
    /// Takes the first 16 characters of Security.Sha256 of the Windows MachineGuid. It falls back
    /// to the computer name when that value is blank or cannot be read.
    /// </summary>
    public static string MachineId()
    {
        try
        {
            var raw = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", "")?.ToString();
            if (!string.IsNullOrWhiteSpace(raw))
            {
                return Security.Sha256(raw).Substring(0, 16);
            }
        }
        catch
        {
        }

        return Security.Sha256(Environment.MachineName).Substring(0, 16);
    }

    public static string CreateLicense(string customer, string machineId, DateTime expiresAt)
    {
        // Only the date part of the expiry is kept, so a licence stays valid through its whole
        // last day.
        var payload = new LicensePayload(customer, machineId, expiresAt.Date, ProductName);
        var json = JsonSerializer.Serialize(payload);
        var body = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        var signature = Security.Hmac(body, Secret);
        return $"{body}.{signature}";
    }

    public static bool Validate(string license, out LicensePayload? payload)
    {
        payload = null;
        var parts = license.Trim().Split('.');
        if (parts.Length != 2) return false;

        var expected = Security.Hmac(parts[0], Secret);
        // The signature is checked before the payload is decoded, and its letter case is ignored.
        if (!string.Equals(expected, parts[1], StringComparison.OrdinalIgnoreCase)) return false;

        var json = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
        payload = JsonSerializer.Deserialize<LicensePayload>(json);
        if (payload is null) return false;
        if (payload.Product != ProductName && payload.Product != LegacyProductName) return false;
        if (!payload.MachineId.Equals(MachineId(), StringComparison.OrdinalIgnoreCase)) return false;
        // Whole dates are compared, so a licence whose expiry date equals today still passes.
        return payload.ExpiresAt.Date >= DateTime.Today;
    }

    public static bool EnsureLicense()
    {
        Directory.CreateDirectory(AppDataDir);
        MigrateLegacyLicense();

        if (File.Exists(LicensePath))
        {
            var saved = File.ReadAllText(LicensePath);
            if (Validate(saved, out _)) return true;
        }

        using var form = new LicenseForm();
        return form.ShowDialog() == DialogResult.OK;
    }

    private static void MigrateLegacyLicense()
    {
        var legacyPath = Path.Combine(LegacyAppDataDir, "license.dat");
        // Copies only when no current licence exists, so an existing licence is never replaced.
        if (!File.Exists(LicensePath) && File.Exists(legacyPath))
        {
            File.Copy(legacyPath, LicensePath, overwrite: false);
        }
    }
}
