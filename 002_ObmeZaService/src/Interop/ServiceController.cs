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
/// Tells apart services of this application from others with the same name, so foreign services are
/// never treated as own.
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
