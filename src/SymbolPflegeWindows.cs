/*
 * Runs symbol upkeep on Windows in one of two ways. Dienst runs it for the configured child
 * account with repeated messages suppressed. Helfer runs it in the current user's session, on that
 * user's desktop and Programs folder. Both wrap each step with Komfort, which logs OK or a warning
 * and reports success as a bool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace FenvaRix;

[SupportedOSPlatform("windows")]
public static class SymbolPflegeWindows
{
    /// <summary>
    /// Shared by every Dienst call and guarded by a lock. Once it holds more than 200 texts it is
    /// cleared, so a message can be logged again after that.
    /// </summary>
    private static readonly HashSet<string> Gelogt = new(StringComparer.Ordinal);

    // Fuehrt einen Schritt aus und protokolliert Erfolg oder Warnung.
    private static Func<string, Action, bool> Komfort(Action<string> log) => (name, aktion) =>
    {
        try
        {
            aktion();
            log("OK     " + name);
            return true;
        }
        catch (Exception a) when (a is IOException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception or COMException
            or InvalidCastException)
        {
            log($"WARNUNG {name}: {a.GetType().Name}: {a.Message}");
            return false;
        }
    };

    public static void Dienst(WaechterPfade pfade, WaechterKonfig konfig, Action<string> log)
    {
        // Gleiche Meldungen werden nur einmal protokolliert.
        Action<string> einmal = t =>
        {
            lock (Gelogt)
            {
                if (Gelogt.Count > 200)
                {
                    Gelogt.Clear();
                }
                if (!Gelogt.Add(t))
                {
                    return;
                }
            }
            log(t);
        };
        new SymbolPflege(new WindowsSetupSystem(null), pfade, Komfort(einmal), einmal)
            .Pflegen(konfig.KindSid, konfig.KindKonto, false);
    }

    public static int Helfer(WaechterPfade pfade, Action<string> log)
    {
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string startmenu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        // GetFolderPath returns an empty string when a folder is unavailable. In that case nothing
        // is done and 0 is returned.
        return desktop.Length == 0 || startmenu.Length == 0
            ? 0
            : new SymbolPflege(new WindowsSetupSystem(null), pfade, Komfort(log), log)
                .KindSicherstellen(desktop, startmenu);
    }
}
