/*
 * Manages per-tunnel Windows services through the Service Control Manager's native API. Install
 * creates a demand-start service whose command line runs OwnExecutable with "/tunnelservice" and a
 * config path. Query and QueryOwnership read state and compare the service's executable with
 * OwnExecutable. Teardown acts only on services classified as Own. WithService opens and closes
 * the manager and service handles around each operation, and native failures become Win32Exception
 * with the last Win32 error code. Query turns two of those codes into states and lets every other
 * error propagate.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ObmeZa.Service.Interop;

/// <summary>
/// Status eines verwalteten Windows-Dienstes.
/// </summary>
public enum ServiceRunState
{
    /// <summary>Der Dienst ist nicht installiert.</summary>
    NotInstalled,

    /// <summary>Der Dienst ist installiert, läuft aber nicht.</summary>
    Stopped,

    /// <summary>Der Dienst wird gerade gestartet.</summary>
    StartPending,

    /// <summary>Der Dienst läuft.</summary>
    Running,

    /// <summary>Der Dienst wird gerade gestoppt.</summary>
    StopPending,

    /// <summary>Der Dienst wird gerade entfernt.</summary>
    MarkedForDelete
}

/// <summary>
/// Derived from run state plus the executable path from the service configuration; Teardown maps
/// each value to a TeardownResult.
/// </summary>
internal enum ServiceOwnership
{
    /// <summary>Es ist kein Dienst dieses Namens installiert.</summary>
    NotInstalled,

    /// <summary>Der Dienst gehört zu dieser Anwendung.</summary>
    Own,

    /// <summary>Ein fremder Dienst desselben Namens, der nicht läuft.</summary>
    ForeignStopped,

    /// <summary>Ein fremder Dienst desselben Namens, der läuft.</summary>
    ForeignRunning,

    /// <summary>Die Zugehörigkeit des laufenden Dienstes ist unklar.</summary>
    UnknownRunning,

    /// <summary>Der Dienst ist bereits zum Löschen vorgemerkt.</summary>
    MarkedForDelete
}

/// <summary>
/// Ergebnis des Abbaus eines Tunneldienstes.
/// </summary>
public enum TeardownResult
{
    /// <summary>Es war kein Dienst installiert.</summary>
    NotInstalled,

    /// <summary>Der Dienst wurde gestoppt.</summary>
    Stopped,

    /// <summary>Der Dienst läuft noch.</summary>
    StillRunning,

    /// <summary>Ein fremder Dienst desselben Namens läuft.</summary>
    ForeignRunning,

    /// <summary>Die Zugehörigkeit des Dienstes ließ sich nicht feststellen.</summary>
    OwnershipUnknown
}

/// <summary>
/// Installiert, startet, prüft und entfernt die Tunneldienste dieser Anwendung über den
/// Dienststeuerungs-Manager. Ein fremder Dienst gleichen Namens wird nie angefasst.
/// </summary>
internal sealed class ServiceController
{
    /// <summary>
    /// Interval between status queries while Teardown waits for a stop.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

    /// <param name="ownExecutable">Das Programm, das die eigenen Tunneldienste ausführt.</param>
    public ServiceController(string ownExecutable)
    {
        // Stored as a full path because IsOwnBinary compares it with the path written into each
        // service's command line by Install.
        OwnExecutable = Path.GetFullPath(ownExecutable);
    }

    public string OwnExecutable { get; }

    /// <summary>Richtet einen Tunneldienst für <paramref name="configPath"/> ein (manueller Start, eigener Prozess).</summary>
    public void Install(string serviceName, string configPath)
    {
        var scm = OpenManager(NativeMethods.ScManagerConnect | NativeMethods.ScManagerCreateService);
        try
        {
            // The executable and config path are quoted so paths with spaces stay intact. The
            // dependency argument is a double-null-terminated list, so the service manager starts
            // the named services before this one.
            var service = NativeMethods.CreateServiceW(scm, serviceName, serviceName, NativeMethods.ServiceAllAccess,
                NativeMethods.ServiceWin32OwnProcess, NativeMethods.ServiceDemandStart, NativeMethods.ServiceErrorNormal,
                $"\"{OwnExecutable}\" /tunnelservice \"{configPath}\"", null, IntPtr.Zero, "Nsi\0TcpIp\0", null, null);
            if (service == IntPtr.Zero)
                throw LastError();
            try
            {
                // Gives the service an unrestricted per-service SID; a failure here throws after
                // the service has already been created.
                uint sidType = NativeMethods.ServiceSidTypeUnrestricted;
                if (!NativeMethods.ChangeServiceConfig2W(service, NativeMethods.ServiceConfigServiceSidInfo, ref sidType))
                    throw LastError();
            }
            finally
            {
                NativeMethods.CloseServiceHandle(service);
            }
        }
        finally
        {
            NativeMethods.CloseServiceHandle(scm);
        }
    }

    public void Start(string serviceName)
    {
        // The bool return value only satisfies WithService's Func signature.
        WithService(serviceName, service =>
        {
            if (!NativeMethods.StartServiceW(service, 0, IntPtr.Zero))
                throw LastError();
            return true;
        });
    }

    public ServiceRunState Query(string serviceName)
    {
        try
        {
            // Only the two listed error codes become states; every other Win32Exception, such as
            // access denied, reaches the caller.
            return WithService(serviceName, QueryState);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == NativeMethods.ErrorServiceDoesNotExist)
        {
            return ServiceRunState.NotInstalled;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == NativeMethods.ErrorServiceMarkedForDelete)
        {
            return ServiceRunState.MarkedForDelete;
        }
    }

    /// <summary>Ordnet den Dienst über den Programmpfad seiner Befehlszeile zu.</summary>
    public ServiceOwnership QueryOwnership(string serviceName)
    {
        // NotInstalled and MarkedForDelete are decided from the state alone, without reading the
        // configuration.
        var state = Query(serviceName);
        if (state is ServiceRunState.NotInstalled or ServiceRunState.MarkedForDelete)
            return state == ServiceRunState.NotInstalled ? ServiceOwnership.NotInstalled : ServiceOwnership.MarkedForDelete;

        string? binaryPath;
        try
        {
            binaryPath = WithService(serviceName, ReadBinaryPath);
        }
        catch (Win32Exception)
        {
            binaryPath = null;
        }

        // Anything other than Stopped, including StartPending and StopPending, counts as running.
        var running = state != ServiceRunState.Stopped;
        if (binaryPath is null)
            return running ? ServiceOwnership.UnknownRunning : ServiceOwnership.ForeignStopped;
        if (IsOwnBinary(binaryPath))
            return ServiceOwnership.Own;
        return running ? ServiceOwnership.ForeignRunning : ServiceOwnership.ForeignStopped;
    }

    /// <summary>Stoppt und entfernt einen eigenen Tunneldienst.</summary>
    public TeardownResult Teardown(string serviceName, TimeSpan timeout)
    {
        // A foreign stopped service is reported as NotInstalled, and one already marked for
        // deletion as Stopped, so callers treat both as nothing left to do while the foreign
        // service itself stays untouched.
        switch (QueryOwnership(serviceName))
        {
            case ServiceOwnership.NotInstalled:
            case ServiceOwnership.ForeignStopped:
                return TeardownResult.NotInstalled;
            case ServiceOwnership.ForeignRunning:
                return TeardownResult.ForeignRunning;
            case ServiceOwnership.UnknownRunning:
                return TeardownResult.OwnershipUnknown;
            case ServiceOwnership.MarkedForDelete:
                return TeardownResult.Stopped;
        }

        return WithService(serviceName, service =>
        {
            // ErrorServiceNotActive means the service was already stopped, which is not an error
            // for teardown.
            if (!NativeMethods.ControlService(service, NativeMethods.ServiceControlStop, out _)
                && Marshal.GetLastWin32Error() != NativeMethods.ErrorServiceNotActive)
            {
                throw LastError();
            }

            // Polls every PollInterval until Stopped or the timeout passes; with a zero timeout
            // the state is read only once.
            var deadline = DateTime.UtcNow + timeout;
            var state = QueryState(service);
            while (state != ServiceRunState.Stopped && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(PollInterval);
                state = QueryState(service);
            }

            // Deletion is requested even if the service has not stopped yet; the service manager
            // then only marks it for deletion, and StillRunning tells the caller that the stop
            // timed out.
            if (!NativeMethods.DeleteService(service)
                && Marshal.GetLastWin32Error() != NativeMethods.ErrorServiceMarkedForDelete)
            {
                throw LastError();
            }

            return state == ServiceRunState.Stopped ? TeardownResult.Stopped : TeardownResult.StillRunning;
        });
    }

    /// <summary>
    /// A quoted command line takes the text up to the next quote. For example, "\"C:\\x\\a.exe\"
    /// /tunnelservice \"t.conf\"" gives C:\x\a.exe, and with no closing quote the result is empty.
    /// An unquoted one takes text up to the first space.
    /// </summary>
    private bool IsOwnBinary(string commandLine)
    {
        var trimmed = commandLine.Trim();
        var executable = trimmed.StartsWith('"')
            ? trimmed[1..Math.Max(1, trimmed.IndexOf('"', 1))]
            : trimmed.Split(' ')[0];
        return string.Equals(executable, OwnExecutable,
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>
    /// Every state not listed, such as paused or continue pending, is reported as Running.
    /// </summary>
    private static ServiceRunState QueryState(IntPtr service)
    {
        if (!NativeMethods.QueryServiceStatus(service, out var status))
            throw LastError();
        return status.CurrentState switch
        {
            NativeMethods.ServiceStopped => ServiceRunState.Stopped,
            NativeMethods.ServiceStartPending => ServiceRunState.StartPending,
            NativeMethods.ServiceStopPending => ServiceRunState.StopPending,
            _ => ServiceRunState.Running
        };
    }

    private static string? ReadBinaryPath(IntPtr service)
    {
        // The first call with no buffer only asks for the required size; if it reports zero, the
        // call failed for another reason and the error is thrown.
        NativeMethods.QueryServiceConfigW(service, IntPtr.Zero, 0, out var needed);
        if (needed == 0)
            throw LastError();
        var buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!NativeMethods.QueryServiceConfigW(service, buffer, needed, out _))
                throw LastError();
            var config = Marshal.PtrToStructure<NativeMethods.QueryServiceConfig>(buffer);
            // The string points into the same allocated buffer, so it must be copied out before
            // the buffer is freed in finally.
            return Marshal.PtrToStringUni(config.BinaryPathName);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// The manager is opened with connect rights and the service with all access; both handles are
    /// closed even if the action throws, the service handle first.
    /// </summary>
    private static T WithService<T>(string serviceName, Func<IntPtr, T> action)
    {
        var scm = OpenManager(NativeMethods.ScManagerConnect);
        try
        {
            var service = NativeMethods.OpenServiceW(scm, serviceName, NativeMethods.ServiceAllAccess);
            if (service == IntPtr.Zero)
                throw LastError();
            try
            {
                return action(service);
            }
            finally
            {
                NativeMethods.CloseServiceHandle(service);
            }
        }
        finally
        {
            NativeMethods.CloseServiceHandle(scm);
        }
    }

    private static IntPtr OpenManager(uint access)
    {
        var scm = NativeMethods.OpenSCManagerW(null, null, access);
        return scm == IntPtr.Zero ? throw LastError() : scm;
    }

    /// <summary>
    /// Must be called directly after the failing native call, before any other call that could
    /// overwrite the thread's last error.
    /// </summary>
    private static Win32Exception LastError() => new(Marshal.GetLastWin32Error());
}
