namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// The abstracted instrument commands.
    /// </summary>
    public enum CommandType
    {
        Init,
        Cancel,
        Interrupt,
        GetEvents,
        GetModuleInfo,
        BarcodeRead,
        MagPickup,
        MagRelease,
        PlateRestack,
        CommunicationError
    }

    /// <summary>
    /// The kind of a communication message.
    /// </summary>
    public enum CommunicationMessageType
    {
        Command,
        Response,
        Warning,
        Error,
        CommunicationError,
        ConnectionError,
        UsbNotResponding
    }

    /// <summary>
    /// Long running instrument procedures that the client follows.
    /// </summary>
    public enum InstrumentAsyncProcedures
    {
        HomeXYZ,
        Abort,
        BarcodeRead,
        PlatePickup,
        PlateDelivery,
        PlateRemove,
        PlateMoveToDefault,
        QueryEvents,
        QueryModuleInfo
    }

    /// <summary>
    /// The state of an instrument procedure.
    /// </summary>
    public enum InstrumentProcedureStatus
    {
        Started,
        InProgress,
        Completed,
        Error
    }

    /// <summary>
    /// Compatibility of the instrument with the client.
    /// </summary>
    public enum InstrumentCompatibility
    {
        Unknown
    }

    /// <summary>
    /// Whether a polled instrument is present.
    /// </summary>
    public enum InstrumentState
    {
        Found,
        Lost
    }

    /// <summary>
    /// Result of a startup check.
    /// </summary>
    public enum CheckStatus
    {
    }

    /// <summary>
    /// The beam (laser) kind of an instrument.
    /// </summary>
    public enum BeamType
    {
    }

    /// <summary>
    /// Level of a log entry.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Error
    }

    /// <summary>
    /// Severity of a run log entry.
    /// </summary>
    public enum Severity
    {
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// Kind of a run log entry.
    /// </summary>
    public enum MessageType
    {
        Other,
        Alert,
        StepPaused,
        AbortedByUser
    }

    /// <summary>
    /// Kind of a protocol step.
    /// </summary>
    public enum StepType
    {
        Measurement,
        Dispense
    }

    /// <summary>
    /// Volume used when dispensers are primed automatically.
    /// </summary>
    public enum AutoPrimeVolume
    {
    }
}
