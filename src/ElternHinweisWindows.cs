/*
 * Windows side of the parents' notice. It reads the installed configuration and the current
 * Windows identity, then asks ElternHinweis.Entscheiden. If a Fall comes back, it prints the
 * notice to standard error, offers a yes/no dialog in interactive sessions and opens the parents'
 * web address on yes. It returns null so the caller carries on, also when the configuration or the
 * identity cannot be read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Principal;

namespace FenvaRix;

// Windows-Adapter der reinen Entscheidung (ElternHinweis).
[SupportedOSPlatform("windows")]
public static class ElternHinweisWindows
{
    // MB_YESNO | MB_ICONINFORMATION | MB_SETFOREGROUND
    private const uint DialogArt = 0x10044;
    private const int IdJa = 6;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint h, string text, string titel, uint typ);

    public static int? Pruefen(string[] args)
    {
        WaechterKonfig? konfig = WaechterKonfig.Lesen(WaechterPfade.Standard().Konfig);
        if (konfig is null)
        {
            return null; // nicht installiert oder unlesbar
        }
        string? sid = null, name = null;
        try
        {
            using WindowsIdentity id = WindowsIdentity.GetCurrent();
            sid = id.User?.Value;
            name = id.Name;
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return null;
        }
        ElternHinweis.Fall? fall = ElternHinweis.Entscheiden(konfig, sid, name, args);
        if (fall is null)
        {
            return null;
        }
        // A failing write to standard error is ignored, so the dialog and the return value do not
        // depend on it.
        try { Console.Error.WriteLine(ElternHinweis.Text(fall.Kind)); } catch (IOException) { }
        // In non-interactive sessions no dialog is shown. Exit (4) is returned whether the dialog
        // was skipped, declined or accepted.
        if (Environment.UserInteractive
            && MessageBoxW(nint.Zero, ElternHinweis.DialogText(fall.Kind), ElternHinweis.Titel, DialogArt)
               == IdJa)
        {
            try
            {
                Process.Start(new ProcessStartInfo(ElternHinweis.Adresse) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                // A failed browser start is only logged by its exception type name, and the method
                // still returns Exit.
                WaechterCli.Log("eltern-hinweis", e.GetType().Name);
            }
        }
        return ElternHinweis.Exit;
    }
}
