using System.Text;
using System.Text.Json;

using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Zalrezo.Academy;

/// <summary>Ergebnis einer lokalen Token-Prüfung, mit konkreter Fehlerursache statt einem booleschen Wert.</summary>
public sealed record LeaseTokenCheck(
    LeaseTokenError Error,
    string? Detail,
    LeaseTokenPayload? Payload)
{
    /// <summary>Ist das Token gültig (<see cref="Error"/> ist <see cref="LeaseTokenError.None"/>)?</summary>
    public bool IsValid => Error == LeaseTokenError.None;

    /// <summary>
    /// The payload is passed on failure when it was parsed and signed, so callers can still report
    /// claims such as the expiry.
    /// </summary>
    internal static LeaseTokenCheck Fail(LeaseTokenError e, string detail, LeaseTokenPayload? p = null) => new(e, detail, p);
}

/// <summary>
///   Lokale Prüfung eines Academy-Lease-Tokens gegen die *eingebackenen* öffentlichen Schlüssel.
///   Das schützt Laufzeitzugriffe (Projekt öffnen, fertig kalkulieren), ohne eine Rundfahrt je Aktion.
///
///   Das Format ist verbindlich: <c>base64url(payload-json).base64url(ed25519-signature)</c>,
///   die Signatur deckt <b>exakt die bytegenauen ASCII-Bytes des Base64URL-Payload-Teils</b> ab
///   (siehe <c>academy/app/Canonical.php</c>). Nicht nach inhaltlicher Gleichheit prüfen, sondern
///   ausschließlich auf Byte-Ebene – JSON-Ordnung und Leerzeichen sind belanglos.
///
///   Der Verifikator ist eine Leseeinsicht. Ob die Lizenz wirkt, entscheidet der Host-Gate nach
///   dem Verdikt der Academy (<see cref="LeaseStatus"/>); lokal Lesen/Drucken ist immer frei.
/// </summary>
public sealed class LeaseTokenVerifier
{
    /// <summary>Zulässiger Typ im Lease-Token-Claim <c>typ</c>.</summary>
    public const string ExpectedType = "zalrezo-lease";

    /// <summary>Zulässige Version im Lease-Token-Claim <c>v</c>.</summary>
    public const int ExpectedVersion = 1;

    /// <summary>Pflichtwert im Lease-Token-Claim <c>prod</c>.</summary>
    public const string ExpectedProduct = "Zalrezo";

    /// <summary>
    ///   Zugelassene lokale Uhrenabweichung um die Gültigkeitsfenster. Eine Minute ist zu
    ///   wenig: eine Kalkulation begleitet die Nutzer*in oft länger, eine mechanische
    ///   PC-Uhr kann mehr abweichen – die Lizenz wäre sonst mitten im Projekt hin oder
    ///   käme vorzeitig zurück.
    /// </summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Key ids are matched with ordinal comparison, so "A" and "a" are different keys.
    /// </summary>
    private readonly Dictionary<string, Ed25519PublicKeyParameters> _keys = new(StringComparer.Ordinal);
    private readonly TimeProvider _time;

    /// <summary>Nutzt die eingebackenen Schlüssel <see cref="AcademyKeys.Known"/>.</summary>
    public LeaseTokenVerifier() : this(AcademyKeys.Known, TimeProvider.System) { }

    /// <param name="keys"><c>kid</c> → öffentlicher Ed25519-Schlüssel (je 32 Byte).</param>
    /// <param name="time">Zeitquelle für die Gültigkeitsprüfung (Standard: Systemuhr).</param>
    public LeaseTokenVerifier(IReadOnlyDictionary<string, byte[]> keys, TimeProvider? time = null)
    {
        foreach ((string kid, byte[] raw) in keys)
        {
            // Ed25519 public keys are always 32 bytes; a wrong length fails at construction
            // instead of at the first token.
            if (raw.Length != 32)
                throw new ArgumentException(
                    $"Öffentlicher Schlüssel für kid '{kid}' hat {raw.Length} statt 32 Byte.", nameof(keys));
            _keys[kid] = new Ed25519PublicKeyParameters(raw, 0);
        }

        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    ///   Prüft ein vollständiges Token synchron und liefert das Ergebnis zurück.
    /// </summary>
    /// <param name="token">Kompaktes <c>Base64UrlPayload.Base64UrlSignature</c>-Token.</param>
    /// <param name="deviceId">Dieses Gerät – das Token ist an genau eins gebunden.</param>
    public LeaseTokenCheck Verify(string token, string deviceId)
    {
        if (string.IsNullOrEmpty(token))
            return LeaseTokenCheck.Fail(LeaseTokenError.Malformed, "Token leer");

        int cut = token.IndexOf('.');
        // There must be exactly one dot with text on both sides; "a.", ".b" and "a.b.c" are
        // rejected.
        if (cut <= 0 || cut == token.Length - 1 || token.IndexOf('.', cut + 1) >= 0)
            return LeaseTokenCheck.Fail(LeaseTokenError.Malformed, "Format ist nicht <payload>.<signature>");

        string b64Payload = token[..cut];
        string b64Signature = token[(cut + 1)..];

        byte[] payloadBytes, signature;
        LeaseTokenPayload? p;
        try
        {
            payloadBytes = Base64UrlDecode(b64Payload);
            signature = Base64UrlDecode(b64Signature);
            // Deserialisation happens before the signature check only to read kid; no claim is
            // trusted until step 2 passes.
            p = JsonSerializer.Deserialize<LeaseTokenPayload>(payloadBytes, AcademyClient.Json);
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return LeaseTokenCheck.Fail(LeaseTokenError.Malformed, ex.Message);
        }

        if (p is null)
            return LeaseTokenCheck.Fail(LeaseTokenError.Malformed, "Payload leer");

        // 1) Schlüssel vorhanden?
        if (p.Kid is null || !_keys.TryGetValue(p.Kid, out Ed25519PublicKeyParameters? key))
            return LeaseTokenCheck.Fail(LeaseTokenError.UnknownKey, $"kid '{p.Kid}' unbekannt");

        // 2) Signatur bytegenau über den Base64URL-Text prüfen – nicht über einen erneuerten JSON-Lauf.
        if (signature.Length != 64 ||
            !VerifyEd25519(key!, Encoding.ASCII.GetBytes(b64Payload), signature))
            return LeaseTokenCheck.Fail(LeaseTokenError.BadSignature, "Signatur ungültig");

        // 3) Eingebackene Claims prüfen.
        if (p.Typ != ExpectedType || p.V != ExpectedVersion || p.Prod != ExpectedProduct)
            return LeaseTokenCheck.Fail(LeaseTokenError.WrongType, $"typ={p.Typ}, v={p.V}, prod={p.Prod}", p);

        // The device id must match exactly, including case.
        if (!string.Equals(p.Hw, deviceId, StringComparison.Ordinal))
            return LeaseTokenCheck.Fail(LeaseTokenError.WrongDevice, "Token gehört zu einem anderen Gerät", p);

        // 4) Zeitfenster.
        DateTimeOffset now = _time.GetUtcNow();
        // Tolerance runs both ways: a token expiring at 12:00:00 stays valid until 12:02:00 local
        // time, and one issued at 12:03 is accepted from 12:01.
        if (now >= p.ExpiresAt + ClockTolerance)
            return LeaseTokenCheck.Fail(LeaseTokenError.Expired, $"abgelaufen seit {p.ExpiresAt:O}", p);
        if (p.IssuedAt > now + ClockTolerance)
            return LeaseTokenCheck.Fail(LeaseTokenError.NotYetValid,
                $"ausgestellt in der Zukunft ({p.IssuedAt:O}) – PC-Uhr prüfen", p);

        return new LeaseTokenCheck(LeaseTokenError.None, null, p);
    }

    /// <summary>Ed25519-Verifizierung einer Nachricht gegen den öffentlichen Schlüssel.</summary>
    private static bool VerifyEd25519(Ed25519PublicKeyParameters key, byte[] message, byte[] signature)
    {
        var verifier = new Ed25519Signer();
        verifier.Init(false, key);
        verifier.BlockUpdate(message, 0, message.Length);
        return verifier.VerifySignature(signature);
    }

    /// <summary>Base64url (RFC 4648 §5, <i>unpadded</i>) zu Bytes. Keine Toleranz: fremde Zeichen sind <see cref="FormatException"/> (Spec/academy/app/Canonical.php).</summary>
    internal static byte[] Base64UrlDecode(string s)
    {
        // Padding, whitespace and the standard '+' and '/' are rejected, so each token has one
        // accepted spelling.
        foreach (char c in s)
            if (!((c is >= 'A' and <= 'Z') || (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9')
                  || c is '-' or '_'))
                throw new FormatException("Ungültiges base64url-Zeichen");

        string padded = s.Replace('-', '+').Replace('_', '/');
        // Unpadded base64url leaves remainder 0, 2 or 3; remainder 1 cannot encode whole bytes.
        // Example: "QQ" has length 2 and becomes "QQ==", which is one byte.
        int mod = padded.Length % 4;
        padded += mod switch { 2 => "==", 3 => "=", 1 => throw new FormatException("Ungültige base64url-Länge"), _ => "" };
        return Convert.FromBase64String(padded);
    }

    /// <summary>Bytes zu Base64url (RFC 4648 §5, <i>unpadded</i>) – das Gegenstück zu <see cref="Base64UrlDecode"/>, für Token-Aufbau und Tests.</summary>
    internal static string Base64UrlEncode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
