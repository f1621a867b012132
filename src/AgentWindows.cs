using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace FenvaRix;

/// <summary>
/// Who the local agent runs as: Windows user, PC, a fingerprint of this account on this PC
/// (user SID and machine GUID, SHA-256 as 64 hex), OS and product version.
/// </summary>
[SupportedOSPlatform("windows")]
public static class AgentWindows
{
    public static string MetadataPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELVERIO-Family", "agent", "enrollment.json");

    public static AgentIdentity Identity()
    {
        using var user = WindowsIdentity.GetCurrent();
        string machine = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string ?? "";
        string fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{user.User!.Value}\0{machine}")));
        string os = Environment.OSVersion.VersionString;
        string version = ProduktInfo.Version;
        return new AgentIdentity(Environment.UserName, Environment.MachineName, fingerprint,
            os.Length > 160 ? os[..160] : os, version.Length > 64 ? version[..64] : version);
    }
}

/// <summary>
/// The enrollment as a private JSON file of the current Windows account.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AgentWindowsMetadata(string path) : IAgentMetadata
{
    public AgentEnrollment? Read()
    {
        PrivateStoreFiles.NoLinks(path);
        if (!File.Exists(path)) return null;
        PrivateStoreFiles.CheckPrivate(path);
        return JsonSerializer.Deserialize(File.ReadAllBytes(path), AgentJson.Default.AgentEnrollment);
    }

    public void Write(AgentEnrollment enrollment)
    {
        string dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        PrivateStoreFiles.PrepareDirectory(dir);
        string temp = Path.Combine(dir, "pending-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            using (var stream = PrivateStoreFiles.OpenPrivate(temp, FileMode.CreateNew))
            { JsonSerializer.Serialize(stream, enrollment, AgentJson.Default.AgentEnrollment); stream.Flush(true); }
            PrivateStoreFiles.ReplaceByMove(temp, path);
            PrivateStoreFiles.CheckPrivate(path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

/// <summary>
/// The agent credential in the Windows credential manager of the current account.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AgentWindowsSecrets : IAgentSecrets
{
    public string? Read(string target) => Secrets.Read(target);
    public void Write(string target, string value) => Secrets.Write(target, value);
}
