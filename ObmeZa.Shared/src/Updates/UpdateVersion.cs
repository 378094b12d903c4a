using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObmeZa.Shared.Updates;

/// <summary>Eine Programmversion Major.Minor.Patch; in JSON als Text wie "1.4.0".</summary>
[JsonConverter(typeof(UpdateVersionJsonConverter))]
public readonly record struct UpdateVersion(int Major, int Minor, int Patch) : IComparable<UpdateVersion>
{
    /// <summary>
    /// Compares Major, then Minor, then Patch numerically, so 1.10.0 is greater than 1.9.5.
    /// </summary>
    public int CompareTo(UpdateVersion other) =>
        Major != other.Major ? Major.CompareTo(other.Major)
        : Minor != other.Minor ? Minor.CompareTo(other.Minor)
        : Patch.CompareTo(other.Patch);

    public static bool operator >(UpdateVersion left, UpdateVersion right) => left.CompareTo(right) > 0;
    public static bool operator <(UpdateVersion left, UpdateVersion right) => left.CompareTo(right) < 0;
    public static bool operator >=(UpdateVersion left, UpdateVersion right) => left.CompareTo(right) >= 0;
    public static bool operator <=(UpdateVersion left, UpdateVersion right) => left.CompareTo(right) <= 0;

    /// <summary>
    /// Invariant culture keeps plain digits and dots under any system locale.
    /// </summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}");

    public static bool TryParse(string? text, out UpdateVersion version)
    {
        version = default;
        var parts = text?.Split('.');
        if (parts is not { Length: 3 })
            return false;
        var numbers = new int[3];
        for (var i = 0; i < 3; i++)
        {
            // NumberStyles.None accepts digits only. A sign, spaces, an empty part or a value
            // above int.MaxValue all fail.
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                return false;
        }
        version = new UpdateVersion(numbers[0], numbers[1], numbers[2]);
        return true;
    }

    /// <summary>Die ersten drei Stellen einer Assembly-Version.</summary>
    public static bool TryFromAssemblyVersion(Version? assemblyVersion, out UpdateVersion version)
    {
        version = default;
        if (assemblyVersion is null)
            return false;
        // Build is -1 for a two-part assembly version and is clamped to 0, so 2.3 becomes 2.3.0.
        // Revision is dropped.
        version = new UpdateVersion(assemblyVersion.Major, assemblyVersion.Minor, Math.Max(assemblyVersion.Build, 0));
        return true;
    }
}

internal sealed class UpdateVersionJsonConverter : JsonConverter<UpdateVersion>
{
    /// <summary>
    /// A null or malformed string throws, so one bad version fails the whole document.
    /// </summary>
    public override UpdateVersion Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        UpdateVersion.TryParse(reader.GetString(), out var version)
            ? version
            : throw new JsonException("Ungültige Versionsangabe.");

    public override void Write(Utf8JsonWriter writer, UpdateVersion value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString());
}
