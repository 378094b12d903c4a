/*
 * Reads traffic totals and the most recent handshake time for one named WireGuardNT tunnel.
 * TryOpen maps the native open call to an adapter or to null, and turns native loading failures
 * into VpnException. GetStats first fetches the driver's configuration blob, retrying with larger
 * buffers. It then walks the blob's fixed little-endian layout to sum every peer's counters. The
 * last successful buffer size is kept on the instance, so later reads usually succeed on the first
 * call.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using ObmeZa.Shared;

namespace ObmeZa.Service.Interop;

/// <summary>
/// Reads runtime status from the loaded WireGuardNT adapter. It never enumerates arbitrary
/// interfaces: the caller supplies the exact tunnel name.
/// </summary>
public sealed class WireGuardAdapter : IDisposable
{
    /// <summary>
    /// Layout of the blob walked by ParseStats: an 80-byte interface header, then each peer as a
    /// 136-byte block followed by that peer's 24-byte allowed-IP entries.
    /// </summary>
    private const int InterfaceBytes = 80;
    private const int InterfacePeersCountOffset = 72;
    private const int PeerBytes = 136;
    private const int PeerTxBytesOffset = 104;
    private const int PeerRxBytesOffset = 112;
    private const int PeerLastHandshakeOffset = 120;
    private const int PeerAllowedIpsCountOffset = 128;
    private const int AllowedIpBytes = 24;
    /// <summary>
    /// Reads start at 1 KiB, and the buffer never grows past 64 MiB.
    /// </summary>
    private const uint InitialBufferBytes = 1024;
    private const uint MaximumBufferBytes = 64 * 1024 * 1024;

    private readonly WireGuardAdapterHandle _handle;
    private bool _disposed;
    /// <summary>
    /// Holds the last size that worked, so GetConfiguration can usually skip the resize rounds on
    /// later calls.
    /// </summary>
    private uint _lastSizeGuess = InitialBufferBytes;

    private WireGuardAdapter(WireGuardAdapterHandle handle)
    {
        _handle = handle;
    }

    /// <summary>
    /// Opens the active driver adapter. Returns null when no tunnel exists; a missing or
    /// incompatible WireGuardNT driver is diagnosed as an ordinary VPN error.
    /// </summary>
    public static WireGuardAdapter? TryOpen(string tunnelName)
    {
        // A blank name returns null without calling the driver.
        if (string.IsNullOrWhiteSpace(tunnelName)) return null;

        WireGuardAdapterHandle handle;
        try
        {
            handle = NativeMethods.WireGuardOpenAdapter(tunnelName);
        }
        catch (DllNotFoundException exception)
        {
            throw new VpnException(IpcErrorCode.InternalError,
                "Die Netzwerkkomponente der Anwendung fehlt. Bitte installieren Sie die Anwendung erneut.",
                exception);
        }
        catch (EntryPointNotFoundException exception)
        {
            throw IncompatibleDriver(exception);
        }
        catch (BadImageFormatException exception)
        {
            throw IncompatibleDriver(exception);
        }

        // An invalid handle means no such tunnel exists, and the handle is still disposed before
        // returning null.
        if (handle.IsInvalid)
        {
            handle.Dispose();
            return null;
        }

        return new WireGuardAdapter(handle);
    }

    /// <summary>Returns aggregate byte counters together with the driver's last handshake time.</summary>
    public AdapterStats GetStats()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var (data, length) = GetConfiguration();
        return ParseStats(data.AsSpan(0, length));
    }

    public void Dispose()
    {
        // Repeated Dispose calls are harmless, and the flag makes GetStats throw
        // ObjectDisposedException afterwards.
        if (_disposed) return;
        _disposed = true;
        _handle.Dispose();
    }

    private (byte[] Data, int Length) GetConfiguration()
    {
        // Gives up after 16 rounds, so a driver that keeps reporting a larger size cannot cause an
        // endless loop.
        for (var attempt = 0; attempt < 16; attempt++)
        {
            var capacity = _lastSizeGuess;
            var data = new byte[checked((int)capacity)];
            if (NativeMethods.WireGuardGetConfiguration(_handle, data, ref capacity))
            {
                // The returned capacity is used as the length only if it is non-zero and fits the
                // buffer; otherwise the whole buffer is parsed.
                var length = capacity != 0 && capacity <= data.Length
                    ? checked((int)capacity)
                    : data.Length;
                // The remembered size never falls below 1024, so a tiny reply does not shrink
                // later reads.
                _lastSizeGuess = (uint)Math.Max(length, (int)InitialBufferBytes);
                return (data, length);
            }

            var errorCode = Marshal.GetLastWin32Error();
            // Only error 234 leads to a retry with a bigger buffer, and any other error is
            // reported with its code.
            if (errorCode != 234) throw ReadFailed(errorCode);

            // Example: a guess of 1024 with a reported need of 3000 makes the next try 3000; if
            // the driver reports nothing larger, the guess doubles to 2048.
            var required = capacity > _lastSizeGuess ? capacity : _lastSizeGuess * 2;
            if (required > MaximumBufferBytes) throw ReadFailed(errorCode);
            _lastSizeGuess = required;
        }

        throw new VpnException(IpcErrorCode.InternalError,
            "Der Verbindungsstatus konnte nicht gelesen werden.");
    }

    private static AdapterStats ParseStats(ReadOnlySpan<byte> data)
    {
        // The header must be complete before the peer count at offset 72 can be read.
        if (data.Length < InterfaceBytes) throw MalformedData();

        var peerCount = BinaryPrimitives.ReadUInt32LittleEndian(data[InterfacePeersCountOffset..]);
        long received = 0;
        long sent = 0;
        ulong latestHandshake = 0;
        var offset = InterfaceBytes;

        for (var peerIndex = 0u; peerIndex < peerCount; peerIndex++)
        {
            // The check subtracts from the length rather than adding to offset, so the comparison
            // itself cannot overflow.
            if (offset > data.Length - PeerBytes) throw MalformedData();

            var peer = data.Slice(offset, PeerBytes);
            // The unsigned counters are clamped into long, then added with saturation, so a huge
            // total stays at long.MaxValue instead of going negative.
            sent = AddSaturating(sent, ToSignedByteCount(
                BinaryPrimitives.ReadUInt64LittleEndian(peer[PeerTxBytesOffset..])));
            received = AddSaturating(received, ToSignedByteCount(
                BinaryPrimitives.ReadUInt64LittleEndian(peer[PeerRxBytesOffset..])));

            var peerHandshake = BinaryPrimitives.ReadUInt64LittleEndian(peer[PeerLastHandshakeOffset..]);
            // The reported handshake is the newest one of any peer.
            if (peerHandshake > latestHandshake) latestHandshake = peerHandshake;

            var allowedIpCount = BinaryPrimitives.ReadUInt32LittleEndian(peer[PeerAllowedIpsCountOffset..]);
            offset += PeerBytes;
            // Multiplying as long keeps a huge count from overflowing; for example, 3 entries skip
            // 72 bytes, and the result is checked against the bytes left.
            var allowedIpBytes = (long)allowedIpCount * AllowedIpBytes;
            if (allowedIpBytes > data.Length - offset) throw MalformedData();
            offset += checked((int)allowedIpBytes);
        }

        return new AdapterStats(received, sent, FromFileTime(latestHandshake));
    }

    private static DateTimeOffset? FromFileTime(ulong fileTime)
    {
        // Zero means no peer has completed a handshake. Values outside DateTime's
        // supported UTC range are also treated as unavailable rather than invented by callers.
        if (fileTime is 0 or > long.MaxValue) return null;
        try
        {
            return new DateTimeOffset(DateTime.FromFileTimeUtc((long)fileTime));
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    private static long ToSignedByteCount(ulong value)
    {
        return value <= long.MaxValue ? (long)value : long.MaxValue;
    }

    private static long AddSaturating(long left, long right)
    {
        // Both inputs are never negative, so a negative sum can only come from wraparound, and it
        // is clamped to long.MaxValue.
        var result = left + right;
        return result < 0 ? long.MaxValue : result;
    }

    /// <summary>
    /// Every failure here uses InternalError, and only the German message tells the causes apart.
    /// </summary>
    private static VpnException MalformedData() => new(IpcErrorCode.InternalError,
        "Der Verbindungsstatus konnte nicht gelesen werden (unerwartete Antwort des Netzwerktreibers).");

    private static VpnException ReadFailed(int win32Error) => new(IpcErrorCode.InternalError,
        $"Der Verbindungsstatus konnte nicht gelesen werden (Windows-Fehler {win32Error}).");

    private static VpnException IncompatibleDriver(Exception inner) => new(
        IpcErrorCode.InternalError,
        "Die Netzwerkkomponente der Anwendung ist beschädigt oder passt nicht zu diesem System. Bitte installieren Sie die Anwendung erneut.",
        inner);
}
