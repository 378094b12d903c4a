/*
 * Decrypts a password-protected configuration container into its plain text. The first non-empty
 * line must equal the header, and all remaining lines are joined and Base64-decoded, so the
 * payload may be wrapped over several lines. Format errors, short payloads and authentication
 * failures all raise the same ContainerCorrupt error with one message, so a wrong password and a
 * damaged file look alike to the caller.
 */
using System.Security.Cryptography;
using System.Text;
using ObmeZa.Shared;

namespace ObmeZa.Service.Security;

/// <summary>
/// Liest einen passwortgeschützten Konfigurationscontainer (<c>.obmeza</c>): Zeile 1
/// <c>OBMEZA-CONTAINER 1</c>, Zeile 2 Base64 von Salz (16) ‖ Nonce (12) ‖ Chiffrat ‖ Tag (16);
/// Schlüssel aus PBKDF2-HMAC-SHA256 (600 000 Runden), verschlüsselt mit AES-256-GCM.
/// </summary>
internal static class ConfigContainer
{
    internal const string Header = "OBMEZA-CONTAINER 1";
    internal const int SaltBytes = 16;
    internal const int NonceBytes = 12;
    internal const int TagBytes = 16;
    internal const int Iterations = 600_000;

    private const string CorruptText =
        "Die Datei ließ sich nicht entschlüsseln. Entweder passt das Kennwort nicht, oder die Datei ist beschädigt.";

    public static string Decrypt(string containerText, string password)
    {
        // The byte order mark is stripped, and TrimEntries removes the trailing \r of CRLF line
        // endings. Blank lines are dropped, so they count neither as the header nor as payload.
        var lines = containerText.TrimStart('\uFEFF').Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length < 2 || lines[0] != Header)
            throw new VpnException(IpcErrorCode.ContainerCorrupt, CorruptText);

        byte[] data;
        try
        {
            data = Convert.FromBase64String(string.Concat(lines.Skip(1)));
        }
        catch (FormatException ex)
        {
            throw new VpnException(IpcErrorCode.ContainerCorrupt, CorruptText, ex);
        }

        // The minimum payload is 16 + 12 + 16 = 44 bytes. At exactly 44 bytes the ciphertext is
        // empty and decrypts to an empty string if the tag matches.
        if (data.Length < SaltBytes + NonceBytes + TagBytes)
            throw new VpnException(IpcErrorCode.ContainerCorrupt, CorruptText);

        var salt = data.AsSpan(0, SaltBytes);
        var nonce = data.AsSpan(SaltBytes, NonceBytes);
        // The ciphertext is whatever lies between nonce and tag. For a 100-byte payload: salt is
        // bytes 0–15, nonce 16–27, ciphertext 28–83 (56 bytes), tag 84–99.
        var cipher = data.AsSpan(SaltBytes + NonceBytes, data.Length - SaltBytes - NonceBytes - TagBytes);
        var tag = data.AsSpan(data.Length - TagBytes);
        // Deriving 32 bytes gives the AES-256 key. The salt read from the container makes the key
        // specific to this file.
        var key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, 32);
        var plain = new byte[cipher.Length];
        try
        {
            using var aes = new AesGcm(key, TagBytes);
            // Decrypt checks the tag and throws CryptographicException on a mismatch, which is
            // what a wrong password produces.
            aes.Decrypt(nonce, cipher, tag, plain);
        }
        catch (CryptographicException ex)
        {
            throw new VpnException(IpcErrorCode.ContainerCorrupt, CorruptText, ex);
        }
        finally
        {
            // The derived key is wiped on both the success and the failure path.
            CryptographicOperations.ZeroMemory(key);
        }

        return Encoding.UTF8.GetString(plain);
    }
}
