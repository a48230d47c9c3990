/*
 * Hashes as lower-case hex strings: Sha256 for stored passwords and the machine ID, Hmac (SHA-256
 * keyed with the given key) for licence signatures.
 */
using System.Security.Cryptography;
using System.Text;

namespace Melrinor.App;

public static class Security
{
    public static string Sha256(string text)
    {
        using var sha = SHA256.Create();
        return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
    }

    public static string Hmac(string text, string key)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
        return Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
    }

    private static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));
}
