/*
 * Test helpers increment the shared counters count and failed, and print an OK or FEHL line for
 * each check.
 */
using System;
using System.Security.Claims;
using System.Text.Json;

namespace FenvaRix;

public static partial class UiSicherheitTests
{
    private static void Check(string name, bool ok)
    {
        count++;
        if (!ok) failed++;
        Console.WriteLine((ok ? "OK  " : "FEHL") + " " + name);
    }

    private static void Check(string name, Func<bool> f)
    {
        bool ok;
        // Any exception other than OutOfMemoryException is printed and recorded as a failed check
        // instead of ending the run.
        try { ok = f(); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Console.WriteLine("     " + e.GetType().Name + ": " + e.Message);
            ok = false;
        }
        Check(name, ok);
    }
}
