namespace ValreTra.Bus.Cemi;

/// <summary>
/// A KNX bus telegram, decoded from or about to be sent as a cEMI frame.
/// </summary>
public sealed record Telegram(
    KnxAddress Source,
    KnxAddress Destination,
    bool IsGroupAddress,
    Apci Apci,
    byte[] Payload,
    TransportControl Transport = TransportControl.DataGroup,
    byte Sequence = 0,
    int RawApci = 0,
    byte[]? Apdu = null,
    bool ForceDataOctet = false,
    byte Ctrl2 = 0x60,
    byte RawTpci = 0)
{
    /// <summary>True for numbered-control / unnumbered-control telegrams (connect/disconnect/ack/nak,
    /// not data).</summary>
    public bool IsTransportControl => Transport is TransportControl.Connect or TransportControl.Disconnect
        or TransportControl.Ack or TransportControl.Nak;
}

/// <summary>
/// Decode derives this from the TPCI octet and Encode turns it back into one.
/// </summary>
public enum TransportControl
{
    /// <summary>
    /// Unnumbered data with TPCI 0x00, sequence ignored.
    /// </summary>
    DataGroup,
    /// <summary>
    /// Numbered data, where TPCI 0x40 is combined with the sequence.
    /// </summary>
    DataConnected,
    Connect,
    Disconnect,
    /// <summary>
    /// Numbered control; the low TPCI bits are 10 for Ack and 11 for Nak.
    /// </summary>
    Ack,
    Nak,
}
