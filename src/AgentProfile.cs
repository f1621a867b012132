using System.Security.Cryptography;
using System.Text;

namespace FenvaRix;

// Profil-Ids basieren auf Rolle + Name und haengen nicht von der Reihenfolge in der Konfig ab.
public static class AgentProfile
{
    /// <summary>
    /// Same role and name always give the same Id, so duplicate names within one role collide.
    /// </summary>
    public static string Id(string role, string name)
    {
        // Ein kurzer stabiler Hash reicht, damit Id nicht vom Index in der Konfig abhängt.
        var data = Encoding.UTF8.GetBytes($"{role}\0{name}");
        // Keeps the first 24 hex chars (96 bits), lowercased; the NUL separator keeps role/name
        // pairs distinct.
        return Convert.ToHexString(SHA256.HashData(data))[..24].ToLowerInvariant();
    }

    // Reihenfolge: alle Eltern, dann alle Kinder.
    //
    // Ein Eintrag enthaelt drei Werte: Profil-Id, Anzeigename und Rolle.
    //
    // Eigentuemer ist der Anzeigename, Profilart ist "Eltern" oder "Kind", Profil ist der stabile Schluessel.
    public static IEnumerable<(string Profil, string Eigentuemer, string Profilart)> Alle(Konfig config)
    {
        // Aus jedem Eltern-Eintrag machen wir einen Tupel: Id (aus AgentProfile.Id), Name und Role "Eltern".
        var eltern = config.Eltern.Select(x => (AgentProfile.Id("Eltern", x.Name), x.Name, "Eltern"));

        // Aus jedem Kind-Eintrag machen wir das gleiche Tupel: Id, Name und Role "Kind".
        // Concat verbindet beide Listen zu einer gemeinsamen Profilliste.
        var kinder = config.Kinder.Select(x => (AgentProfile.Id("Kind", x.Name), x.Name, "Kind"));
        // Deferred: the config lists are read on each enumeration, parents always before children.
        return eltern.Concat(kinder);
    }
}
