/*
 * Provides the AES-CCM building blocks for secured telegrams, as static helpers with no shared
 * state. BuildB0 and BuildCtr0 lay out the first MAC block and the first counter block from a
 * six-byte nonce and the two addresses. Mac chains single ECB encryptions into a CBC-MAC, and
 * Crypt XORs a CTR keystream over both the MAC and the data. To send, a caller computes Mac over
 * the plaintext and then runs Crypt. To receive, Crypt runs first and Mac is recomputed over the
 * recovered plaintext for comparison. The SCF helpers pack and read one control byte, and the
 * UInt48 helpers convert the sequence number that serves as the nonce.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace ValreTra.Bus.Security;

/// <summary>
/// Data Secure: Bausteine für AES-CCM (CBC-MAC und CTR-Modus).
/// </summary>
public static class DataSecurity
{
    public const int MacLength = 4;

    public const int ServiceData = 0b000;
    public const int ServiceSyncRequest = 0b010;
    public const int ServiceSyncResponse = 0b011;

    public const int AlgorithmAuthenticationOnly = 0b0000;
    public const int AlgorithmAuthenticationAndConfidentiality = 0b0001;

    /// <summary>
    /// Bit layout of the SCF byte: bit 7 is tool access, bits 4 to 6 are the algorithm and bits 0
    /// to 2 are the service.
    /// </summary>
    public static bool ToolAccess(byte scf) => (scf & 0x80) != 0;
    public static int ServiceType(byte scf) => scf & 0b111;
    public static int Algorithm(byte scf) => (scf >> 4) & 0b111;

    /// <summary>
    /// Algorithm and service are masked to three bits before shifting. Example: toolAccess true,
    /// algorithm 1, service 0 gives 0x80 | 0x10 = 0x90.
    /// </summary>
    public static byte BuildScf(bool toolAccess, int algorithm, int service, bool systemBroadcast = false) =>
        (byte)((toolAccess ? 0x80 : 0)
             | ((algorithm & 0b111) << 4)
             | (systemBroadcast ? 0x08 : 0)
             | (service & 0b111));

    /// <summary>
    /// Block 0: Nonce6 | Quelladresse | Zieladresse | 0x00 | CTRL2·0x8F | TPCI | APCI | Länge(2)
    /// </summary>
    public static byte[] BuildB0(
        ReadOnlySpan<byte> nonce6, ushort src, ushort dst, byte ctrl2,
        byte tpci, byte apciOctet, int payloadLength)
    {
        var b0 = new byte[16];
        // The slice throws if the nonce is shorter than six bytes, and any bytes past six are
        // ignored.
        nonce6[..6].CopyTo(b0);
        BinaryPrimitives.WriteUInt16BigEndian(b0.AsSpan(6, 2), src);
        BinaryPrimitives.WriteUInt16BigEndian(b0.AsSpan(8, 2), dst);
        b0[10] = 0x00;
        // Keeps bit 7 and the low nibble and clears bits 4 to 6. Example: 0xE0 becomes 0x80.
        b0[11] = (byte)(ctrl2 & 0x8F);
        b0[12] = tpci;
        b0[13] = apciOctet;
        // Lengths above 65535 are truncated by the ushort cast.
        BinaryPrimitives.WriteUInt16BigEndian(b0.AsSpan(14, 2), (ushort)payloadLength);
        return b0;
    }

    /// <summary>Zähler-Block 0: Nonce6 | Quelladresse | Zieladresse | 0x00 (4) | 0x01 | 0x00</summary>
    public static byte[] BuildCtr0(ReadOnlySpan<byte> nonce6, ushort src, ushort dst)
    {
        var ctr = new byte[16];
        nonce6[..6].CopyTo(ctr);
        BinaryPrimitives.WriteUInt16BigEndian(ctr.AsSpan(6, 2), src);
        BinaryPrimitives.WriteUInt16BigEndian(ctr.AsSpan(8, 2), dst);
        // Bytes 10 to 13 and 15 stay zero from allocation. Byte 15 is the block counter that Crypt
        // increments.
        ctr[14] = 0x01;
        return ctr;
    }

    /// <summary>
    /// AES-CBC-MAC über Block 0, die Länge der Additional Information (2 Byte),
    /// diese und den Klartext, auf volle Blöcke nullgefüllt; von vorn
    /// <paramref name="macLaenge"/> Byte behalten.
    /// </summary>
    public static byte[] Mac(
        byte[] key, byte[] b0, ReadOnlySpan<byte> additionalInformation,
        ReadOnlySpan<byte> plain, int macLaenge = MacLength)
    {
        var laenge = 2 + additionalInformation.Length + plain.Length;
        // One block holds B0, and the rest is rounded up to whole zero-filled blocks. Example: a
        // 1-byte SCF and 3 bytes of plaintext give laenge 6, so puffer is 16 + 16 = 32 bytes.
        var puffer = new byte[16 + (laenge + 15) / 16 * 16];
        b0.CopyTo(puffer, 0);
        BinaryPrimitives.WriteUInt16BigEndian(puffer.AsSpan(16, 2), (ushort)additionalInformation.Length);
        additionalInformation.CopyTo(puffer.AsSpan(18));
        plain.CopyTo(puffer.AsSpan(18 + additionalInformation.Length));

        using var aes = Aes.Create();
        aes.Key = key;
        // ECB without padding encrypts exactly one block per call, and the CBC chaining is done by
        // hand below.
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        using var verschluesseler = aes.CreateEncryptor();

        // The chain starts at all zeros, so the first step encrypts B0 unchanged.
        var kette = new byte[16];
        var block = new byte[16];
        for (var i = 0; i < puffer.Length; i += 16)
        {
            for (var k = 0; k < 16; k++) block[k] = (byte)(kette[k] ^ puffer[i + k]);
            kette = verschluesseler.TransformFinalBlock(block, 0, 16);
        }
        // Keeps the leading bytes of the last cipher block, which is 4 by default.
        return kette[..macLaenge];
    }

    /// <summary>
    /// CTR-Modus mit dem Schlüsselstrom ab Zähler-Block 0. Die ersten
    /// <paramref name="s0FuerMac"/> Byte des Schlüsselstroms gelten für den MAC,
    /// die folgenden für das Datenfeld.
    /// </summary>
    public static (byte[] secureData, byte[] secureMac) Crypt(
        byte[] key, byte[] ctr0, ReadOnlySpan<byte> daten, ReadOnlySpan<byte> mac, int s0FuerMac = MacLength)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        using var verschluesseler = aes.CreateEncryptor();

        // Covers the MAC slot plus the data, rounded up to blocks. Example: 4 + 20 = 24 gives 32
        // bytes, which is two counter blocks.
        var schluessel = new byte[(s0FuerMac + daten.Length + 15) / 16 * 16];
        // Cloned so that incrementing the counter leaves the caller's ctr0 unchanged.
        var zaehler = (byte[])ctr0.Clone();
        for (var i = 0; i < schluessel.Length; i += 16)
        {
            verschluesseler.TransformFinalBlock(zaehler, 0, 16).CopyTo(schluessel, i);
            // Only the last byte counts up, with no carry into byte 14.
            zaehler[15]++;
        }

        var verschluesselterMac = new byte[mac.Length];
        for (var i = 0; i < mac.Length; i++) verschluesselterMac[i] = (byte)(mac[i] ^ schluessel[i]);

        var verschluesselt = new byte[daten.Length];
        // Data uses the keystream after the MAC slot. Because the operation is a plain XOR, the
        // same call both encrypts and decrypts.
        for (var i = 0; i < daten.Length; i++) verschluesselt[i] = (byte)(daten[i] ^ schluessel[s0FuerMac + i]);

        return (verschluesselt, verschluesselterMac);
    }

    /// <summary>Sender-Sequenznummer, 6 Byte Big-Endian.</summary>
    public static ulong ReadUInt48(ReadOnlySpan<byte> b) =>
        ((ulong)b[0] << 40) | ((ulong)b[1] << 32) | ((ulong)b[2] << 24) |
        ((ulong)b[3] << 16) | ((ulong)b[4] << 8) | b[5];

    /// <summary>
    /// Inverse of ReadUInt48. Only the low 48 bits are written. Example: 0x010203040506 becomes 01
    /// 02 03 04 05 06.
    /// </summary>
    public static void WriteUInt48(Span<byte> b, ulong wert)
    {
        b[0] = (byte)(wert >> 40);
        b[1] = (byte)(wert >> 32);
        b[2] = (byte)(wert >> 24);
        b[3] = (byte)(wert >> 16);
        b[4] = (byte)(wert >> 8);
        b[5] = (byte)wert;
    }
}
