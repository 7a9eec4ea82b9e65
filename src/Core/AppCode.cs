using System.Security.Cryptography;
using System.Text;

namespace RaidPlayer.Core;

/// <summary>
/// Cifra mínima del código de app para guardarlo en el ejecutable SIN texto legible. No es un
/// secreto real: el código acaba pidiéndose también al usuario. Sólo evita que un `strings` del
/// .exe muestre el código pelado. Formato: base64( nonce(12) + ciphertext + tag(16) ) con AES-GCM.
/// </summary>
public static class AppCode
{
    /// <summary>
    /// The key is hashed with SHA-256 so any string length gives the 32 bytes that AES-256 needs.
    /// </summary>
    private const string CodeKey = "CODE_KEY_PLACEHOLDER";
    public static string LastError { get; private set; } = "";

    private static byte[] Key
        => SHA256.HashData(Encoding.UTF8.GetBytes(CodeKey));

    /// <summary>Descifra un valor de TenantCodeEnc. Devuelve cadena vacía si falla (y deja el motivo
    /// en LastError, para mostrarlo: así se diagnostica por qué la app no arranca).</summary>
    public static string Decrypt(string enc)
    {
        // LastError is cleared first so it only ever describes the latest call.
        LastError = "";
        if (string.IsNullOrWhiteSpace(enc)) { LastError = "la constante TenantCodeEnc está vacía"; return ""; }
        try
        {
            var bytes = Convert.FromBase64String(enc.Trim());
            // The minimum is 29 bytes: a 12-byte nonce, a 16-byte tag and at least one byte of
            // ciphertext.
            if (bytes.Length < 12 + 16 + 1) { LastError = $"el código es demasiado corto ({bytes.Length} bytes, mínimo 29)"; return ""; }
            var nonce = bytes.AsSpan(0, 12);
            var tag = bytes.AsSpan(bytes.Length - 16, 16);
            // The ciphertext sits between the nonce and the tag; for 40 bytes that is 40 - 28 = 12
            // bytes from offset 12.
            var cipher = bytes.AsSpan(12, bytes.Length - 28);
            var plain = new byte[cipher.Length];
            using var gcm = new AesGcm(Key, 16);
            // Throws if the tag does not match; the catch turns that into "" and records the
            // reason.
            gcm.Decrypt(nonce, cipher, tag, plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) { LastError = ex.GetType().Name + ": " + ex.Message; return ""; }
    }

    /// <summary>Cifra (la usaremos para generar el código que se embebe al compilar).</summary>
    public static string Encrypt(string code)
    {
        // A fresh random nonce on each call gives different output for the same code, and Decrypt
        // still accepts all of them.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var plain = Encoding.UTF8.GetBytes(code);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using var gcm = new AesGcm(Key, 16);
        gcm.Encrypt(nonce, plain, cipher, tag);
        // The layout nonce + ciphertext + tag matches the slicing in Decrypt.
        return Convert.ToBase64String(nonce.Concat(cipher).Concat(tag).ToArray());
    }
}
