namespace Zalrezo.Academy;

using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Merkt sich den Sessiontoken über App-Neustarts (Academy §5.2/§5.3/§5.6).
/// Unter Windows ist er per DPAPI (Current User) geschützt, unter Linux/macOS liegt er mit den
/// Rechten 600 im Benutzerprofil. Ein defekter oder fremder Eintrag wird als abwesend gewertet;
/// ein Token ist ausschließlich im <c>Authorization: Bearer</c>-Header zu verwenden.
/// </summary>
public sealed class SessionStore
{
    /// <summary>Unterordner und Dateiname im lokalen Anwendungsdatenverzeichnis.</summary>
    public const string DefaultFolder = "Zalrezo";
    public const string DefaultFileName = "academy-session.bin";

    /// <summary>
    /// This fixed entropy is bound into the DPAPI protection. Changing it makes every saved token
    /// unreadable, which Load then reports as no token.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Zalrezo.Academy.Session.v1");

    private readonly string _path;

    public SessionStore() : this(DefaultPath())
    { }

    /// <summary>Benutzt ausdrücklich einen abweichenden Dateipfad (z. B. Tests).</summary>
    public SessionStore(string path)
    { _path = path; }

    /// <summary>Absoluter Pfad der gemerkten Sitzung.</summary>
    public string FilePath => _path;

    /// <summary><see langword="true"/> wenn der Token unter Windows per DPAPI verschlüsselt liegt.</summary>
    public static bool IsEncrypted => OperatingSystem.IsWindows();

    /// <summary>Standardpfad unter LocalApplicationData, jeweils pro Benutzer getrennt.</summary>
    public static string DefaultPath()
    {
        var dir = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create);
        return Path.Combine(dir, DefaultFolder, DefaultFileName);
    }

    /// <summary>Token merken. Ein vorhandener Eintrag wird atomar ersetzt.</summary>
    public void Save(string token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var data = Encoding.UTF8.GetBytes(token);

        // The temp file sits beside the target so the following move replaces it in one step, and
        // readers see either the old or the new token.
        var temp = _path + ".tmp";
        if (OperatingSystem.IsWindows())
        {
            File.WriteAllBytes(temp, ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser));
        }
        else
        {
            // A leftover temp file is removed, so the new one is created with owner read and write
            // only and the token is never readable by others, before or after the move.
            File.Delete(temp);
            var ownerOnly = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite };
            using (var file = new FileStream(temp, ownerOnly)) file.Write(data);
            // Owner read and write are set before the move, so the file at the final path already
            // carries mode 600.
            File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        File.Move(temp, _path, overwrite: true);
    }

    /// <summary>Gemerkten Token lesen; kein Fehler bei fehlender, gesperrter oder defekter Datei.</summary>
    [SuppressMessage("Design", "CA1031", Justification = "§5/§A.4: nicht erreichbare Schlüsselquelle darf den Start nicht blockieren")]
    public string? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var raw = File.ReadAllBytes(_path);
            // On Windows the stored bytes are DPAPI-protected for the current user. Elsewhere the
            // raw bytes are the UTF-8 token.
            var data = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(raw, Entropy, DataProtectionScope.CurrentUser)
                : raw;
            // Surrounding whitespace is trimmed, and an empty or all-whitespace token counts as
            // absent.
            var token = Encoding.UTF8.GetString(data).Trim();
            return token.Length == 0 ? null : token;
        }
        // Beschädigte oder mit anderem Konto/Rechner geschützte Datei: bewusst als ungültig gelten.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>Gemerkten Token löschen. Ein fehlender oder gesperrter Eintrag ist kein Fehler.</summary>
    [SuppressMessage("Design", "CA1031", Justification = "§5/§3.6: ein gesperrter Eintrag ist beim Abmelden kein Fehler")]
    public void Clear()
    {
        // Deleting a path that does not exist does not throw. Any other failure is swallowed so
        // logout always completes.
        try { File.Delete(_path); } catch { }
    }
}
