using System.Runtime.InteropServices;

namespace ObmeZa.Service.Interop;

/// <summary>Byte-Zähler und letzter Handshake eines Tunneladapters.</summary>
public readonly record struct AdapterStats(long Received, long Sent, DateTimeOffset? LastHandshake);

/// <summary>Handle eines geöffneten WireGuardNT-Adapters; wird mit WireGuardCloseAdapter freigegeben.</summary>
public sealed class WireGuardAdapterHandle : SafeHandle
{
    /// <summary>
    /// The handle comes from WireGuardOpenAdapter. Zero means opening failed, and such a handle is
    /// never released.
    /// </summary>
    public WireGuardAdapterHandle() : base(IntPtr.Zero, true)
    {
    }

    public override bool IsInvalid => handle == IntPtr.Zero;

    protected override bool ReleaseHandle()
    {
        NativeMethods.WireGuardCloseAdapter(handle);
        return true;
    }
}

/// <summary>
/// Aufrufe in advapi32 (Dienststeuerung), tunnel.dll (Tunneldienst) und wireguard.dll (Adapter).
/// Außerhalb von Windows antwortet der Platzhalter aus stubs/windows-host.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// These values must match the Windows SDK definitions of the same names. They are access masks
    /// and service types for the advapi32 calls below.
    /// </summary>
    internal const uint ScManagerConnect = 0x0001;
    internal const uint ScManagerCreateService = 0x0002;
    internal const uint ServiceAllAccess = 0xF01FF;
    internal const uint ServiceWin32OwnProcess = 0x10;
    internal const uint ServiceDemandStart = 3;
    internal const uint ServiceErrorNormal = 1;
    internal const uint ServiceControlStop = 1;
    internal const uint ServiceConfigServiceSidInfo = 5;
    internal const uint ServiceSidTypeUnrestricted = 1;

    /// <summary>
    /// These are the CurrentState values of ServiceStatus.
    /// </summary>
    internal const uint ServiceStopped = 1;
    internal const uint ServiceStartPending = 2;
    internal const uint ServiceStopPending = 3;
    internal const uint ServiceRunning = 4;

    /// <summary>
    /// These are Win32 error codes as seen in Win32Exception.NativeErrorCode.
    /// </summary>
    internal const int ErrorServiceDoesNotExist = 1060;
    internal const int ErrorServiceNotActive = 1062;
    internal const int ErrorServiceMarkedForDelete = 1072;
    /// <summary>
    /// QueryServiceConfigW fails with this code when the buffer is too small and reports the size
    /// it needs in bytesNeeded.
    /// </summary>
    internal const int ErrorInsufficientBuffer = 122;

    /// <summary>
    /// Field order and size must match the native SERVICE_STATUS: seven 32-bit values.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ServiceStatus
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
    }

    /// <summary>
    /// The string fields are pointers into the buffer passed to QueryServiceConfigW. They are valid
    /// only while that buffer is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct QueryServiceConfig
    {
        public uint ServiceType;
        public uint StartType;
        public uint ErrorControl;
        public IntPtr BinaryPathName;
        public IntPtr LoadOrderGroup;
        public uint TagId;
        public IntPtr Dependencies;
        public IntPtr ServiceStartName;
        public IntPtr DisplayName;
    }

    [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr OpenSCManagerW(string? machineName, string? databaseName, uint desiredAccess);

    [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr OpenServiceW(IntPtr scManager, string serviceName, uint desiredAccess);

    [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr CreateServiceW(IntPtr scManager, string serviceName, string displayName,
        uint desiredAccess, uint serviceType, uint startType, uint errorControl, string binaryPathName,
        string? loadOrderGroup, IntPtr tagId, string? dependencies, string? serviceStartName, string? password);

    [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ChangeServiceConfig2W(IntPtr service, uint infoLevel, ref uint info);

    [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool StartServiceW(IntPtr service, uint numServiceArgs, IntPtr serviceArgVectors);

    [DllImport("advapi32", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ControlService(IntPtr service, uint control, out ServiceStatus status);

    [DllImport("advapi32", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool QueryServiceStatus(IntPtr service, out ServiceStatus status);

    [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool QueryServiceConfigW(IntPtr service, IntPtr config, uint bufferSize, out uint bytesNeeded);

    [DllImport("advapi32", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DeleteService(IntPtr service);

    [DllImport("advapi32", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool CloseServiceHandle(IntPtr handle);

    [DllImport("tunnel", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool WireGuardTunnelService(string configFile);

    /// <summary>
    /// On failure, the returned SafeHandle is invalid (zero) rather than null.
    /// </summary>
    [DllImport("wireguard", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern WireGuardAdapterHandle WireGuardOpenAdapter(string name);

    /// <summary>
    /// bytes carries the buffer size in and the size needed or written out.
    /// </summary>
    [DllImport("wireguard", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool WireGuardGetConfiguration(WireGuardAdapterHandle adapter, byte[] configuration, ref uint bytes);

    /// <summary>
    /// This takes a raw IntPtr because ReleaseHandle calls it with the handle value.
    /// </summary>
    [DllImport("wireguard")]
    internal static extern void WireGuardCloseAdapter(IntPtr adapter);
}
