/*
 * With "cert SERIALHEX" it builds a device certificate from the serial and a newly created FDSK,
 * prints it and checks that it parses back. Otherwise it decodes a cEMI frame from hex, prints it
 * and prints its re-encoding. Given a 16-byte group key, it also secures the telegram, decodes and
 * unwraps it again, and prints the result. Errors exit with 1, wrong argument counts with 2.
 */
using ValreTra.Bus.Cemi;
using ValreTra.Bus.Security;

// Checked before frame mode, since two arguments would otherwise be taken as FRAMEHEX and
// GROUPKEYHEX.
if (args.Length == 2 && args[0] == "cert")
{
    if (!TryHex(args[1], out var serial) || serial.Length != DeviceCertificate.SerialLength)
        return Fail($"SERIALHEX must be {DeviceCertificate.SerialLength} bytes of hex.");
    var certificate = DeviceCertificate.Grouped(serial, DeviceCertificate.CreateFdsk());
    Console.WriteLine($"certificate {certificate}");
    if (!DeviceCertificate.TryParse(certificate, out var readSerial, out var readFdsk))
        return Fail("the certificate does not read back.");
    Console.WriteLine($"serial      {DeviceCertificate.FormatSerial(readSerial)}");
    Console.WriteLine($"FDSK        {DeviceCertificate.FormatFdsk(readFdsk)}");
    return 0;
}

if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("usage: -- FRAMEHEX [GROUPKEYHEX]  |  -- cert SERIALHEX");
    return 2;
}
if (!TryHex(args[0], out var frame)) return Fail("FRAMEHEX is not hex.");
var telegram = CemiCodec.Decode(frame, out var messageCode);
if (telegram is null) return Fail("the frame is too short to be a cEMI frame.");
Print(messageCode, telegram);
Console.WriteLine($"encoded     {Convert.ToHexString(CemiCodec.Encode(messageCode, telegram))}");

if (args.Length == 2)
{
    if (!TryHex(args[1], out var key) || key.Length != 16) return Fail("GROUPKEYHEX must be 16 bytes of hex.");
    var security = new GroupSecurity();
    security.Replace([(telegram.Destination.Raw, key)]);
    var secured = CemiCodec.Encode(messageCode, security.Wrap(telegram));
    Console.WriteLine($"secured     {Convert.ToHexString(secured)}");
    // The secured bytes are decoded again before unwrapping, so the round trip also exercises
    // Encode and Decode.
    var unwrapped = security.Unwrap(CemiCodec.Decode(secured, out _)!);
    if (unwrapped is null) return Fail("the secured frame does not unwrap.");
    Console.Write("unwrapped   ");
    Print(messageCode, unwrapped);
}
return 0;

static void Print(byte messageCode, Telegram t)
{
    var destination = t.IsGroupAddress ? t.Destination.ToGroup3() : t.Destination.ToIndividual();
    Console.WriteLine($"message code 0x{messageCode:X2}, {t.Source.ToIndividual()} -> {destination}, " +
                      $"{t.Apci}, payload {Convert.ToHexString(t.Payload)}, {t.Transport}, sequence {t.Sequence}");
}

static bool TryHex(string text, out byte[] bytes)
{
    // Spaces are stripped first, so "11 22" and "1122" both parse. An odd length or a non-hex
    // character makes FromHexString throw FormatException, which gives false and an empty array.
    try { bytes = Convert.FromHexString(text.Replace(" ", "")); return true; }
    catch (FormatException) { bytes = []; return false; }
}

static int Fail(string message)
{
    Console.Error.WriteLine(message);
    return 1;
}
