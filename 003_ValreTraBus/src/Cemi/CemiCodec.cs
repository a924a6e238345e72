using System.Buffers.Binary;

namespace ValreTra.Bus.Cemi;

/// <summary>Encodes/decodes cEMI frames as carried in KNXnet/IP tunnel/routing bodies.</summary>
public static class CemiCodec
{
    public const byte MessageCodeLDataReq = 0x11;
    public const byte MessageCodeLDataCon = 0x2E;
    public const byte MessageCodeLDataInd = 0x29;

    /// <summary>Parse a cEMI frame into a <see cref="Telegram"/> (or null if it's too short).</summary>
    /// <param name="messageCode">Out: the cEMI message code (L_Data.req/.ind/.con or other).</param>
    public static Telegram? Decode(ReadOnlySpan<byte> frame, out byte messageCode)
    {
        messageCode = 0;
        if (frame.Length < 8) return null;

        messageCode = frame[0];
        int addInfoLen = frame[1];
        int ctrlOffset = 2 + addInfoLen;
        // Add-info is variable-length, so every later offset is relative to ctrlOffset. Ctrl1 at
        // ctrlOffset is read past and never decoded.
        if (frame.Length < ctrlOffset + 8) return null; // ctrl1,ctrl2 + src(2)+dst(2)+npdu_len + tpci/apci

        byte ctrl2 = frame[ctrlOffset + 1];
        var src = new KnxAddress(BinaryPrimitives.ReadUInt16BigEndian(frame.Slice(ctrlOffset + 2, 2)));
        var dst = new KnxAddress(BinaryPrimitives.ReadUInt16BigEndian(frame.Slice(ctrlOffset + 4, 2)));
        byte npduLen = frame[ctrlOffset + 6];
        byte tpci = frame[ctrlOffset + 7];
        // Bit 7 of ctrl2 marks the destination as a group address. Encode writes the same bit.
        var group = (ctrl2 & 0x80) != 0;

        // The top two TPCI bits select data or control, and numbered or unnumbered.
        switch (tpci & 0xC0)
        {
            case 0x80: // Unnumbered control data
                {
                    // Only 0x81 means Disconnect. Every other unnumbered control octet, 0x80
                    // included, decodes as Connect.
                    var tc = tpci switch
                    {
                        0x81 => TransportControl.Disconnect,
                        _ => TransportControl.Connect,
                    };
                    return ControlOnly(tc, 0, src, dst, group);
                }
            case 0xC0: // Numbered control data (ACK/NAK)
                {
                    // TPCI bits 5..2 hold the 4-bit sequence number. For example, 0xC6 gives seq 1
                    // and Ack.
                    byte seq = (byte)((tpci >> 2) & 0x0F);
                    return ControlOnly((tpci & 0x03) == 0x03 ? TransportControl.Nak : TransportControl.Ack, seq, src, dst, group);
                }
            default: // Numbered data (0x40) or unnumbered data (0x00)
                {
                    // The 0x00 branch and any non-0x40 value land here as group data.
                    var tc = (tpci & 0xC0) == 0x40 ? TransportControl.DataConnected : TransportControl.DataGroup;
                    byte seq = (byte)((tpci >> 2) & 0x0F);

                    int apduStart = ctrlOffset + 8;
                    // An empty or truncated APDU still yields a telegram, with Apci.Unknown and no
                    // payload or APDU bytes, rather than null.
                    if (npduLen == 0 || frame.Length < apduStart + npduLen)
                        return new Telegram(src, dst, group, Apci.Unknown, [], tc, seq, 0, [], false, 0x60, 0);

                    var apdu = frame.Slice(apduStart, npduLen).ToArray();
                    // The 10-bit APCI is the low two TPCI bits followed by the first APDU octet.
                    // For example, tpci 0x00 and apdu[0] 0x81 give 0x081, which is
                    // GroupValueWrite.
                    int rawApci = ((tpci & 0x03) << 8) | apdu[0];
                    var apci = Classify(rawApci);
                    // A one-octet APDU carries its value in the low 6 bits of the APCI octet (0x81
                    // gives payload [0x01]). Longer APDUs carry it in the octets after that.
                    var payload = npduLen <= 1 ? new[] { (byte)(apdu[0] & 0x3F) } : apdu.AsSpan(1).ToArray();
                    return new Telegram(src, dst, group, apci, payload, tc, seq, rawApci, apdu, npduLen > 1, ctrl2, tpci);
                }
        }
    }

    /// <summary>
    /// Exact 10-bit matches take precedence. Only after them are the top 4 bits treated as a
    /// compact service code whose low 6 bits hold data.
    /// </summary>
    internal static Apci Classify(int rawApci)
    {
        switch (rawApci)
        {
            // Extended memory services
            case 0x1FB: return Apci.MemoryExtendedWrite;
            case 0x1FC: return Apci.MemoryExtendedWriteResponse;
            case 0x1FD: return Apci.MemoryExtendedRead;
            case 0x1FE: return Apci.MemoryExtendedReadResponse;

            // Specific APCI values (10-bit numbers >= 0x100)
            case 0x1C8: return Apci.SystemNetworkParameterRead;
            case 0x1C9: return Apci.SystemNetworkParameterResponse;
            case 0x1CA: return Apci.SystemNetworkParameterWrite;
            case 0x2C7: return Apci.FunctionPropertyCommand;
            case 0x2C8: return Apci.FunctionPropertyStateRead;
            case 0x2C9: return Apci.FunctionPropertyStateResponse;
            case 0x1CC: return Apci.PropertyExtValueRead;
            case 0x1CD: return Apci.PropertyExtValueResponse;
            case 0x1CE: return Apci.PropertyExtValueWriteCon;
            case 0x1CF: return Apci.PropertyExtValueWriteConResponse;
            case 0x1D0: return Apci.PropertyExtValueWriteUnCon;
            case 0x1D2: return Apci.PropertyExtDescriptionRead;
            case 0x1D3: return Apci.PropertyExtDescriptionResponse;
            case 0x1D4: return Apci.FunctionPropertyExtCommand;
            case 0x1D5: return Apci.FunctionPropertyExtStateRead;
            case 0x1D6: return Apci.FunctionPropertyExtStateResponse;
        }
        // Compact service codes (4-bit)
        int code4 = (rawApci >> 6) & 0x0F;
        // Codes 0..0x0A map to the enum value code << 6, which is the same shifted form used in
        // the Apci declarations.
        if (code4 <= 0x0A) return (Apci)(code4 << 6);
        if (code4 == 0x0C) return Apci.DeviceDescriptorRead;
        if (code4 == 0x0D) return Apci.DeviceDescriptorResponse;
        if (code4 == 0x0E) return Apci.Restart;
        // This is reached only for codes 0x0B and 0x0F. Values outside the enum become Unknown.
        return Enum.IsDefined(typeof(Apci), rawApci) ? (Apci)rawApci : Apci.Unknown;
    }

    /// <summary>Encode a cEMI frame (host-to-bus or bus-to-host) for the given message code.</summary>
    public static byte[] Encode(byte messageCode, Telegram t)
    {
        byte tpciOctet;      // TPDU-control + sequence
        byte[] apduBytes;    // full APDU (including APCI)

        switch (t.Transport)
        {
            case TransportControl.Connect:
                tpciOctet = 0x80; apduBytes = Array.Empty<byte>(); break;
            case TransportControl.Disconnect:
                tpciOctet = 0x81; apduBytes = Array.Empty<byte>(); break;
            case TransportControl.Ack:
                tpciOctet = (byte)(0xC2 | (t.Sequence << 2)); apduBytes = Array.Empty<byte>(); break;
            case TransportControl.Nak:
                tpciOctet = (byte)(0xC3 | (t.Sequence << 2)); apduBytes = Array.Empty<byte>(); break;
            default: // data
                {
                    // A non-zero RawApci, as kept from Decode, is re-sent as is, so encoding a
                    // decoded telegram reproduces its 10-bit APCI.
                    var code = t.RawApci != 0 ? (Apci)t.RawApci : t.Apci;
                    int apciHigh = ((int)code >> 8) & 0x03;
                    byte apciLow = (byte)((int)code & 0xFF);

                    // Group write/response values of 6 bits or less, and a telegram Decode read
                    // from a one-octet APDU, are packed into the APCI octet unless ForceDataOctet
                    // asks for a separate data octet.
                    if ((t.Apci is Apci.GroupValueWrite or Apci.GroupValueResponse || t.Apdu is { Length: 1 })
                        && t.Payload.Length == 1 && t.Payload[0] <= 0x3F && !t.ForceDataOctet)
                    {
                        apduBytes = [(byte)(apciLow | (t.Payload[0] & 0x3F))];
                    }
                    else
                    {
                        apduBytes = new byte[1 + t.Payload.Length];
                        apduBytes[0] = apciLow;
                        t.Payload.CopyTo(apduBytes, 1);
                    }

                    // Only connected data carries the 0x40 flag and a sequence number. Group data
                    // uses 0x00.
                    byte transportBits = t.Transport == TransportControl.DataConnected
                        ? (byte)(0x40 | (t.Sequence << 2)) : (byte)0x00;
                    // The high two APCI bits share the TPCI octet with the transport bits.
                    tpciOctet = (byte)(transportBits | (apciHigh & 0x03));
                    break;
                }
        }

        // The hop count is always 6 on encode. Ctrl2 from the telegram is not used.
        var ctrl2 = (byte)((t.IsGroupAddress ? 0x80 : 0x00) | 0x60); // group/individual | hop count 6
        // The total is 2 header octets, then ctrl1, ctrl2, src(2), dst(2), length and TPCI, then
        // the APDU. A connect frame is 10 bytes.
        var buf = new byte[2 + 8 + apduBytes.Length]; // +2 for cEMI header (msgcode, add-info)
        buf[0] = messageCode;
        buf[1] = 0x00;                       // add-info length
        buf[2] = 0xBC;                       // ctrl1 = standard frame, broadcast, priority low
        buf[3] = ctrl2;
        BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(4, 2), t.Source.Raw);
        BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(6, 2), t.Destination.Raw);
        // The length octet counts the APDU octets after TPCI. Control frames write 0.
        buf[8] = (byte)apduBytes.Length;
        buf[9] = tpciOctet;
        if (apduBytes.Length > 0) apduBytes.CopyTo(buf, 10);
        return buf;
    }

    /// <summary>
    /// Control telegrams have no APCI, payload or APDU, and RawApci is 0 so that Encode follows the
    /// Transport switch.
    /// </summary>
    private static Telegram ControlOnly(TransportControl tc, byte sequence, KnxAddress src, KnxAddress dst, bool group) =>
        new(src, dst, group, Apci.Unknown, [], tc, sequence, 0, [], false, 0x60, 0);
}
