using System.Runtime.InteropServices;
using System.Text;

namespace FenvaRix;

/// <summary>
/// Generische Einträge im Windows-Anmeldeinformationsspeicher (advapi32 Cred*), je
/// Benutzerkonto. Außerhalb von Windows gibt es keinen Speicher: Lesen liefert null,
/// Löschen false, Schreiben wirft.
/// </summary>
public static class Secrets
{
    private const int CredTypeGeneric = 1;
    private const int CredPersistLocalMachine = 2;
    /// <summary>Nur im Testmodus als Rückfall gelesen, wenn der Tresor keinen Schlüssel hat.</summary>
    public const string AdGuardUmgebung = "FENVARIX_ADGUARD_API_KEY";

    /// <summary>
    /// Field order and sizes must match the native CREDENTIAL structure, or the marshaller reads
    /// the wrong fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public long LastWritten;
        public int CredentialBlobSize;
        public nint CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public nint Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out nint credential);
    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL credential, int flags);
    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);
    [DllImport("advapi32.dll")]
    private static extern void CredFree(nint buffer);

    public static string? Read(string ziel) => ReadWithUser(ziel)?.Secret;

    public static (string User, string Secret)? ReadWithUser(string ziel)
    {
        // Outside Windows, and whenever CredRead fails (for example, no entry), the result is
        // null.
        if (!OperatingSystem.IsWindows() || !CredRead(ziel, CredTypeGeneric, 0, out nint p)) return null;
        try
        {
            var c = Marshal.PtrToStructure<CREDENTIAL>(p);
            // CredentialBlobSize counts bytes of UTF-16, so 10 bytes give 5 characters. An empty
            // blob gives "".
            string wert = c.CredentialBlobSize == 0 ? "" : Marshal.PtrToStringUni(c.CredentialBlob, c.CredentialBlobSize / 2);
            return (c.UserName ?? "", wert);
        }
        finally { CredFree(p); }
    }

    public static void Write(string ziel, string wert) => Write(ziel, Environment.UserName, wert);

    public static void Write(string ziel, string benutzer, string wert)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Der Windows-Anmeldeinformationsspeicher fehlt.");
        byte[] blob = Encoding.Unicode.GetBytes(wert);
        // At least one byte is allocated, so an empty secret still gets a valid buffer.
        nint puffer = Marshal.AllocHGlobal(Math.Max(blob.Length, 1));
        try
        {
            Marshal.Copy(blob, 0, puffer, blob.Length);
            var c = new CREDENTIAL
            {
                Type = CredTypeGeneric, TargetName = ziel, UserName = benutzer, Persist = CredPersistLocalMachine,
                CredentialBlob = puffer, CredentialBlobSize = blob.Length
            };
            // Works with SetLastError = true on the import; the error code must be read right
            // after the failing call.
            if (!CredWrite(ref c, 0)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            // The secret is wiped from unmanaged memory before it is released.
            Marshal.Copy(new byte[blob.Length], 0, puffer, blob.Length);
            Marshal.FreeHGlobal(puffer);
        }
    }

    /// <summary>
    /// False both outside Windows and when deletion fails.
    /// </summary>
    public static bool Delete(string ziel) => OperatingSystem.IsWindows() && CredDelete(ziel, CredTypeGeneric, 0);

    /// <summary>Liest eine Zeile von der Konsole, ohne sie anzuzeigen.</summary>
    public static string ReadHidden(string prompt)
    {
        Console.Write(prompt);
        // Redirected input is read as a whole line; key-by-key reading needs a real console.
        if (Console.IsInputRedirected) return (Console.ReadLine() ?? "").Trim();
        var sb = new StringBuilder();
        for (ConsoleKeyInfo k; (k = Console.ReadKey(true)).Key != ConsoleKey.Enter;)
            if (k.Key == ConsoleKey.Backspace) { if (sb.Length > 0) sb.Length--; }
            else if (!char.IsControl(k.KeyChar)) sb.Append(k.KeyChar);
        Console.WriteLine();
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Der AdGuard-Schlüssel kommt aus dem Tresor; nur im Testmodus darf die Umgebungsvariable
    /// einspringen, wenn der Tresor keinen hat.
    /// </summary>
    public static string? AdGuardSchluessel(bool testmodus, Func<string?>? tresor = null, Func<string?>? umgebung = null)
    {
        string? wert = (tresor ?? (() => Read("FenvaRix/AdGuardApiKey")))();
        // In test mode an empty vault value counts as missing. Outside test mode the vault result
        // is returned as is, even null or empty.
        if (!string.IsNullOrEmpty(wert) || !testmodus) return wert;
        return (umgebung ?? (() => Environment.GetEnvironmentVariable(AdGuardUmgebung)))();
    }
}
