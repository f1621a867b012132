/*
 * Keeps a WaechterZustand as JSON in one file inside a prepared private directory. A missing file
 * loads as a fresh state, and saving writes a temp file that is then moved over the target.
 */
using System.Net.Sockets;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;

namespace FenvaRix;

public sealed class WaechterStore
{
    private readonly string dir;
    private readonly string file;
    private readonly IReadOnlyCollection<SecurityIdentifier>? extra;

    public WaechterStore(string datenordner, IReadOnlyCollection<SecurityIdentifier>? zusaetzlichVollzugriff = null)
    {
        dir = Path.GetFullPath(datenordner);
        extra = zusaetzlichVollzugriff;
        PrivateStoreFiles.PrepareDirectory(dir, extra);
        file = Path.Combine(dir, "waechter-zustand.json");
    }

    public string Datei => file;

    public WaechterZustand Laden()
    {
        if (!File.Exists(file)) return new WaechterZustand();
        PrivateStoreFiles.CheckPrivate(file, false, extra);
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A JSON literal null yields null and is turned into an exception instead of being
        // returned.
        return JsonSerializer.Deserialize<WaechterZustand>(stream, ScreenTimeJson.Options) ?? throw new JsonException("leer");
    }

    public void Speichern(WaechterZustand z)
    {
        // The random name plus CreateNew makes the open fail rather than reuse an existing file.
        var temp = Path.Combine(dir, $"waechter-zustand.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = PrivateStoreFiles.OpenPrivate(temp, FileMode.CreateNew, extra))
            {
                JsonSerializer.Serialize(stream, z, ScreenTimeJson.Options);
                // Flushing to disk before the move keeps unwritten data from being moved into
                // place.
                stream.Flush(true);
            }
            PrivateStoreFiles.ReplaceByMove(temp, file);
            PrivateStoreFiles.CheckPrivate(file, false, extra);
        }
        finally
        {
            // After a successful move the temp file is gone, so this only removes it when writing
            // or moving failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
