using System.Text.Json;

namespace FenvaRix;

public sealed partial class PersonenJsonStore
{
    /// <summary>
    /// Runs inside Locked. A missing file on a new folder is seeded with the configured persons;
    /// a damaged file is replaced by the newest readable backup when a DatenSicherung is given,
    /// otherwise the error propagates as 503.
    /// </summary>
    private FamilieDaten Load()
    {
        PrivateStoreFiles.NoLinks(file);
        if (!File.Exists(file))
        {
            var fresh = new FamilieDaten(1, familyId ?? Guid.NewGuid(), 1, seeds);
            Validate(fresh);
            Save(fresh);
            return fresh;
        }
        PrivateStoreFiles.CheckPrivate(file);
        try { return Parse(File.ReadAllBytes(file)); }
        catch (Exception ex) when ((ex is JsonException or InvalidOperationException)
            && sicherung != null && sicherung.Wiederherstellen(file, IstLesbar, warnung))
        { return Parse(File.ReadAllBytes(file)); }
    }
}
