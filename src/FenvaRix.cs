/*
 * Declares immutable positional records that hold data only. KindBereich bundles lists of
 * KindZeitplan, KindProgramm and KindAnfrage with optional week, activity and plan-state parts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenvaRix
{
    public sealed record KindZeitplan(string Art, string Name, string Von, string Bis);
    public sealed record KindProgramm(string Exe, string Name);
    /// <summary>
    /// Gueltig and Vorgemerkt default to null and false, so callers can leave them out.
    /// </summary>
    public sealed record KindAnfrage(string Art, string App, RequestStatus Status, DateTimeOffset Am,
        string? Gueltig = null, bool Vorgemerkt = false);
    /// <summary>
    /// Woche, Aktivitaet and PlanStand default to null, so readers must handle their absence.
    /// Record equality compares the lists by reference, not by their contents.
    /// </summary>
    public sealed record KindBereich(
        IReadOnlyList<KindZeitplan> Zeitplan,
        IReadOnlyList<KindProgramm> Programme,
        IReadOnlyList<KindAnfrage> Anfragen,
        IReadOnlyList<KindPlanTag>? Woche = null,
        KindAktivitaet? Aktivitaet = null,
        KindPlanStand? PlanStand = null);
    public sealed record KindPlanStand(bool Empfangen, string Zeit);
    public sealed record ProgrammBitte(ScreenTimeRequest Anfrage, string? Fehler);

}
