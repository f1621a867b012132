using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace FenvaRix;

/// <summary>
/// Die Pipe des Dienstes: eine JSON-Zeile je Nachricht (HelferMeldung hin, DienstAntwort
/// zurueck), hoechstens ScreenTimeJson.MaxBytes. Der Absender muss die installierte
/// Helfer-EXE sein; seine Sitzung gibt der Server dem Handler mit. Alle Ein-/Ausgaben
/// sind synchron auf eigenen Faeden (asynchrone Pipe-Ein-/Ausgabe blieb unter Wine haengen).
/// </summary>
[SupportedOSPlatform("windows")]
public static class WaechterPipe
{
    public const string FehlerAbsender = "Absender ist nicht der Waechter-Helfer";

    /// <summary>SYSTEM und Administratoren Vollzugriff, das Kind nur Lesen/Schreiben (keine eigene Instanz).</summary>
    public static PipeSecurity Sicherheit(SecurityIdentifier besitzer, SecurityIdentifier kind)
    {
        var sec = new PipeSecurity();
        sec.SetOwner(besitzer);
        sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        sec.AddAccessRule(new PipeAccessRule(kind, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return sec;
    }

    /// <summary>Nimmt Verbindungen an, bis <paramref name="ct"/> abbricht; jede Verbindung auf eigenem Faden.
    /// Zwei Annehmer halten immer eine freie Instanz bereit, auch waehrend eine andere gerade schliesst.</summary>
    public static Task ServerAsync(string name, PipeSecurity sec, string helferExe,
        Func<int, HelferMeldung, DienstAntwort> handler, CancellationToken ct) => Task.Run(async () =>
    {
        const int Annehmer = 2;
        // A blocking WaitForConnection is released on cancel by throwaway clients, one per acceptor.
        using var weck = ct.Register(() =>
        {
            for (var i = 0; i < Annehmer; i++)
                try { using var c = new NamedPipeClientStream(".", name, PipeDirection.In); c.Connect(1000); }
                catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException) { }
        });
        await Task.WhenAll(Enumerable.Range(0, Annehmer).Select(_ => Task.Factory.StartNew(() =>
        {
            while (!ct.IsCancellationRequested)
            {
                var server = NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.None,
                    0, 0, sec);
                try { server.WaitForConnection(); }
                catch (IOException) { server.Dispose(); continue; }
                if (ct.IsCancellationRequested) { server.Dispose(); break; }
                Task.Factory.StartNew(() => Bedienen(server, helferExe, handler),
                    CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default)));
        ct.ThrowIfCancellationRequested();
    });

    private static void Bedienen(NamedPipeServerStream server, string helferExe,
        Func<int, HelferMeldung, DienstAntwort> handler)
    {
        using (server)
        {
            try
            {
                var zeile = ZeileLesen(server);
                // Overlong message: the connection is dropped without an answer or a handler call.
                if (zeile == null) return;
                DienstAntwort antwort;
                GetNamedPipeClientProcessId(server.SafePipeHandle.DangerousGetHandle(), out var pid);
                if (!HelferAbsender.Erlaubt(ProzessPfad((int)pid), helferExe))
                    antwort = new DienstAntwort(false, FehlerAbsender, new List<HelferAktion>());
                else
                {
                    HelferMeldung? m = null;
                    try { m = JsonSerializer.Deserialize<HelferMeldung>(zeile, ScreenTimeJson.Options); }
                    catch (JsonException) { }
                    antwort = m == null || !ProcessIdToSessionId(pid, out var sitzung)
                        ? new DienstAntwort(false, "Meldung ungueltig", new List<HelferAktion>())
                        : handler((int)sitzung, m);
                }
                ZeileSchreiben(server, JsonSerializer.Serialize(antwort, ScreenTimeJson.Options));
                server.WaitForPipeDrain();
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
        }
    }

    /// <summary>Liest eine Zeile ohne Zeilenende; null bei mehr als MaxBytes oder vorzeitigem Ende.</summary>
    internal static string? ZeileLesen(Stream s)
    {
        var puffer = new MemoryStream();
        var b = new byte[4096];
        while (true)
        {
            var n = s.Read(b, 0, b.Length);
            if (n <= 0) return null;
            var ende = Array.IndexOf(b, (byte)'\n', 0, n);
            puffer.Write(b, 0, ende < 0 ? n : ende);
            if (puffer.Length > ScreenTimeJson.MaxBytes) return null;
            if (ende >= 0) return Encoding.UTF8.GetString(puffer.GetBuffer(), 0, (int)puffer.Length);
        }
    }

    internal static void ZeileSchreiben(Stream s, string zeile)
    {
        var daten = Encoding.UTF8.GetBytes(zeile + "\n");
        s.Write(daten, 0, daten.Length);
        s.Flush();
    }

    private static string? ProzessPfad(int pid)
    {
        var h = OpenProcess(0x1000 /* QUERY_LIMITED_INFORMATION */, false, pid);
        if (h == 0) return null;
        try
        {
            var b = new StringBuilder(1024);
            var n = b.Capacity;
            return QueryFullProcessImageNameW(h, 0, b, ref n) ? b.ToString() : null;
        }
        finally { CloseHandle(h); }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetNamedPipeClientProcessId(nint pipe, out uint pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetNamedPipeServerProcessId(nint pipe, out uint pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool ProcessIdToSessionId(uint pid, out uint sitzung);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint zugriff, bool erben, int pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageNameW(nint prozess, int flags, StringBuilder pfad, ref int laenge);
    [DllImport("kernel32.dll")]
    internal static extern bool CloseHandle(nint h);
}

/// <summary>
/// Verbindung des Helfers (und der Einstiege) zum Dienst. Null, wenn kein Dienst innerhalb der
/// Frist antwortet oder der Pipe-Besitzer in einer Sitzung sitzt, die <c>sitzungErlaubt</c> ablehnt.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PipeDienstVerbindung(string name, Func<int, bool> sitzungErlaubt, TimeSpan frist) : IDienstVerbindung
{
    public DienstAntwort Senden(HelferMeldung m)
    {
        try
        {
            using var c = new NamedPipeClientStream(".", name,
                PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.Synchronize,
                PipeOptions.None, TokenImpersonationLevel.Identification, HandleInheritability.None);
            c.Connect((int)frist.TotalMilliseconds);
            // A server outside the expected session (not the service) gets nothing.
            if (!WaechterPipe.GetNamedPipeServerProcessId(c.SafePipeHandle.DangerousGetHandle(), out var pid)
                || !WaechterPipe.ProcessIdToSessionId(pid, out var sitzung) || !sitzungErlaubt((int)sitzung))
                return null!;
            WaechterPipe.ZeileSchreiben(c, JsonSerializer.Serialize(m, ScreenTimeJson.Options));
            var zeile = WaechterPipe.ZeileLesen(c);
            return zeile == null ? null! : JsonSerializer.Deserialize<DienstAntwort>(zeile, ScreenTimeJson.Options)!;
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException or JsonException)
        {
            return null!;
        }
    }
}

/// <summary>Ist der Absender die installierte Helfer-EXE? Beide Pfade absolut, ohne Schreibweise verglichen.</summary>
public static class HelferAbsender
{
    public static bool Erlaubt(string? absenderPfad, string? helferPfad)
    {
        if (string.IsNullOrEmpty(absenderPfad) || string.IsNullOrEmpty(helferPfad)
            || !Path.IsPathFullyQualified(absenderPfad) || !Path.IsPathFullyQualified(helferPfad)) return false;
        return string.Equals(Path.GetFullPath(absenderPfad), Path.GetFullPath(helferPfad), StringComparison.OrdinalIgnoreCase);
    }
}
