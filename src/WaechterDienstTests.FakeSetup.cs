/*
 * In-memory doubles for the setup, service, helper and clock interfaces that the
 * WaechterDienstTests drive. FakeSetup stands in for files, folders, registry and the service as
 * dictionaries and sets. It logs each call that goes through Op into Ops as "Name|argument", so
 * tests can check which changes happened and, via Index, in what order. A name placed in Fehler
 * makes that operation throw before it is logged, and any argument inside a Wettlauf folder is
 * also copied into DurchLink. ScratchStartmenue wraps a FakeSetup and a WindowsSetupSystem,
 * sending paths under a scratch root to the real disk and everything else to the fake. The
 * remaining fakes record calls in lists and return fixed or settable answers, or throw a preset
 * exception.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FenvaRix;

public static partial class WaechterDienstTests
{
    /// <summary>Trägt ein Profil in die Profilliste ein und legt auf Wunsch seinen Ordner an.</summary>
    private static void ProfilEintragen(FakeSetup f, string sid, string pfad, bool ordner = true)
    {
        // Writes straight into Reg without going through Op, so the entry never shows up in Ops
        // and Fehler cannot make it fail; with ordner false the registry points at a folder the
        // fake does not have.
        f.Reg[
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid] = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["ProfileImagePath"] = pfad
            };
        // Unlike FakeSetup.ProfilAnlegen, only the profile folder itself is added, not its desktop
        // or start menu folders.
        if (ordner)
            f.Ordner.Add(pfad);
    }

    /// <summary>
    /// Passes only if all four hold at once: the exit code equals erwartet (0 by default), KindOps
    /// finds no operation, KindZustand still equals vorher, and nothing went through a link; vorher
    /// is compared to KindZustand(f), so it has to be taken the same way before the run.
    /// </summary>
    internal static void KindUnberuehrtPruefen(string was, FakeSetup f, string vorher, int exit, int erwartet = 0) =>
        Check($"{was}: Exit {erwartet}, im Profil des Kindes keine einzige Operation, Zustand unveraendert, nichts durch einen Link (Reparse-Wettlauf)",
            exit == erwartet && KindOps(f).Length == 0 && KindZustand(f) == vorher && f.DurchLink.Count == 0);

    /// <summary>Die Mitglieder einer Gruppe, oder null, wenn es die Gruppe nicht gibt.</summary>
    internal static IReadOnlyList<GruppenMitglied>? GruppeAbfragen(Dictionary<string, GruppenMitglied[]> g, string gruppe)
        => g.TryGetValue(gruppe, out var m) ? m : null;

    /// <summary>Der Einrichter ist die einzige Stelle, die im Windows des Kunden etwas
    /// verändert – hier ist das Windows, und wir notieren jede Änderung, die er macht.</summary>
    internal sealed class FakeSetup : ISetupSystem
    {
        /// <summary>
        /// Defaults to true, so every test runs elevated unless it clears this.
        /// </summary>
        public bool IstAdmin { get; set; } = true;
        /// <summary>
        /// The constructor stores this path as an existing file; changing EigeneExe afterwards
        /// leaves that file entry at the old path.
        /// </summary>
        public string EigeneExe { get; set; } = @"C:\Users\Admin\Downloads\VELVERIO-Waechter-Setup.exe";
        /// <summary>
        /// Looked up case-insensitively; Konto hands back whatever is stored here.
        /// </summary>
        public Dictionary<string, SetupKonto> Konten = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Bratatra"] = new("Bratatra", "S-1-5-21-1111111111-2222222222-3333333333-1001", false),
            ["Felix"] = new("Felix", "S-1-5-21-1111111111-2222222222-3333333333-1001", false),
            ["Jonas"] = new("Jonas", "S-1-5-21-1111111111-2222222222-3333333333-1001", false),
            ["Timo"] = new("Timo", "S-1-5-21-1111111111-2222222222-3333333333-1001", false),
            ["Vinzent"] = new("Vinzent", "S-1-5-21-1111111111-2222222222-3333333333-1001", false),
            ["Lorrevio"]   = new("Lorrevio",   "S-1-5-21-1111111111-2222222222-3333333333-1002", true),
        };
        /// <summary>
        /// Path to content; content is a plain marker string such as "EXE-NEU", "LNK" or "BYTES:n",
        /// never real bytes.
        /// </summary>
        public Dictionary<string, string> Dateien = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Folders exist only as entries here; file writes check that their parent directory is
        /// listed.
        /// </summary>
        public HashSet<string> Ordner = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled by DatenOrdnerSchuetzen, and only for folders that exist at that moment.
        /// </summary>
        public HashSet<string> Geschuetzt = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the full key path, each holding its values by name; both levels ignore case.
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> Reg = new(StringComparer.OrdinalIgnoreCase);
        public DienstDefinition? DienstDef;
        public bool DienstLaeuft;
        /// <summary>
        /// Counts EigeneProzesseBeenden calls.
        /// </summary>
        public int Beendet;
        /// <summary>
        /// Last path handed to LaufendeExeEntfernen.
        /// </summary>
        public string? Entfernt;
        /// <summary>
        /// Entries are "Name|argument", appended by Op after the Fehler check, so an operation that
        /// was made to fail is not in here.
        /// </summary>
        public List<string> Ops = new();
        /// <summary>
        /// Operation names, compared case-sensitively, that make Op throw an IOException.
        /// </summary>
        public HashSet<string> Fehler = new();
        /// <summary>
        /// When set, AdminVertraut throws instead of answering.
        /// </summary>
        public bool AdminPruefungFehler;
        /// <summary>
        /// Target path whose copy from EigeneExe leaves a partial file and then fails.
        /// </summary>
        public string? HalbKopieren;
        /// <summary>
        /// Makes any copy whose source ends in "vorherige.exe" fail.
        /// </summary>
        public bool RueckkopierenScheitert;
        /// <summary>
        /// The SIDs AdminVertraut answers true for.
        /// </summary>
        public HashSet<string> AdminSids = new(StringComparer.OrdinalIgnoreCase)
        {
            "S-1-5-21-1111111111-2222222222-3333333333-1002",
        };
        /// <summary>
        /// When set, AuftragSchreiben feeds it the written order and stores its answer as the
        /// result file.
        /// </summary>
        public Func<KoppelAuftrag, KoppelErgebnis>? Dienstantwort;
        /// <summary>
        /// Returned by ServerErreichbar.
        /// </summary>
        public bool Server;
        /// <summary>
        /// Counts ServerErreichbar calls, including those that then throw through Fehler.
        /// </summary>
        public int ServerAbfragen;

        /// <summary>Ordner, die ein Link nachträglich ersetzt; jede Operation darin landet in
        /// <see cref="DurchLink"/>.</summary>
        public HashSet<string> Wettlauf = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Entries have the same "Name|argument" form as Ops.
        /// </summary>
        public List<string> DurchLink = new();

        /// <summary>Orte, an denen für diesen Test ein Link liegt.</summary>
        public HashSet<string> Links = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Ordner, in die ein Auftrag geschrieben wurde.</summary>
        public HashSet<string> AuftragsOrdner = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Starts with the own setup exe present, the two system folders present, and two profiles
        /// registered.
        /// </summary>
        public FakeSetup()
        {
            // EigeneExe is already set here, since property initializers run before the
            // constructor body.
            Dateien[EigeneExe] = "EXE-NEU";
            Ordner.Add(@"C:\ProgramData");
            Ordner.Add(@"C:\Program Files");
            ProfilAnlegen(KindSid, KindProfil);
            ProfilAnlegen(AndereSid, ElternProfil);
        }

        /// <summary>
        /// Registers the profile in the ProfileList registry key and creates the profile folder
        /// plus the desktop and start menu program folders SymbolOrte derives from it; none of this
        /// goes through Op.
        /// </summary>
        public void ProfilAnlegen(string sid, string pfad)
        {
            Reg[@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid] =
                new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { ["ProfileImagePath"] = pfad };
            Ordner.Add(pfad);
            Ordner.Add(SymbolOrte.Desktop(pfad));
            Ordner.Add(SymbolOrte.StartmenueProgramme(pfad));
        }

        /// <summary>
        /// Unknown names return null despite the non-nullable return type.
        /// </summary>
        public SetupKonto Konto(string name) => Konten.GetValueOrDefault(name)!;

        public bool DateiExistiert(string pfad) => Dateien.ContainsKey(pfad);
        public bool OrdnerExistiert(string pfad) => Ordner.Contains(pfad);
        /// <summary>
        /// Adding an already listed folder changes nothing in the set, but the call is still
        /// logged.
        /// </summary>
        public void OrdnerAnlegen(string pfad) { Op("OrdnerAnlegen", pfad); Ordner.Add(pfad); }
        /// <summary>
        /// Logged before the existence check, so a call on a missing folder still appears in Ops
        /// before the DirectoryNotFoundException.
        /// </summary>
        public void DatenOrdnerSchuetzen(string pfad)
        {
            Op("DatenOrdnerSchuetzen", pfad);
            if (!Ordner.Contains(pfad)) throw new DirectoryNotFoundException(pfad);
            Geschuetzt.Add(pfad);
        }
        /// <summary>
        /// Op runs first, so Fehler and Wettlauf apply before any special case.
        /// </summary>
        public void DateiKopieren(string von, string nach)
        {
            Op("DateiKopieren", nach);
            // Only the exact pair applies: target equals HalbKopieren and source equals EigeneExe,
            // both ignoring case.
            if (HalbKopieren != null
                && string.Equals(HalbKopieren, nach, StringComparison.OrdinalIgnoreCase)
                && string.Equals(von, EigeneExe, StringComparison.OrdinalIgnoreCase))
            {
                // Der Kopierer schreibt zuerst und bricht dann ab.
                Dateien[nach] = "EXE-HALB";
                throw new IOException("Testfehler halb kopiert");
            }
            // Lets rollback tests fail the copy back from the kept previous exe.
            if (RueckkopierenScheitert && von.EndsWith("vorherige.exe", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Testfehler Rueckkopieren");
            // Copies the marker string; a source missing from Dateien makes the indexer throw
            // KeyNotFoundException.
            Dateien[nach] = Dateien[von];
        }
        /// <summary>
        /// Overwrites any earlier content, but only if the parent folder is listed in Ordner.
        /// </summary>
        public void DateiSchreiben(string pfad, string inhalt)
        {
            Op("DateiSchreiben", pfad);
            if (!Ordner.Contains(Path.GetDirectoryName(pfad)!)) throw new DirectoryNotFoundException(pfad);
            Dateien[pfad] = inhalt;
        }
        /// <summary>
        /// A missing file counts as empty, so appending "x" to nothing yields "x".
        /// </summary>
        public void DateiAnhaengen(string pfad, string text)
        {
            Op("DateiAnhaengen", pfad);
            if (!Ordner.Contains(Path.GetDirectoryName(pfad)!)) throw new DirectoryNotFoundException(pfad);
            Dateien[pfad] = (Dateien.GetValueOrDefault(pfad) ?? "") + text;
        }
        /// <summary>
        /// Files strictly below pfad are removed, folders equal to or below it; entries in
        /// Verknuepfungen are left as they are.
        /// </summary>
        public void OrdnerLoeschen(string pfad)
        {
            Op("OrdnerLoeschen", pfad);
            foreach (var k in Dateien.Keys.Where(k => Unter(k, pfad)).ToList())
                Dateien.Remove(k);
            Ordner.RemoveWhere(o => o.Equals(pfad, StringComparison.OrdinalIgnoreCase) || Unter(o, pfad));
        }
        /// <summary>
        /// Records the path and drops the file in one step.
        /// </summary>
        public void LaufendeExeEntfernen(string exe)
        {
            Op("LaufendeExeEntfernen", exe);
            Entfernt = exe;
            Dateien.Remove(exe);
        }
        /// <summary>
        /// Only a DienstDef with exactly this name, compared case-sensitively, counts as an
        /// installed service.
        /// </summary>
        public SetupDienst? Dienst(string name)
            => DienstDef is { } d && d.Name == name ? new SetupDienst(d.Name, DienstLaeuft, d.BinPfad) : null;
        public void DienstEinrichten(DienstDefinition d) { Op("DienstEinrichten", d.Name); DienstDef = d; }
        /// <summary>
        /// Throws unless a service with this exact name was set up, so DienstEinrichten has to come
        /// first.
        /// </summary>
        public void DienstStarten(string name)
        {
            Op("DienstStarten", name);
            if (DienstDef?.Name != name) throw new InvalidOperationException("kein Dienst");
            DienstLaeuft = true;
        }
        /// <summary>
        /// Allowed even when nothing is running.
        /// </summary>
        public void DienstStoppen(string name) { Op("DienstStoppen", name); DienstLaeuft = false; }
        /// <summary>
        /// Refuses while the service runs, so tests see a failure if DienstStoppen is not called
        /// before it.
        /// </summary>
        public void DienstLoeschen(string name)
        {
            Op("DienstLoeschen", name);
            if (DienstLaeuft) throw new InvalidOperationException("laeuft noch");
            DienstDef = null;
        }
        /// <summary>
        /// Always reports 0 and only counts the call.
        /// </summary>
        public int EigeneProzesseBeenden(string exe) { Op("EigeneProzesseBeenden", exe); Beendet++; return 0; }
        /// <summary>
        /// Null when either the key or the value name is absent.
        /// </summary>
        public object? RegistryWert(string schluessel, string name)
            => Reg.TryGetValue(schluessel, out var w) ? w.GetValueOrDefault(name) : null;
        public bool RegistrySchluesselExistiert(string schluessel) => Reg.ContainsKey(schluessel);
        /// <summary>
        /// Creates the key on first use, so setting a value under a new key needs no separate call.
        /// </summary>
        public void RegistryWertSetzen(string schluessel, string name, object wert)
        {
            Op("RegistryWertSetzen", schluessel + @"\" + name);
            if (!Reg.TryGetValue(schluessel, out var w))
                Reg[schluessel] = w = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            w[name] = wert;
        }
        /// <summary>
        /// A missing key or value is ignored; the call is logged either way.
        /// </summary>
        public void RegistryWertLoeschen(string schluessel, string name)
        {
            Op("RegistryWertLoeschen", schluessel + @"\" + name);
            if (Reg.TryGetValue(schluessel, out var w)) w.Remove(name);
        }
        public void RegistrySchluesselLoeschen(string schluessel) { Op("RegistrySchluesselLoeschen", schluessel); Reg.Remove(schluessel); }
        /// <summary>
        /// Unlike DateiSchreiben, this creates the parent folder instead of requiring it.
        /// </summary>
        public void AuftragSchreiben(string pfad, string inhalt)
        {
            Op("AuftragSchreiben", pfad);
            var ordner = Path.GetDirectoryName(pfad)!;
            Ordner.Add(ordner);
            AuftragsOrdner.Add(ordner);
            Dateien[pfad] = inhalt;
            // Deserialization happens only when a Dienstantwort is set; its non-null answer is
            // written next to the order as koppeln-ergebnis.json, and a null answer leaves no
            // result file.
            var antwort = Dienstantwort?.Invoke(
                JsonSerializer.Deserialize<KoppelAuftrag>(inhalt, ScreenTimeJson.Options)!);
            if (antwort != null)
                Dateien[Path.Combine(ordner, "koppeln-ergebnis.json")] =
                    JsonSerializer.Serialize(antwort, ScreenTimeJson.Options);
        }

        /// <summary>
        /// Each path read through DateiLesen, in call order, duplicates kept; DateiLesenBegrenzt
        /// does not add to it.
        /// </summary>
        public List<string> UnbegrenztGelesen = new();

        public string? DateiLesen(string pfad)
        {
            UnbegrenztGelesen.Add(pfad);
            return Dateien.GetValueOrDefault(pfad);
        }
        /// <summary>
        /// Null when the file is missing or its UTF-8 size exceeds maxBytes; "ä" is two bytes, so
        /// maxBytes 1 returns null for it.
        /// </summary>
        public string? DateiLesenBegrenzt(string pfad, int maxBytes)
        {
            var t = Dateien.GetValueOrDefault(pfad);
            return t is null || Encoding.UTF8.GetByteCount(t) > maxBytes ? null : t;
        }
        public Dictionary<string, SetupVerknuepfung> Verknuepfungen = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Needs the parent folder; replaces any earlier shortcut at the same path.
        /// </summary>
        public void VerknuepfungAnlegen(SetupVerknuepfung v)
        {
            Op("VerknuepfungAnlegen", v.Pfad);
            if (!Ordner.Contains(Path.GetDirectoryName(v.Pfad)!)) throw new DirectoryNotFoundException(v.Pfad);
            Verknuepfungen[v.Pfad] = v;
            Dateien[v.Pfad] = "LNK"; // ohne das gehört die Verknüpfung nicht zum Ordner
        }
        /// <summary>
        /// Removes both the marker file and the shortcut record.
        /// </summary>
        public void DateiLoeschen(string pfad) { Op("DateiLoeschen", pfad); Dateien.Remove(pfad); Verknuepfungen.Remove(pfad); }
        /// <summary>
        /// True when nothing lies strictly below pfad; the folder itself, and whether it exists, do
        /// not matter.
        /// </summary>
        public bool OrdnerLeer(string pfad) => !Dateien.Keys.Any(k => Unter(k, pfad)) && !Ordner.Any(o => Unter(o, pfad));
        public string? VerknuepfungZiel(string pfad) => Verknuepfungen.GetValueOrDefault(pfad)?.Ziel;
        /// <summary>
        /// Depends only on Links and pfad: true when pfad is a link itself or lies below one.
        /// </summary>
        public bool LinkImPfad(string wurzel, string pfad)
            => Links.Any(l => l.Equals(pfad, StringComparison.OrdinalIgnoreCase) || Unter(pfad, l));
        /// <summary>
        /// Returns only direct child names: for key "A\B", "A\B\C" yields "C" while "A\B\C\D" is
        /// skipped.
        /// </summary>
        public IReadOnlyList<string> RegistryUnterschluessel(string schluessel)
        {
            var pre = schluessel.TrimEnd('\\') + "\\";
            return Reg.Keys.Where(k => k.StartsWith(pre, StringComparison.OrdinalIgnoreCase) && !k[pre.Length..].Contains('\\'))
                .Select(k => k[pre.Length..]).ToList();
        }
        /// <summary>
        /// Only the length is kept: three bytes become "BYTES:3".
        /// </summary>
        public void DateiSchreibenBytes(string pfad, byte[] inhalt)
        {
            Op("DateiSchreibenBytes", pfad);
            if (!Ordner.Contains(Path.GetDirectoryName(pfad)!)) throw new DirectoryNotFoundException(pfad);
            Dateien[pfad] = "BYTES:" + inhalt.Length;
        }
        /// <summary>
        /// Does not go through Op, so it is neither logged nor affected by Fehler.
        /// </summary>
        public bool AdminVertraut(string sid)
        {
            if (AdminPruefungFehler) throw new IOException("Testfehler AdminVertraut");
            return AdminSids.Contains(sid);
        }

        /// <summary>
        /// Strictly below, ignoring case and trailing separators: for ordner "C:\A\", "C:\A\b.txt"
        /// is below, while "C:\AB" and "C:\A\" are not.
        /// </summary>
        private static bool Unter(string pfad, string ordner)
        {
            var basis = ordner.TrimEnd('\\', '/');
            return pfad.Length > basis.Length + 1 && pfad.StartsWith(basis, StringComparison.OrdinalIgnoreCase)
                && (pfad[basis.Length] == '/' || pfad[basis.Length] == '\\');
        }
        /// <summary>
        /// Central hook for logging, injected failures and link detection on the argument.
        /// </summary>
        private void Op(string name, string arg)
        {
            if (Fehler.Contains(name)) throw new IOException("Testfehler " + name);
            Ops.Add(name + "|" + arg);
            // Ein Pfad innerhalb eines Ordners, den ein Link ersetzt hat, schreibt in einen
            // fremden Ordner – genau das unterbindet der echte Wächter vor dem Zugriff. Im Fake
            // steht er danach in DurchLink und gilt als verletzt.
            if (Wettlauf.Any(d => string.Equals(arg, d, StringComparison.OrdinalIgnoreCase) || Unter(arg, d)))
                DurchLink.Add(name + "|" + arg);
        }

        /// <summary>
        /// The same list as Ops, not a copy.
        /// </summary>
        public IEnumerable<string> Aenderungen => Ops;

        /// <summary>
        /// Matches the full operation name because "|" is appended, so "Datei" does not match
        /// "DateiKopieren"; returns -1 when the operation never happened.
        /// </summary>
        public int Index(string opPrefix) => Ops.FindIndex(o => o.StartsWith(opPrefix + "|", StringComparison.Ordinal));
        /// <summary>
        /// Counts before Op, so a call made to fail through Fehler still raises ServerAbfragen.
        /// </summary>
        public bool ServerErreichbar() { ServerAbfragen++; Op("ServerErreichbar", "https://cloud.example/healthz"); return Server; }
    }

    /// <summary>
    /// Answers every question with the one value given to the constructor and counts how often it
    /// was asked.
    /// </summary>
    private sealed class FakeFrage : IBestaetigung
    {
        bool antwort;

        public FakeFrage(bool antwort) => this.antwort = antwort;
        public int Gefragt;
        public bool Fragen(string text) { Gefragt++; return antwort; }
    }

    /// <summary>
    /// Alle returns a fresh copy, so later changes to Liste do not alter a list already handed out.
    /// </summary>
    private sealed class FakeSitzungen : ISitzungen
    {
        public List<WtsSitzung> Liste = new();
        public IReadOnlyList<WtsSitzung> Alle() => Liste.ToList();
    }

    /// <summary>
    /// Serves Regel as the policy, no grants and no decisions, and records confirmed versions and
    /// reported usage; requests are dropped.
    /// </summary>
    private sealed class FakeKanal : IPolicyChannel
    {
        public PolicyEnvelope? Regel;
        public Exception? Wirft;

        public PolicyEnvelope? HoleRegel() => Regel;
        public IReadOnlyList<ScreenTimeGrant> HoleFreigaben() => Array.Empty<ScreenTimeGrant>();
        public IReadOnlyList<AnfrageEntscheidung> HoleEntscheidungen() => Array.Empty<AnfrageEntscheidung>();
        public void BestaetigeRegel(int version) => Bestaetigt.Add(version);
        public void MeldeNutzung(DateOnly tag, long sekunden)
        {
            // The preset exception is thrown before anything is recorded, so a failed report
            // leaves Nutzung unchanged.
            if (Wirft != null) throw Wirft;
            Nutzung.Add((tag, sekunden));
        }
        public void MeldeAnfrage(ScreenTimeRequest anfrage) { }
        public List<(DateOnly Tag, long Sek)> Nutzung = new();
        public List<int> Bestaetigt = new();
    }

    /// <summary>
    /// With Kaputt set, every report throws an IOException and nothing is recorded.
    /// </summary>
    private sealed class FakeMelder : IDienstStatusMelder
    {
        public List<DienstStatus> Liste = new();
        public bool Kaputt;
        public void Melden(DienstStatus s) { if (Kaputt) throw new IOException("voll"); Liste.Add(s); }
    }

    /// <summary>
    /// Wall, monotonic and awake time move separately so tests can tell sleep from use.
    /// </summary>
    private sealed class Uhr
    {
        public DateTimeOffset Wall;
        // Das System läuft schon einige Stunden, als das Kind sich anmeldet.
        public TimeSpan Mono = TimeSpan.FromHours(5);
        // Die wache Zeit: Schlaf des Rechners gehört ihr nicht zu.
        public TimeSpan Wach = TimeSpan.FromHours(5);
        /// <summary>
        /// Starting from 5 h, Schlafen(2 h) and then Weiter(1 h) leave Mono at 8 h and Wach at 6 h.
        /// </summary>
        public void Weiter(TimeSpan d) { Wall += d; Mono += d; Wach += d; }
        public void Schlafen(TimeSpan d) { Wall += d; Mono += d; }
    }

    /// <summary>
    /// Replaces the real pairing: records its arguments, can fail on demand, and otherwise leaves a
    /// fixed device token and relay channel state behind.
    /// </summary>
    private sealed class FakeKoppler
    {
        public int Aufrufe;
        public string? Code, Geraet;
        public Uri? Relay;
        public Exception? Fehler;

        /// <summary>Wie die echte Kopplung legt sie Token und Kanal dort ab, wo der Wächter einlösen
        /// will.</summary>
        public Task<RelayPolicyChannel.KopplungErgebnis> Koppeln(Uri relay, string daten, string code, string geraet, IGeraeteTokenSpeicher t, CancellationToken ct)
        {
            // Recorded before the Fehler check, so a failed attempt is still visible to the test.
            Aufrufe++; Code = code; Geraet = geraet; Relay = relay;
            if (Fehler != null) throw Fehler;
            // Token and saved channel state carry the same device id as the returned result, so
            // the code that reads them back finds matching values.
            t.Schreiben("d_0123456789abcdef01234567", "vdt_testtoken_0123456789");
            new RelayKanalStore(daten, null).Speichern(new RelayKanalZustand
            {
                RelayUrl = relay.AbsoluteUri, DeviceId = "d_0123456789abcdef01234567",
                FamilyId = "f_0123456789abcdef01234567",
            });
            return Task.FromResult(new RelayPolicyChannel.KopplungErgebnis("d_0123456789abcdef01234567", "f_0123456789abcdef01234567"));
        }
    }

    /// <summary>
    /// Helper system with fixed answers: session 3, 7 s idle, never locked, and a monotonic time
    /// that never advances.
    /// </summary>
    private sealed class FakeHelferSys : IWaechterSystem
    {
        public DateTimeOffset WallNow => DateTimeOffset.Now;
        public TimeSpan Monotonic => TimeSpan.FromHours(1);
        public int OwnSessionId => 3;
        /// <summary>
        /// Liste starts with four processes of session 3; Foreground returns the first
        /// process, so Liste must not be empty.
        /// </summary>
        public List<WaechterProzess> Liste = [new(100, Spiel, 3), new(5, "explorer.exe", 3),
            new(50, "VELVERIO-Waechter-Setup.exe", 3), new(101, "vv-testspiel-a.exe", 3)];
        public List<int> Kills = new();
        /// <summary>
        /// Matches the pid of the setup-exe entry in Liste.
        /// </summary>
        public int OwnPid { get; set; } = 50;

        public WaechterProzess? Foreground() => Liste[0];
        public TimeSpan Idle() => TimeSpan.FromSeconds(7);
        public bool SessionLocked() => false;
        public IReadOnlyList<WaechterProzess> Processes() => Liste.ToList();
        /// <summary>
        /// Every kill is recorded and reported as successful.
        /// </summary>
        public bool Kill(int pid, string expectedName) { Kills.Add(pid); return true; }
    }

    /// <summary>
    /// Records each message sent and returns the preset Antwort, null by default.
    /// </summary>
    private sealed class FakeDienst : IDienstVerbindung
    {
        public List<HelferMeldung> Gesendet = new();
        public DienstAntwort? Antwort;
        public DienstAntwort? Senden(HelferMeldung m) { Gesendet.Add(m); return Antwort; }
    }

    /// <summary>
    /// Shows nothing; either records the title and text or throws the preset exception first.
    /// </summary>
    private sealed class FakeErinnerung : IErinnerung
    {
        public Exception? Wirft;
        public List<(string Titel, string Text)> Liste = new();
        public void Zeigen(string titel, string text)
        {
            if (Wirft != null) throw Wirft;
            Liste.Add((titel, text));
        }
    }

    /// <summary>Hält fest, ob der Wächter den eigenen Browser aufgemacht hat – und startet ihn
    /// damit nicht wirklich.</summary>
    private sealed class FakeFenster : IFensterOeffner
    {
        public List<string> Urls = new();
        public void Oeffnen(string url) => Urls.Add(url);
    }

    /// <summary>
    /// Paths under the scratch root go to the real file system or WindowsSetupSystem, everything
    /// else to the FakeSetup; calls routed to the real side skip FakeSetup.Op, so they are not
    /// logged and Fehler does not apply to them.
    /// </summary>
    private sealed class ScratchStartmenue : ISetupSystem
    {
        FakeSetup setup;
        WindowsSetupSystem windows;
        string wurzel;

        public ScratchStartmenue(FakeSetup f, WindowsSetupSystem w, string wurzel)
        {
            setup = f;
            windows = w;
            this.wurzel = wurzel;
        }

        /// <summary>
        /// Compares full paths against the root plus a backslash, so the root itself and siblings
        /// such as "...\scratchX" count as outside.
        /// </summary>
        bool Echt(string p) =>
            Path.GetFullPath(p).StartsWith(Path.GetFullPath(wurzel).TrimEnd('\\') + "\\",
                StringComparison.OrdinalIgnoreCase);

        public bool IstAdmin => setup.IstAdmin;
        public string EigeneExe => setup.EigeneExe;
        public SetupKonto Konto(string name) => setup.Konto(name);
        public bool DateiExistiert(string pfad) => Echt(pfad) ? File.Exists(pfad) : setup.DateiExistiert(pfad);
        public bool OrdnerExistiert(string pfad) => Echt(pfad)
            ? Directory.Exists(pfad) : setup.OrdnerExistiert(pfad);
        public void OrdnerAnlegen(string pfad)
        {
            if (Echt(pfad)) Directory.CreateDirectory(pfad);
            else setup.OrdnerAnlegen(pfad);
        }

        /// <summary>
        /// Always goes to the fake, even for paths under the scratch root, as do the copy, write
        /// and append calls below.
        /// </summary>
        public void DatenOrdnerSchuetzen(string pfad) => setup.DatenOrdnerSchuetzen(pfad);

        public void DateiKopieren(string von, string nach) => setup.DateiKopieren(von, nach);
        public void DateiSchreiben(string pfad, string inhalt) => setup.DateiSchreiben(pfad, inhalt);
        public void DateiAnhaengen(string pfad, string text) => setup.DateiAnhaengen(pfad, text);
        public void OrdnerLoeschen(string pfad)
        {
            if (Echt(pfad)) windows.OrdnerLoeschen(pfad);
            else setup.OrdnerLoeschen(pfad);
        }
        public void LaufendeExeEntfernen(string exe) => setup.LaufendeExeEntfernen(exe);
        public bool OrdnerLeer(string pfad) => Echt(pfad) ? windows.OrdnerLeer(pfad) : setup.OrdnerLeer(pfad);
        public bool ServerErreichbar() => setup.ServerErreichbar();

        public SetupDienst? Dienst(string name) => setup.Dienst(name);
        public void DienstEinrichten(DienstDefinition d) => setup.DienstEinrichten(d);
        public void DienstStarten(string name) => setup.DienstStarten(name);
        public void DienstStoppen(string name) => setup.DienstStoppen(name);
        public void DienstLoeschen(string name) => setup.DienstLoeschen(name);
        public int EigeneProzesseBeenden(string exe) => setup.EigeneProzesseBeenden(exe);

        public object? RegistryWert(string schluessel, string name) => setup.RegistryWert(schluessel, name);
        public bool RegistrySchluesselExistiert(string schluessel) => setup.RegistrySchluesselExistiert(schluessel);
        public void RegistryWertSetzen(string schluessel, string name, object wert)
            => setup.RegistryWertSetzen(schluessel, name, wert);
        public void RegistryWertLoeschen(string schluessel, string name) => setup.RegistryWertLoeschen(schluessel, name);
        public void RegistrySchluesselLoeschen(string schluessel) => setup.RegistrySchluesselLoeschen(schluessel);
        public void AuftragSchreiben(string pfad, string inhalt) => setup.AuftragSchreiben(pfad, inhalt);
        public void DateiSchreibenBytes(string pfad, byte[] inhalt) => setup.DateiSchreibenBytes(pfad, inhalt);

        public string? DateiLesen(string pfad) => setup.DateiLesen(pfad);
        public IReadOnlyList<string> RegistryUnterschluessel(string schluessel) => setup.RegistryUnterschluessel(schluessel);
        public string? DateiLesenBegrenzt(string pfad, int maxBytes) => setup.DateiLesenBegrenzt(pfad, maxBytes);

        public void VerknuepfungAnlegen(SetupVerknuepfung v)
        {
            // Shortcuts can only be created on the real disk here; any path outside the scratch
            // root throws.
            if (!Echt(v.Pfad)) throw new InvalidOperationException("Test darf nur im Scratch anlegen: " + v.Pfad);
            windows.VerknuepfungAnlegen(v);
        }
        public string? VerknuepfungZiel(string pfad) => Echt(pfad) ? windows.VerknuepfungZiel(pfad) : setup.VerknuepfungZiel(pfad);
        public void DateiLoeschen(string pfad)
        {
            // Deleting outside the scratch root throws rather than falling back to the fake.
            if (!Echt(pfad)) throw new InvalidOperationException("Test darf nur im Scratch loeschen: " + pfad);
            windows.DateiLoeschen(pfad);
        }

        public bool LinkImPfad(string wurzel, string pfad) => setup.LinkImPfad(wurzel, pfad);
        public bool AdminVertraut(string sid) => setup.AdminVertraut(sid);
    }

    /// <summary>Kennt keinen Browser – nachgebildet, weil genau das im frischen Konto passiert.</summary>
    private sealed class WerfendesFenster : IFensterOeffner
    {
        /// <summary>
        /// Counts each attempt, made before the Win32Exception is thrown.
        /// </summary>
        public int Versuche;
        public void Oeffnen(string url) { Versuche++; throw new System.ComponentModel.Win32Exception(2, "kein Browser"); }
    }

    private sealed class FakeDienstProzesse : IDienstProzesse
    {
        /// <summary>
        /// When set, replaces the KindMeldung source entirely, and its result is returned
        /// unfiltered.
        /// </summary>
        public Func<int, IReadOnlyList<WaechterProzess>>? Quelle;
        public readonly List<(int Pid, string Name, int Sitzung)> Beendet = new();

        /// <summary>
        /// Without a Quelle, the processes come from KindMeldung and are narrowed to the session
        /// asked for; a Quelle returning null stands for an unreadable list.
        /// </summary>
        public IReadOnlyList<WaechterProzess> Sitzung(int sitzung)
            => Quelle != null ? Quelle(sitzung) : KindMeldung(sitzung).Prozesse
                .Where(p => p.SessionId == sitzung).ToList();

        /// <summary>
        /// Records the pid, expected name and session, and always reports success.
        /// </summary>
        public bool Beenden(int pid, string erwarteterName, int sitzung)
        {
            Beendet.Add((pid, erwarteterName, sitzung));
            return true;
        }
    }

    private sealed partial class FakeStarter : IHelferStarter
    {
        /// <summary>
        /// Each start with the session and the time Mono returned when it was called.
        /// </summary>
        public readonly List<(int Session, TimeSpan At)> Aufrufe = new();
        public bool Ergebnis = true;
        public Exception? Wirft;
        /// <summary>
        /// Returns zero unless a test points it at a clock of its own.
        /// </summary>
        public Func<TimeSpan> Mono = () => TimeSpan.Zero;

        /// <summary>
        /// The call is recorded before Wirft is checked, so failed starts also show up in Aufrufe.
        /// </summary>
        public bool Starten(int sitzung)
        {
            Aufrufe.Add((sitzung, Mono()));
            if (Wirft != null) throw Wirft;
            return Ergebnis;
        }
    }
}
