/*
 * Checks the bus layer with fixed frames and inputs: cEMI decoding and encoding, KNX address
 * formats, group data security, device certificate strings, interface identity and tunnel sequence
 * numbers. Round-trip cases rebuild each frame from the decoded Telegram and the message code
 * returned with it. The security tests pair a sender and a receiver GroupSecurity built by
 * SecuredWrite, so wrapping and unwrapping use the same key table.
 */
using System.Net;
using ValreTra.Bus.Cemi;
using ValreTra.Bus.Security;
using ValreTra.Bus.Server;

namespace Program.Tests;

public sealed class BusTests
{
    private static readonly byte[] Key = Convert.FromHexString("000102030405060708090A0B0C0D0E0F");

    /// <summary>
    /// Applies the null-forgiving operator because these frames must decode. Tests that expect null
    /// call CemiCodec directly.
    /// </summary>
    private static Telegram Decode(string hex, out byte code) =>
        CemiCodec.Decode(Convert.FromHexString(hex), out code)!;

    [Theory]
    // compact group write 1.1.5 -> 1/0/10, value 1
    [InlineData("2900BCE01105080A010081", TransportControl.DataGroup, Apci.GroupValueWrite, "01", 0)]
    // group write with data octets, also one octet small enough for the compact form
    [InlineData("2900BCE01105080A03008080FF", TransportControl.DataGroup, Apci.GroupValueWrite, "80FF", 0)]
    [InlineData("2900BCE01105080A02004020", TransportControl.DataGroup, Apci.GroupValueResponse, "20", 0)]
    // connected MemoryRead 1.1.5 -> 1.1.10 with sequence 1
    [InlineData("1100BC601105110A0346010010", TransportControl.DataConnected, Apci.MemoryRead, "0010", 1)]
    // one-octet APDUs: GroupValueRead 1.1.5 -> 1/0/1, connected DeviceDescriptorRead type 0
    [InlineData("1100BCE011050801010000", TransportControl.DataGroup, Apci.GroupValueRead, "00", 0)]
    [InlineData("1100BC601105110A014300", TransportControl.DataConnected, Apci.DeviceDescriptorRead, "00", 0)]
    [InlineData("1100BC601105110A0080", TransportControl.Connect, Apci.Unknown, "", 0)]
    [InlineData("1100BC601105110A0081", TransportControl.Disconnect, Apci.Unknown, "", 0)]
    [InlineData("1100BC601105110A00CE", TransportControl.Ack, Apci.Unknown, "", 3)]
    [InlineData("1100BC601105110A00CF", TransportControl.Nak, Apci.Unknown, "", 3)]
    public void Decode_then_encode_gives_the_frame_back(string hex, TransportControl transport, Apci apci,
        string payload, byte sequence)
    {
        var t = Decode(hex, out var code);

        Assert.Equal((transport, apci, payload, sequence), (t.Transport, t.Apci, Convert.ToHexString(t.Payload), t.Sequence));
        Assert.Equal("1.1.5", t.Source.ToIndividual());
        // Encoding the decoded telegram with the returned message code must give back the exact
        // input octets.
        Assert.Equal(hex, Convert.ToHexString(CemiCodec.Encode(code, t)));
    }

    [Theory]
    [InlineData(0x1, 0xFD, Apci.MemoryExtendedRead)]
    [InlineData(0x1, 0xC8, Apci.SystemNetworkParameterRead)]
    [InlineData(0x2, 0xC7, Apci.FunctionPropertyCommand)]
    [InlineData(0x1, 0xD4, Apci.FunctionPropertyExtCommand)]
    [InlineData(0x3, 0xD5, Apci.PropertyValueRead)]
    [InlineData(0x3, 0x80, Apci.Restart)]
    [InlineData(0x3, 0xFF, Apci.Unknown)]
    public void Exact_ten_bit_apcis_beat_the_compact_codes(int tpciLow, int apciOctet, Apci expected)
    {
        // The two low bits of the TPCI octet plus the following octet form the ten-bit APCI. For
        // example, 0x3 and 0xFF give 0x3FF, which matches no service and stays Unknown.
        var frame = new byte[] { 0x11, 0, 0xBC, 0x60, 0x11, 0x05, 0x11, 0x0A, 1, (byte)tpciLow, (byte)apciOctet };
        Assert.Equal(expected, CemiCodec.Decode(frame, out _)!.Apci);
    }

    [Fact]
    public void Short_and_truncated_frames()
    {
        Assert.Null(CemiCodec.Decode(Convert.FromHexString("2900BCE0110508"), out _));
        // add-info of 4 octets pushes the header past the end
        Assert.Null(CemiCodec.Decode(Convert.FromHexString("2904BCE01105080A0100"), out _));
        // When the declared data length runs past the end of the frame, the frame still decodes:
        // the message code is kept, while the APCI is Unknown and the payload empty.
        var truncated = Decode("2900BCE01105080A050080", out var code);
        Assert.Equal(0x29, code);
        Assert.Equal(Apci.Unknown, truncated.Apci);
        Assert.Empty(truncated.Payload);
    }

    [Fact]
    public void Addresses_format_and_parse()
    {
        // Three-level group addresses split the 16 bits 5/3/8. For 0x080A that gives 1/0/10.
        // Individual addresses split them 4/4/8, so 0x1105 gives 1.1.5.
        Assert.Equal("1/0/10", new KnxAddress(0x080A).ToGroup3());
        Assert.Equal("31/7/255", new KnxAddress(0xFFFF).ToGroup3());
        Assert.Equal(0x080A, KnxAddress.FromGroup3(1, 0, 10).Raw);
        Assert.Equal("15.15.255", new KnxAddress(0xFFFF).ToIndividual());
        Assert.Equal(0x1105, KnxAddress.FromIndividual(1, 1, 5).Raw);

        Assert.True(KnxAddress.TryParseIndividual("1.1.5", out var a));
        Assert.Equal(0x1105, a.Raw);
        // Each part is range-checked (area and line up to 15, device up to 255), and exactly three
        // numeric parts are needed.
        foreach (var bad in new[] { "16.0.1", "1.16.1", "1.1.256", "1.1", "1.1.1.1", "a.1.1", "-1.0.0", "" })
            Assert.False(KnxAddress.TryParseIndividual(bad, out _), bad);
    }

    private static (GroupSecurity Sender, GroupSecurity Receiver, Telegram Plain, byte[] Secured) SecuredWrite()
    {
        var sender = new GroupSecurity();
        var receiver = new GroupSecurity();
        sender.Replace([(0x080A, Key)]);
        receiver.Replace([(0x080A, Key), (0x0801, new byte[15])]);
        var plain = Decode("2900BCE01105080A03008080FF", out _);
        // The sender and receiver use the same key for 1/0/10. The secured bytes are the wrapped
        // telegram encoded with the same message code as the plain frame.
        return (sender, receiver, plain, CemiCodec.Encode(0x29, sender.Wrap(plain)));
    }

    [Fact]
    public void Group_security_wraps_and_unwraps_a_telegram()
    {
        var (_, receiver, plain, secured) = SecuredWrite();
        var wire = CemiCodec.Decode(secured, out _)!;
        Assert.Equal(Apci.SecureService, wire.Apci);
        // The plain APDU octets must not show through unencrypted in the secured frame.
        Assert.NotEqual(Convert.FromHexString("008080FF"), secured[18..22]);

        var back = receiver.Unwrap(wire)!;
        Assert.Equal(Convert.ToHexString(CemiCodec.Encode(0x29, plain)), Convert.ToHexString(CemiCodec.Encode(0x29, back)));
        Assert.Equal(1, receiver.Count);
    }

    [Fact]
    public void Group_security_rejects_changed_replayed_unknown_and_non_data_telegrams()
    {
        var (_, receiver, _, secured) = SecuredWrite();
        var changed = (byte[])secured.Clone();
        // Flipping one bit five octets from the end makes Unwrap fail. The untouched frame is
        // still accepted afterwards, so a rejected frame does not use up the replay state; sending
        // the same frame again is refused.
        changed[^5] ^= 0x01;
        Assert.Null(receiver.Unwrap(CemiCodec.Decode(changed, out _)!));
        Assert.NotNull(receiver.Unwrap(CemiCodec.Decode(secured, out _)!));
        Assert.Null(receiver.Unwrap(CemiCodec.Decode(secured, out _)!));

        // A receiver with no keys cannot unwrap anything.
        Assert.Null(new GroupSecurity().Unwrap(CemiCodec.Decode(SecuredWrite().Secured, out _)!));

        var sync = SecuredWrite().Secured;
        // Overwriting the security control field with a sync-request service makes Unwrap refuse
        // the frame, because only the data service is unwrapped.
        sync[11] = DataSecurity.BuildScf(false, DataSecurity.AlgorithmAuthenticationAndConfidentiality,
            DataSecurity.ServiceSyncRequest);
        Assert.Null(receiver.Unwrap(CemiCodec.Decode(sync, out _)!));
    }

    [Fact]
    public void Group_security_passes_other_telegrams_unchanged()
    {
        var (sender, receiver, plain, _) = SecuredWrite();
        // Telegrams needing no security come back as the same instance, not as a copy: plain ones
        // on unwrap, and on wrap individually addressed ones or ones for a group without a key.
        Assert.Same(plain, receiver.Unwrap(plain));
        var individual = Decode("1100BC601105110A0346010010", out _);
        Assert.Same(individual, sender.Wrap(individual));
        var otherGroup = plain with { Destination = KnxAddress.FromGroup3(1, 0, 11) };
        Assert.Same(otherGroup, sender.Wrap(otherGroup));
    }

    [Fact]
    public void Device_certificate_reads_back_its_serial_and_fdsk()
    {
        var serial = Convert.FromHexString("00FA12345678");
        var fdsk = Convert.FromHexString("3FA762BF88FDBF12B12B19EA6578A860");
        var raw = DeviceCertificate.Raw(serial, fdsk);
        var grouped = DeviceCertificate.Grouped(serial, fdsk);

        Assert.Equal(DeviceCertificate.RawLength, raw.Length);
        // The grouped form is six blocks of six base32 characters joined by hyphens. Removing the
        // hyphens gives the raw form.
        Assert.Matches("^([A-Z2-7]{6}-){5}[A-Z2-7]{6}$", grouped);
        Assert.Equal(raw, grouped.Replace("-", ""));
        // Parsing accepts the raw form, the grouped form, and lower case with spaces in place of
        // hyphens.
        foreach (var form in new[] { raw, grouped, grouped.ToLowerInvariant().Replace('-', ' ') })
        {
            Assert.True(DeviceCertificate.TryParse(form, out var s, out var f), form);
            Assert.Equal("00FA12345678", DeviceCertificate.FormatSerial(s));
            Assert.Equal("3FA7 62BF 88FD BF12 B12B 19EA 6578 A860", DeviceCertificate.FormatFdsk(f));
        }

        // Changing one character, dropping one, or adding a character outside the base32 alphabet
        // must each fail, so TryParse checks more than the alphabet and the length.
        var mistyped = (raw[0] == 'A' ? "B" : "A") + raw[1..];
        Assert.False(DeviceCertificate.TryParse(mistyped, out _, out _));
        Assert.False(DeviceCertificate.TryParse(raw[1..], out _, out _));
        Assert.False(DeviceCertificate.TryParse(raw[1..] + "1", out _, out _));
        Assert.False(DeviceCertificate.TryParse(" ", out _, out _));
        // Raw throws when the serial or the FDSK is one octet short.
        Assert.Throws<ArgumentException>(() => DeviceCertificate.Raw(serial[1..], fdsk));
        Assert.Throws<ArgumentException>(() => DeviceCertificate.Raw(serial, fdsk[1..]));
    }

    [Fact]
    public void Interface_identity_and_tunnel_sequence()
    {
        var iface = new KnxInterfaceInfo("IP 1", 0x11FE, 2);
        Assert.Equal("4B4E5811FE02", Convert.ToHexString(iface.Serial()));
        Assert.Equal("02004B4E02FE", Convert.ToHexString(iface.Mac()));
        // With individual address 0x11FE the first tunnel address is 0x11FF. When the interface
        // itself holds 0x11FF, it is 0x11FE instead.
        Assert.Equal(0x11FF, iface.FirstTunnelAddress());
        Assert.Equal(0x11FE, (iface with { IndividualAddress = 0x11FF }).FirstTunnelAddress());

        var endpoint = new IPEndPoint(IPAddress.Loopback, 3671);
        var session = new TunnelingSession(1, endpoint, endpoint, _ => { });
        // 258 calls show that the outgoing sequence starts at 0 and wraps from 255 back to 0.
        var sequence = Enumerable.Range(0, 258).Select(_ => session.NextOutgoingSequence()).ToArray();
        Assert.Equal(new byte[] { 0, 1, 2 }, sequence[..3]);
        Assert.Equal(new byte[] { 255, 0, 1 }, sequence[255..]);
    }
}
