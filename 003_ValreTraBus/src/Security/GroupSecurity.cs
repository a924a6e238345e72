using System.Collections.Concurrent;
using System.Linq;
using ValreTra.Bus.Cemi;

namespace ValreTra.Bus.Security;

/// <summary>
/// Data Secure für Gruppenadressen (AN158). Verschlüsselt und entschlüsselt
/// GroupValueWrite/-Read/-Response mit den Gruppenschlüsseln, die die ETS beim
/// sicheren Laden in die Schnittstelle bringt.
/// </summary>
public sealed class GroupSecurity
{
    /// <summary>
    /// Keys per group address; only 16-byte keys are ever stored here.
    /// </summary>
    private readonly ConcurrentDictionary<ushort, byte[]> _schluessel = new();
    /// <summary>
    /// Highest accepted sequence number per source address for replay rejection; it is kept across
    /// Replace and Clear.
    /// </summary>
    private readonly ConcurrentDictionary<ushort, ulong> _letzteEmpfangen = new();
    private long _letzteSequenz;
    private readonly object _sequenzSperre = new();

    /// <summary>Die Epoche der Zeitstempel-Sequenznummer (5.1.2018 UTC).</summary>
    private static readonly DateTime Epoche = new DateTime(2018, 1, 5, 0, 0, 0, DateTimeKind.Utc);

    public event Action<string>? Log;

    public int Count => _schluessel.Count;
    public IReadOnlyCollection<ushort> SecureAddresses => _schluessel.Keys.ToArray();

    public void Clear() => _schluessel.Clear();

    public void Replace(IEnumerable<(ushort Ga, byte[] Key)> eintraege)
    {
        // Entries that are null or not 16 bytes long are dropped without error, and the old table
        // is always cleared first.
        _schluessel.Clear();
        foreach (var (ga, schluessel) in eintraege)
            if (schluessel != null && schluessel.Length == 16) _schluessel[ga] = schluessel;
    }

    public bool IsSecure(ushort ga) => _schluessel.ContainsKey(ga);

    /// <summary>
    /// Gruppentelegramm → verschlüsseltes Gruppentelegramm (Secure Service).
    /// Ohne Schlüssel für die Zieladresse unverändert.
    /// </summary>
    public Telegram Wrap(Telegram klar)
    {
        // Already secured telegrams pass through, so wrapping twice has no effect.
        if (!klar.IsGroupAddress || klar.Apci == Apci.SecureService) return klar;
        if (!_schluessel.TryGetValue(klar.Destination.Raw, out var key)) return klar;

        // Skips the nine cEMI header bytes before the APCI, leaving APCI plus data.
        var apdu = CemiCodec.Encode(CemiCodec.MessageCodeLDataInd, klar)[9..]; /* APCI + Daten */
        var nonce = new byte[6];
        DataSecurity.WriteUInt48(nonce, NaechsteSequenz());

        ushort src = klar.Source.Raw, dst = klar.Destination.Raw;
        var scf = DataSecurity.BuildScf(false, DataSecurity.AlgorithmAuthenticationAndConfidentiality, DataSecurity.ServiceData);
        // The B0 block uses the CTRL2, TPCI and APCI values set on the returned telegram; the
        // receiver rebuilds B0 from those fields, so they must stay equal.
        var b0 = DataSecurity.BuildB0(nonce, src, dst, 0xE0, 0x03, 0xF1, apdu.Length);
        var mac = DataSecurity.Mac(key, b0, [scf], apdu);
        var ctr = DataSecurity.BuildCtr0(nonce, src, dst);
        // Encrypt-then-send order matters: the MAC is computed over the plaintext APDU first, and
        // only then are MAC and data encrypted with the counter keystream.
        var (verschluesselt, verschluesselterMac) = DataSecurity.Crypt(key, ctr, apdu, mac);

        /* Secure-Daten: SCF | Senderseriennummer(6) | Datenfeld | Daten-MAC(4) */
        var secure = new byte[1 + 6 + verschluesselt.Length + DataSecurity.MacLength];
        secure[0] = scf;
        nonce.CopyTo(secure, 1);
        verschluesselt.CopyTo(secure, 7);
        verschluesselterMac.CopyTo(secure, 7 + verschluesselt.Length);
        Log?.Invoke($"[Secure] {klar.Source.ToIndividual()} → {klar.Destination.ToGroup3()}: {klar.Apci} verschluesselt gesendet.");

        /* Als APDU: 0xF1 gefolgt von den Secure-Daten, ohne Daten-Oktett. */
        var secureApdu = new byte[1 + secure.Length];
        secureApdu[0] = 0xF1;
        secure.CopyTo(secureApdu, 1);

        return klar with
        {
            Apci = Apci.SecureService, RawApci = (int)Apci.SecureService, Payload = secure,
            Apdu = secureApdu, ForceDataOctet = false, Transport = TransportControl.DataGroup, Sequence = 0,
            Ctrl2 = 0xE0, RawTpci = 0x03
        };
    }

    /// <summary>
    /// Gesichertes Gruppentelegramm → entschlüsselt. Ein Telegramm ohne
    /// Secure-Dienst oder an keine Gruppenadresse kommt unverändert zurück.
    /// Ohne bekannten Schlüssel, mit falscher Prüfsumme, mit einer schon
    /// gesehenen Sequenznummer oder mit einem anderen Secure-Dienst als Daten null.
    /// </summary>
    /// <remarks>
    /// Der MAC ist der Prüfer — falscher Schlüssel oder gestörtes Telegramm
    /// ergeben eine falsche Prüfsumme. Je Quelladresse muss die Sequenznummer
    /// größer sein als die zuletzt angenommene.
    /// </remarks>
    public Telegram? Unwrap(Telegram sicher)
    {
        if (!sicher.IsGroupAddress || sicher.Apci != Apci.SecureService) return sicher;
        var apdu = sicher.Apdu ?? Array.Empty<byte>();
        // At least APCI octet, SCF, 6 sequence bytes and the 4-byte MAC; an empty data field is
        // allowed here.
        if (apdu.Length < 2 + 6 + DataSecurity.MacLength)
        {
            Log?.Invoke($"[Secure] {sicher.Destination.ToGroup3()}: Secure-APDU zu kurz ({apdu.Length} Byte).");
            return null;
        }

        ushort ga = sicher.Destination.Raw;
        if (!_schluessel.TryGetValue(ga, out var key))
        {
            Log?.Invoke($"[Secure] {sicher.Destination.ToGroup3()}: verschluesseltes Telegramm, aber kein Gruppenschluessel bekannt — verworfen. (Ist die Anlage mit sicherer Inbetriebnahme geladen?)");
            return null;
        }

        var scf = apdu[1];
        if (DataSecurity.ServiceType(scf) != DataSecurity.ServiceData)
        {
            Log?.Invoke($"[Secure] {sicher.Destination.ToGroup3()}: Secure-Dienst {DataSecurity.ServiceType(scf)} auf einer Gruppenadresse — nicht vorgesehen.");
            return null;
        }

        var nonce = apdu.AsSpan(2, 6);
        /* Datenfeld, der MAC liegt am Ende. */
        var secureData = apdu.AsSpan(8, apdu.Length - 8 - DataSecurity.MacLength);
        var secureMac = apdu.AsSpan(apdu.Length - DataSecurity.MacLength);

        var ctr = DataSecurity.BuildCtr0(nonce, sicher.Source.Raw, ga);
        var (klarDaten, klarMac) = DataSecurity.Crypt(key, ctr, secureData, secureMac);

        // With authentication only, the data field is taken as plaintext and the decrypted copy is
        // discarded.
        var plainApdu = DataSecurity.Algorithm(scf) == DataSecurity.AlgorithmAuthenticationAndConfidentiality
            ? klarDaten
            : secureData.ToArray();

        var b0 = DataSecurity.BuildB0(nonce, sicher.Source.Raw, ga, sicher.Ctrl2, sicher.RawTpci,
            apdu[0], plainApdu.Length);
        var berechnet = DataSecurity.Mac(key, b0, [scf], plainApdu);
        // Sequence numbers are checked only after the MAC passes, so forged telegrams cannot move
        // the replay counter.
        if (!berechnet.AsSpan().SequenceEqual(klarMac))
        {
            Log?.Invoke($"[Secure] {sicher.Destination.ToGroup3()}: falsche Pruefsumme — das Telegramm wurde mit einem anderen Schluessel gesendet. Verworfen.");
            return null;
        }

        if (!SequenzAnnehmen(sicher.Source.Raw, DataSecurity.ReadUInt48(nonce)))
        {
            Log?.Invoke($"[Secure] {sicher.Source.ToIndividual()} → {sicher.Destination.ToGroup3()}: Sequenznummer nicht groesser als die zuletzt empfangene. Verworfen.");
            return null;
        }

        // Drops results with fewer than two APDU bytes; this runs after the sequence number was
        // already accepted.
        if (plainApdu.Length < 2) return null; /* APCI fehlt */

        /* Den entschlüsselten APCI auf das Gruppentelegramm abbilden. */
        var puffer = new byte[10 + plainApdu.Length - 1];
        puffer[0] = CemiCodec.MessageCodeLDataInd; puffer[1] = 0; puffer[2] = 0xBC;
        puffer[3] = sicher.Ctrl2;
        puffer[4] = (byte)(sicher.Source.Raw >> 8); puffer[5] = (byte)sicher.Source.Raw;
        puffer[6] = (byte)(ga >> 8); puffer[7] = (byte)ga;
        puffer[8] = (byte)(plainApdu.Length - 1);
        plainApdu.AsSpan().CopyTo(puffer.AsSpan(9));
        var entschluesselt = CemiCodec.Decode(puffer, out _);
        if (entschluesselt is null)
        {
            Log?.Invoke($"[Secure] {sicher.Destination.ToGroup3()}: entschluesselt, aber nicht lesbar.");
            return null;
        }
        Log?.Invoke($"[Secure] {entschluesselt.Source.ToIndividual()} → {entschluesselt.Destination.ToGroup3()}: {entschluesselt.Apci} entschluesselt empfangen.");
        return entschluesselt;
    }

    /// <summary>
    /// Nimmt die Sequenznummer einer Quelladresse an, wenn sie größer ist
    /// als die zuletzt von dort angenommene.
    /// </summary>
    private bool SequenzAnnehmen(ushort quelle, ulong sequenz)
    {
        // Lock makes the compare and store one step, so two equal sequence numbers racing cannot
        // both be accepted.
        lock (_letzteEmpfangen)
        {
            if (_letzteEmpfangen.TryGetValue(quelle, out var letzte) && sequenz <= letzte) return false;
            _letzteEmpfangen[quelle] = sequenz;
            return true;
        }
    }

    /// <summary>
    /// Streng steigende Sequenznummer: die Millisekunden seit der Epoche,
    /// mindestens aber eins mehr als die zuletzt vergebene.
    /// </summary>
    private ulong NaechsteSequenz()
    {
        // Time-based start means the numbers stay above those from earlier runs, provided the
        // clock does not move backward.
        var zeit = (long)(DateTime.UtcNow - Epoche).TotalMilliseconds;
        // The lock makes the increment and the jump to the clock one step, so two threads in the
        // same millisecond never hand out the same number.
        lock (_sequenzSperre)
        {
            var vorher = Interlocked.Increment(ref _letzteSequenz);
            // If the clock is ahead, jump to it; otherwise keep the incremented value, which is one
            // more than the last one handed out.
            if (zeit > vorher)
            {
                Interlocked.Exchange(ref _letzteSequenz, zeit);
                vorher = zeit;
            }
            return (ulong)vorher;
        }
    }
}
