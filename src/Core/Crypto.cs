using System.Text;

namespace RaidPlayer.Core;

/// <summary>Cifrado mínimo de la URL base dentro del .exe (no es seguridad fuerte, solo evita
/// que se lea a pelo): XOR con clave + Base64.</summary>
public static class Crypto
{
    private static readonly byte[] Key = "OBF_KEY_PLACEHOLDER"u8.ToArray();

    public static string Obf(string plain)
    {
        var bytes = Encoding.UTF8.GetBytes(plain ?? "");
        // XOR with the key repeated; the same loop both hides and reveals the text.
        for (var i = 0; i < bytes.Length; i++) bytes[i] ^= Key[i % Key.Length];
        return Convert.ToBase64String(bytes);
    }

    public static string Deobf(string enc)
    {
        // Bad Base64 or an empty input gives "" instead of an exception.
        if (string.IsNullOrWhiteSpace(enc)) return "";
        try
        {
            var bytes = Convert.FromBase64String(enc);
            for (var i = 0; i < bytes.Length; i++) bytes[i] ^= Key[i % Key.Length];
            return Encoding.UTF8.GetString(bytes);
        }
        catch { return ""; }
    }
}
