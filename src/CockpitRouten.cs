/*
 * Assigns each cockpit endpoint, identified by HTTP method and route pattern, one RoutenRolle:
 * Oeffentlich, Admin, Superadmin or Agent. The Eintraege list is turned once into the Tabelle
 * lookup, with keys built by Schluessel. NurLive is a separate set of keys written in the same
 * "METHOD pattern" form. Lookups compare ordinally, so the case and spelling of the path and every
 * placeholder must match the entry exactly.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace FenvaRix;

public static class CockpitRouten
{
    // Schlüsselform "METHODE MUSTER" (Muster genau wie in den Routenzeilen).
    public static string Schluessel(string methode, string muster) =>
        methode.ToUpperInvariant() + " " + muster;

    /// <summary>
    /// Static fields are initialised in the order they are written, so this array must stay above
    /// Tabelle. If it moved below, ToDictionary would read a null array during type initialisation
    /// and throw. Patterns keep their placeholders, such as "{kind}", so a concrete path like
    /// "/api/vorschau/regel/3" never matches.
    /// </summary>
    static readonly (string Methode, string Muster, RoutenRolle Rolle)[] Eintraege =
    {
        ("GET", "/healthz", RoutenRolle.Oeffentlich),
        ("GET", "/login", RoutenRolle.Oeffentlich),
        ("GET", "/login.js", RoutenRolle.Oeffentlich),
        ("GET", "/api/auth/sitzung", RoutenRolle.Oeffentlich),
        ("POST", "/api/auth/anmelden", RoutenRolle.Oeffentlich),
        ("POST", "/api/auth/einrichten", RoutenRolle.Oeffentlich),
        ("POST", "/api/auth/abmelden", RoutenRolle.Admin),
        ("POST", "/api/auth/passwort", RoutenRolle.Admin),
        ("GET", "/sitzung.js", RoutenRolle.Admin),
        ("GET", "/app.js", RoutenRolle.Admin),
        ("GET", "/", RoutenRolle.Admin),
        ("GET", "/mehr", RoutenRolle.Admin),
        ("GET", "/api/status", RoutenRolle.Admin),
        ("GET", "/api/vorschau/geraete", RoutenRolle.Admin),
        ("GET", "/api/vorschau/zeit", RoutenRolle.Admin),
        ("GET", "/api/vorschau/relay", RoutenRolle.Admin),
        ("GET", "/api/vorschau/relay/warten", RoutenRolle.Admin),
        ("GET", "/api/vorschau/inhalte", RoutenRolle.Admin),
        ("GET", "/api/vorschau/websites", RoutenRolle.Admin),
        ("GET", "/api/dienste", RoutenRolle.Admin),
        ("GET", "/api/familie", RoutenRolle.Admin),
        ("GET", "/api/agenten", RoutenRolle.Admin),
        ("GET", "/adguard", RoutenRolle.Admin),
        ("GET", "/adguard.js", RoutenRolle.Admin),
        ("GET", "/api/adguard/regeln", RoutenRolle.Admin),
        ("GET", "/api/adguard/kinderschutz", RoutenRolle.Admin),
        ("GET", "/api/adguard/auswertung", RoutenRolle.Admin),
        ("GET", "/api/adguard/abgleich", RoutenRolle.Admin),
        ("GET", "/action1", RoutenRolle.Admin),
        ("GET", "/action1.js", RoutenRolle.Admin),
        ("GET", "/api/action1/geraete", RoutenRolle.Admin),
        ("POST", "/api/vorschau/regel/{kind}", RoutenRolle.Admin),
        ("POST", "/api/vorschau/app-kategorie/{kind}", RoutenRolle.Admin),
        ("POST", "/api/vorschau/zeitplan/{kind}", RoutenRolle.Admin),
        ("POST", "/api/vorschau/zeit/{kind}/{aktion}", RoutenRolle.Admin),
        ("POST", "/api/vorschau/anfrage/{id}/{option}", RoutenRolle.Admin),
        ("POST", "/api/vorschau/uhr/{modus}", RoutenRolle.Admin),
        ("POST", "/api/vorschau/browse/{kind}", RoutenRolle.Admin),
        ("POST", "/api/vorschau/browse-entscheidung/{id}/{option}", RoutenRolle.Admin),
        ("POST", "/api/vorschau/browse-widerruf/{kind}/{id}", RoutenRolle.Admin),
        ("POST", "/api/vorschau/relay/anfrage/{id}/{option}", RoutenRolle.Admin),
        ("POST", "/api/vorschau/relay/regel/{id}/{art}", RoutenRolle.Admin),
        ("POST", "/api/vorschau/inhalte", RoutenRolle.Admin),
        ("POST", "/api/vorschau/websites/sperren", RoutenRolle.Admin),
        ("POST", "/api/dienste", RoutenRolle.Admin),
        ("POST", "/api/familie", RoutenRolle.Admin),
        ("POST", "/api/adguard/regeln", RoutenRolle.Admin),
        ("POST", "/api/adguard/kinderschutz", RoutenRolle.Admin),
        ("POST", "/api/adguard/abgleich", RoutenRolle.Admin),
        ("POST", "/api/vorschau/relay/kopplungscode", RoutenRolle.Superadmin),
        ("POST", "/api/vorschau/relay/widerruf/{id}", RoutenRolle.Superadmin),
        ("GET", "/konten", RoutenRolle.Superadmin),
        ("GET", "/konten.js", RoutenRolle.Superadmin),
        ("GET", "/api/auth/konten", RoutenRolle.Superadmin),
        ("POST", "/api/auth/konten", RoutenRolle.Superadmin),
        ("GET", "/benachrichtigungen", RoutenRolle.Admin),
        ("GET", "/benachrichtigungen.js", RoutenRolle.Admin),
        ("GET", "/api/benachrichtigungen", RoutenRolle.Admin),
        ("POST", "/api/benachrichtigungen", RoutenRolle.Admin),
        ("POST", "/api/benachrichtigungen/test", RoutenRolle.Superadmin),
        ("GET", "/superadmin", RoutenRolle.Superadmin),
        ("GET", "/superadmin.js", RoutenRolle.Superadmin),
        ("GET", "/api/superadmin/relay-dienstzugang", RoutenRolle.Superadmin),
        ("POST", "/api/superadmin/relay-dienstzugang", RoutenRolle.Superadmin),
        ("GET", "/api/agenten/challenge", RoutenRolle.Agent),
        ("POST", "/api/agenten/heartbeat", RoutenRolle.Agent),
    };

    /// <summary>
    /// ToDictionary throws on a duplicate key. Two entries with the same method and pattern, even
    /// with different roles, would make the whole type fail to initialise, not just that entry.
    /// Lookups here are exact and ordinal, so a route with no entry is simply absent from the
    /// table.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, RoutenRolle> Tabelle =
        Eintraege.ToDictionary(
            e => Schluessel(e.Methode, e.Muster),
            e => e.Rolle,
            StringComparer.Ordinal);

    /// <summary>
    /// These strings are written by hand, not built with Schluessel, so they have to copy its
    /// output exactly: an upper-case method, one space, then the pattern exactly as it appears in
    /// Eintraege.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> NurLive =
        new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal)
        {
            "POST /api/vorschau/inhalte",
            "POST /api/vorschau/websites/sperren",
        };
}
