using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObmeZa.Shared.Updates;

/// <summary>Feste Werte des Aktualisierungsdienstes; Ursprung und Schlüssel kommen aus dem Build.</summary>
public static class UpdateFeedConstants
{
    /// <summary>Ursprung des Feeds aus der Build-Eigenschaft <c>UpdateOrigin</c>; ohne sie <c>null</c>.</summary>
    public static Uri? Origin { get; } =
        Uri.TryCreate(ReadMetadata("UpdateOrigin"), UriKind.Absolute, out var origin) ? origin : null;

    /// <summary>Obergrenze für das Laden eines Pakets.</summary>
    public static TimeSpan PackageTotalTimeout { get; } = TimeSpan.FromMinutes(10);

    /// <summary>Obergrenze für das Laden des Feeds.</summary>
    public static TimeSpan FeedTimeout { get; } = TimeSpan.FromSeconds(30);

    internal static string? ReadMetadata(string key) =>
        typeof(UpdateFeedConstants).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value;
}

/// <summary>Die öffentlichen Schlüssel (ECDSA P-256), deren Signatur ein Manifest tragen muss.</summary>
public sealed class UpdateTrustPolicy
{
    /// <summary>Die Schlüssel aus der Build-Eigenschaft <c>UpdateTrustKeys</c>, nur zusammen mit einem Ursprung.</summary>
    public static UpdateTrustPolicy Production { get; } = new(
        UpdateFeedConstants.Origin is null
            ? []
            : (UpdateFeedConstants.ReadMetadata("UpdateTrustKeys") ?? string.Empty)
                .Split([';', ' '], StringSplitOptions.RemoveEmptyEntries));

    /// <param name="keys">Base64 der SubjectPublicKeyInfo je Schlüssel.</param>
    public UpdateTrustPolicy(IEnumerable<string> keys)
    {
        Keys = keys.Select(Convert.FromBase64String).ToList();
    }

    public IReadOnlyList<byte[]> Keys { get; }

    public bool IsProvisioned => Keys.Count > 0;
}

/// <summary>Prüft die Signatur eines Feeds und liest das Manifest.</summary>
public sealed class UpdateManifestVerifier
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <param name="origin">Ursprung des Feeds; <c>null</c> nimmt <see cref="UpdateFeedConstants.Origin"/>.</param>
    public UpdateManifestVerifier(UpdateTrustPolicy policy, Uri? origin)
    {
        Policy = policy;
        Origin = origin ?? UpdateFeedConstants.Origin;
    }

    public UpdateTrustPolicy Policy { get; }

    public Uri? Origin { get; }

    /// <summary>Ein Feed lässt sich nur mit Ursprung und vertrauten Schlüsseln laden.</summary>
    [MemberNotNullWhen(true, nameof(Origin))]
    public bool IsConfigured => Origin is not null && Policy.IsProvisioned;

    /// <summary>
    /// Liefert das Manifest, wenn <paramref name="signature"/> (IEEE P1363, SHA-256) zu einem
    /// vertrauten Schlüssel passt, sonst <c>null</c>.
    /// </summary>
    public UpdateManifest? Verify(string manifestBase64, string signatureBase64)
    {
        byte[] manifest, signature;
        try
        {
            manifest = Convert.FromBase64String(manifestBase64);
            signature = Convert.FromBase64String(signatureBase64);
        }
        catch (FormatException)
        {
            return null;
        }

        var trusted = Policy.Keys.Any(key =>
        {
            using var ecdsa = ECDsa.Create();
            try
            {
                ecdsa.ImportSubjectPublicKeyInfo(key, out _);
                return ecdsa.VerifyData(manifest, signature, HashAlgorithmName.SHA256);
            }
            catch (CryptographicException)
            {
                return false;
            }
        });
        if (!trusted)
            return null;

        try
        {
            var parsed = JsonSerializer.Deserialize<UpdateManifest>(Encoding.UTF8.GetString(manifest), JsonOptions);
            return parsed is { Package.Url: not null } ? parsed : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
