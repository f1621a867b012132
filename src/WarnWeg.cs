namespace FenvaRix;

/// <summary>Stellt eine Warnung zu, ohne dass ein Fehler des Ziels nach außen dringt.</summary>
internal static class WarnWeg
{
    /// <summary>
    /// Gibt den Text an das Ziel weiter. Scheitert das Ziel, wird die Warnung auf stderr
    /// geschrieben und false geliefert.
    /// </summary>
    internal static bool Sicher(Action<string>? ziel, string text)
    {
        // Any target exception except OutOfMemoryException is swallowed. Only its type name and
        // the warning text go to stderr, and false tells the caller the delivery failed.
        if (ziel is null) return false;
        try
        {
            ziel(text);
            return true;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Console.Error.WriteLine("WARNUNG nicht zustellbar (" + e.GetType().Name + "): " + text);
            return false;
        }
    }
}
