using System.Security.Cryptography;
using System.Text;

namespace ValreTra.Bus.Security;

/// <summary>
/// Das Gerätezertifikat für die sichere Inbetriebnahme (ETS Pairing).
///
/// Bildung: 6 Byte Seriennummer + 16 Byte FDSK = 22 Byte, mit angehängter
/// CRC-4 Base32-kodiert (RFC 4648) zu 36 Zeichen.
/// </summary>
public static class DeviceCertificate
{
    public const int SerialLength = 6; /* 12 Hex-Zeichen */
    public const int FdskLength = 16; /* 32 Hex-Zeichen */
    public const int RawLength = 36;

    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567"; /* RFC 4648 */

    /// <summary>Kryptografisch zufälliger FDSK.</summary>
    public static byte[] CreateFdsk() => RandomNumberGenerator.GetBytes(FdskLength);

    /// <summary>Die 36 nutzbaren Zeichen (A–Z, 2–7), rein ohne Bindestriche.</summary>
    public static string Raw(ReadOnlySpan<byte> serial, ReadOnlySpan<byte> fdsk)
    {
        if (serial.Length != SerialLength) throw new ArgumentException($"Seriennummer muss {SerialLength} Byte haben.", nameof(serial));
        if (fdsk.Length != FdskLength) throw new ArgumentException($"FDSK muss {FdskLength} Byte haben.", nameof(fdsk));

        // 6 serial plus 16 FDSK bytes give 22 bytes, 176 bits, before the 4 checksum bits.
        Span<byte> data = stackalloc byte[SerialLength + FdskLength];
        serial.CopyTo(data);
        fdsk.CopyTo(data[SerialLength..]);
        return Base32Encode(data, Crc4(data));
    }

    /// <summary>Sechser-Gruppen mit Bindestrich: XXXXXX-XXXXXX-XXXXXX-XXXXXX-XXXXXX-XXXXXX.</summary>
    public static string Grouped(ReadOnlySpan<byte> serial, ReadOnlySpan<byte> fdsk) =>
        Group(Raw(serial, fdsk));

    public static string Group(string raw)
    {
        // Capacity allows one hyphen per six characters; 36 characters become six groups with five
        // hyphens.
        var sb = new StringBuilder(raw.Length + raw.Length / 6);
        for (var i = 0; i < raw.Length; i++)
        {
            if (i > 0 && i % 6 == 0) sb.Append('-');
            sb.Append(raw[i]);
        }
        return sb.ToString();
    }

    /// <summary>Liest ein Zertifikat — mit oder ohne Bindestriche/Leerzeichen, Groß- oder Kleinschreibung — und prüft die Prüfsumme.</summary>
    public static bool TryParse(string certificate, out byte[] serial, out byte[] fdsk)
    {
        serial = Array.Empty<byte>();
        fdsk = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(certificate)) return false;

        var sb = new StringBuilder(RawLength);
        foreach (var c in certificate)
        {
            // Spaces and hyphens are skipped anywhere, so grouping is not checked, only the 36
            // remaining characters.
            if (c is ' ' or '-') continue;
            var wert = Alphabet.IndexOf(char.ToUpperInvariant(c));
            if (wert < 0) return false;
            // Lower-case input is stored upper-case so decoding sees only alphabet characters.
            sb.Append(Alphabet[wert]);
        }
        if (sb.Length != RawLength) return false;

        var decoded = Base32Decode(sb.ToString(), out var crc);
        // Only 4 bits of check, so about one in sixteen mistyped certificates still passes.
        if (crc != Crc4(decoded)) return false; /* vertippt */

        serial = decoded[..SerialLength];
        fdsk = decoded[SerialLength..];
        return true;
    }

    /// <summary>CRC-4, ITU: Polynom 0x3, Anfangswert 0, Byte für Byte, MSB zuerst.</summary>
    private static byte Crc4(ReadOnlySpan<byte> data)
    {
        var rem = 0;
        foreach (var b in data)
            for (var i = 7; i >= 0; i--)
            {
                var bit = (b >> i) & 1;
                var feedback = (rem >> 3) & 1;
                // The remainder stays within 4 bits; the feedback from the top bit, XORed with the
                // input bit, decides whether the polynomial is applied.
                rem = (rem << 1) & 0xF;
                if ((bit ^ feedback) != 0) rem ^= 0x3;
            }
        return (byte)rem;
    }

    private static string Base32Encode(ReadOnlySpan<byte> data, byte crc4)
    {
        var sb = new StringBuilder(RawLength);
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                sb.Append(Alphabet[(buffer >> bits) & 0x1F]);
            }
        }
        /* Am Ende die 4 Bit der Prüfsumme anhängen — die 176 Bit der Daten
           lassen 1 Bit Rest, zusammen ergibt das das letzte Zeichen. */
        buffer = (buffer << 4) | (crc4 & 0x0F);
        // After the data, 1 bit is left in the buffer; with 4 CRC bits that is exactly 5, so the
        // final character holds both.
        bits += 4;
        sb.Append(Alphabet[(buffer >> (bits - 5)) & 0x1F]);
        return sb.ToString();
    }

    private static byte[] Base32Decode(string text, out byte crc4)
    {
        var outp = new byte[SerialLength + FdskLength];
        int buffer = 0, bits = 0, count = 0;
        foreach (var c in text)
        {
            buffer = (buffer << 5) | Alphabet.IndexOf(c);
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                // 36 characters carry 180 bits; 22 bytes take 176, and the count guard stops any
                // extra byte being written.
                if (count < outp.Length) outp[count++] = (byte)((buffer >> bits) & 0xFF);
            }
        }
        // The low four bits of the buffer are the trailing checksum; the bit above them belongs to
        // the last data byte.
        crc4 = (byte)(buffer & 0x0F);  /* die am Ende angehängten Bit */
        return outp;
    }

    /// <summary>Seriennummer als Hex, z. B. 454E1201D074.</summary>
    public static string FormatSerial(ReadOnlySpan<byte> serial) => Convert.ToHexString(serial);

    /// <summary>FDSK als Hex in Vierer-Gruppen, z. B. 3FA7 62BF 88FD BF12 B12B 19EA 6578 A860.</summary>
    public static string FormatFdsk(ReadOnlySpan<byte> fdsk)
    {
        var hex = Convert.ToHexString(fdsk);
        var sb = new StringBuilder(hex.Length + hex.Length / 4);
        for (var i = 0; i < hex.Length; i++)
        {
            if (i > 0 && i % 4 == 0) sb.Append(' ');
            sb.Append(hex[i]);
        }
        return sb.ToString();
    }
}
