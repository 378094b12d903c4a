namespace ObmeZa.Shared;

/// <summary>
/// Fehlerarten, die der Dienst über die Pipe meldet. Die Zahl ist der Fehlercode der
/// JSON-RPC-Antwort.
/// </summary>
public enum IpcErrorCode
{
    InternalError = 1,
    InvalidConfig = 2,
    NotFound = 3,
    AlreadyExists = 4,
    ContainerCorrupt = 5,
    TotpRequired = 6,
    TotpInvalid = 7,
    TotpLocked = 8,
    FileBlocked = 9,
    ServiceUntrusted = 10,
    NotSupported = 11,
    Busy = 12
}

/// <summary>Ein Fehler mit deutschem, für Anwender bestimmtem Text.</summary>
public class VpnException : Exception
{
    public VpnException(IpcErrorCode code, string message, Exception? inner = null)
        : base(message, inner)
    {
        Code = code;
    }

    public IpcErrorCode Code { get; }

    public static VpnException InvalidConfig(string message) => new(IpcErrorCode.InvalidConfig, message);
}
