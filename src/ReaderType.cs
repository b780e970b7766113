/*
 * Enumerations shared by Reader and ReaderEventArgs for model, frame format, read mode, event
 * kind, state flags and tag standard.
 */
namespace weltetra.reader.api
{
    public enum CloseType
    {
        None,
        Close,
        FormClose,
    }

    public enum ModelType
    {
        None,
        NL_RD400 = 1,
        NL_RD600 = 2,
        NL_RF300 = 3,
        NL_RM100 = 4,
        NL_RM400 = 5,
    }

    /// <summary>
    /// Selects both the outgoing framing in PACKET and how incoming frames are detected and
    /// stripped.
    /// </summary>
    public enum PacketType
    {
        Default,
        Bitek
    }

    public enum ReadType
    {
        None,
        One,
        Multi,
    }

    public enum ReaderEventKind
    {
        None,

        Connected,
        Disconnected,
        Timeout,

        TagId,
        GetTagMemory,
        SetTagMemory,
        LockTag,
        KillTag,

        Power,
        QValue,
        ScanTime,
        ContinueMode,
        Buzzer,
        Hopping,
        Session,
        Command,
        Timer,
        SetPower,
    }

    /// <summary>
    /// Used as bit flags: Handling is 1, Inventorying 2, and All is their union, 3, which
    /// UnSetReaderState uses to clear both.
    /// </summary>
    public enum ReaderState
    {
        None = 0,
        Handling = 1,
        Inventorying = 2,
        All = 3,
    }

    public enum TagType
    {
        ISO18000_6B,
        ISO18000_6C_GEN2
    }
}
