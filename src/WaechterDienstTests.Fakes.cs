using System.ComponentModel;
using System.Net.Http.Json;
using System.Threading.Channels;
using System.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FenvaRix;

public static partial class WaechterDienstTests
{
    private sealed partial class FakeStarter : IHelferStarter
    {
    }

    /// <summary>Die Teile eines Helferschutz-Laufs: Kern, Uhr, die Fakes und
    /// die Schalter für den Helfer.</summary>
    private sealed record HelferschutzLauf(
        DienstKern Kern,
        Uhr Uhr,
        FakeSitzungen Sitzungen,
        FakeMelder Melder,
        FakeDienstProzesse Prozesse,
        FakeStarter Starter,
        Func<bool> HelferDa,
        Action<bool> HelferSetzen);

    /// <summary>Eine native Startschicht, die jeden Schritt mitschreibt und deren
    /// Token-, Umgebungs- und Prozessschritt gelingen oder scheitern kann.</summary>
    private sealed class FakeStartNativ : IHelferStartNativ
    {
        public readonly List<string> Log = new();

        public bool TokenOk = true;

        public bool UmgebungOk = true;

        public bool ProzessOk = true;

        public (string EigeneExe, string Args, nint Umgebung)? Gestartet;

        public bool Token(int sitzung, out nint token)
        {
            Log.Add($"token {sitzung}");
            // A failed token step still hands out 0, so a later free call would log "token-frei
            // 0".
            token = TokenOk ? 11 : 0;
            return TokenOk;
        }

        public bool Umgebung(nint token, out nint umgebung)
        {
            Log.Add("umgebung");
            umgebung = UmgebungOk ? 22 : 0;
            return UmgebungOk;
        }

        public bool Prozess(nint token, string exe, string zeile, nint umgebung, string ordner)
        {
            Log.Add("prozess");
            // The start is recorded before ProzessOk is checked, so Gestartet is set even when the
            // process step fails.
            Gestartet = (exe, zeile, umgebung);
            return ProzessOk;
        }

        /// <summary>
        /// Freeing only logs the handle. With the success values this reads "umgebung-frei 22" and
        /// "token-frei 11", which shows which handle was freed and in what order.
        /// </summary>
        public void UmgebungFreigeben(nint umgebung) => Log.Add($"umgebung-frei {umgebung}");

        public void TokenFreigeben(nint token) => Log.Add($"token-frei {token}");
    }

    /// <summary>Eine Erinnerung, die die Hinweise sammelt und die Frage nach dem
    /// Aufmachen – die Annahme, die Ablehnung oder offen.</summary>
    private sealed class FrageErinnerung : IErinnerung
    {
        public List<string> Hinweise = new();

        public List<string> GestellteFragen = new();

        public bool? Antwort = true;

        public Action? Offen;

        public void Zeigen(string titel, string text) => Hinweise.Add(text);

        public void Fragen(string titel, string text, Action ja)
        {
            GestellteFragen.Add(text);
            // True runs the callback at once. Null stores it in Offen so a test can accept later.
            // False drops it, which counts as a refusal.
            if (Antwort == true) ja();
            else if (Antwort == null) Offen = ja;
        }
    }

    /// <summary>Ein Kanal, der die gemeldeten Anfragen sammelt.</summary>
    private sealed class ZaehlKanal : IPolicyChannel
    {
        public PolicyEnvelope? Regel;

        public List<ScreenTimeRequest> Anfragen = new();

        public PolicyEnvelope? HoleRegel() => Regel;

        public IReadOnlyList<ScreenTimeGrant> HoleFreigaben() => Array.Empty<ScreenTimeGrant>();

        public IReadOnlyList<AnfrageEntscheidung> HoleEntscheidungen() => Array.Empty<AnfrageEntscheidung>();

        public void BestaetigeRegel(int version)
        {
        }

        public void MeldeNutzung(DateOnly tag, long sekunden)
        {
        }

        public void MeldeAnfrage(ScreenTimeRequest anfrage) => Anfragen.Add(anfrage);
    }

    /// <summary>Ein Oeffner, der die Versuche zaehlt und immer wirft.</summary>
    private sealed class WirftFenster : IFensterOeffner
    {
        public int Versuche;

        public void Oeffnen(string url)
        {
            // The attempt is counted before the throw, so Versuche includes every failed open.
            Versuche++;
            throw new Win32Exception(5 /* ERROR_ACCESS_DENIED */);
        }
    }

    /// <summary>Ein Kontext, der jede Arbeit nur als angenommen zaehlt, ohne
    /// ihren Aufruf zu machen.</summary>
    private sealed class StehenderKontext : SynchronizationContext
    {
        public int Angenommen;

        /// <summary>
        /// Post never runs the callback, so queued work stays pending forever. Interlocked keeps
        /// the count exact when several threads post at once.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => Interlocked.Increment(ref Angenommen);
    }

    /// <summary>Eine Verbindung, deren Antwort erst nach einer kurzen Weile kommt
    /// und eine Kinderseite mit der übergebenen Adresse anordnet.</summary>
    private sealed class AsyncDienst : IDienstVerbindung
    {
        private string url;

        public AsyncDienst(string url) => this.url = url;

        /// <summary>
        /// Senden blocks the calling thread until the delayed answer is ready.
        /// </summary>
        public DienstAntwort Senden(HelferMeldung m) => Lesen().GetAwaiter().GetResult();

        private async Task<DienstAntwort> Lesen()
        {
            // The await resumes on the current SynchronizationContext. If that is a
            // StehenderKontext, Lesen never finishes and Senden blocks for good.
            await Task.Delay(30);
            var befehl = new HelferAktion("kind-seite", "", 0, url, 0, null, null);
            return new DienstAntwort(true, null, new List<HelferAktion>(1) { befehl });
        }
    }

    /// <summary>Eine Verbindung, die die Meldungen der Hilfe zaehlt und sammelt
    /// und eine vorgegebene Antwort liefert.</summary>
    private sealed class ZaehlDienst : IDienstVerbindung
    {
        private Func<DienstAntwort> _antwort;

        public int Fragen;

        public List<HelferMeldung> Gesendet;

        public ZaehlDienst(Func<DienstAntwort> antwort)
        {
            _antwort = antwort;
            Gesendet = new List<HelferMeldung>();
        }

        public DienstAntwort Senden(HelferMeldung m)
        {
            Fragen++;
            // The message is stored before the answer function runs, so it stays recorded even if
            // that function throws.
            Gesendet.Add(m);
            return _antwort.Invoke();
        }
    }

    /// <summary>Eine Bestaetigung, die jeden Text merkt und „Nein“
    /// antwortet.</summary>
    private sealed class MerkFrage : IBestaetigung
    {
        public readonly List<string> Texte = new();

        public bool Fragen(string text)
        {
            Texte.Add(text);
            // This fake always answers no, so any flow that asks for confirmation stops there.
            return false;
        }
    }

    /// <summary>Ein System mit drei Prozessen (Spiel, Explorer, Wächter-Setup),
    /// das Beenden und Schliessen nur mitschreibt.</summary>
    private sealed class SanftHelferSys : IWaechterSystem
    {
        public List<WaechterProzess> Liste;

        public List<int> Kills;

        public List<int> Gefragt;

        public DateTimeOffset WallNow => DateTimeOffset.Now;

        public TimeSpan Monotonic => TimeSpan.FromHours(1);

        public int OwnSessionId => 3;

        public int OwnPid => 50;

        /// <summary>
        /// The foreground is always the first entry, which the constructor sets to pid 100.
        /// </summary>
        public WaechterProzess Foreground() => Liste[0];

        public TimeSpan Idle() => TimeSpan.Zero;

        public bool SessionLocked() => false;

        /// <summary>
        /// Callers get a copy, so changing the returned list leaves Liste alone.
        /// </summary>
        public IReadOnlyList<WaechterProzess> Processes() => Liste.ToList();

        public bool Kill(int pid, string expectedName)
        {
            // Nothing is removed from Liste, so a "killed" process keeps showing up in Processes.
            Kills.Add(pid);
            return true;
        }

        public bool Schliessen(int pid, string expectedName)
        {
            // Like Kill, this only records the pid and reports success.
            Gefragt.Add(pid);
            return true;
        }

        public SanftHelferSys()
        {
            Liste = new List<WaechterProzess>
            {
                new(100, Spiel, 3, true),
                new(5, "explorer.exe", 3, true),
                new(50, "VELVERIO-Waechter-Setup.exe", 3, true),
            };
            Kills = new List<int>();
            Gefragt = new List<int>();
        }
    }

    /// <summary>Ein Strom, der eine Länge angibt, aber nur eine andere Zahl
    /// Bytes liefert.</summary>
    private sealed class WachsenderStrom : Stream
    {
        private int _angeblich;

        private int _tatsaechlich;

        public int Geliefert;

        public WachsenderStrom(int angeblich, int tatsaechlich)
        {
            _angeblich = angeblich;
            _tatsaechlich = tatsaechlich;
        }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        /// <summary>
        /// Length reports the claimed size, not what Read delivers. A reader that trusts it gets
        /// fewer or more bytes than announced.
        /// </summary>
        public override long Length => _angeblich;

        public override long Position
        {
            // Position counts the bytes delivered so far.
            get => Geliefert;
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // With count 4096, tatsaechlich 10 and nothing read yet, zahl is 10. The next call
            // returns 0, which ends the stream.
            var zahl = Math.Min(count, _tatsaechlich - Geliefert);
            // Every delivered byte has the same value, so only the amount delivered matters.
            Array.Fill<byte>(buffer, 65, offset, zahl);
            Geliefert += zahl;
            return zahl;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>Die Teile eines Laufs ohne Helferantwort: Kern, Uhr, Melder und
    /// der Schalter für den Helfer.</summary>
    private sealed record StandbyLauf(DienstKern Kern, Uhr Uhr, FakeMelder Melder, Action<bool> HelferSetzen);

    /// <summary>Eine Bestaetigung, die jeden Text merkt und fest vorgegeben
    /// antwortet.</summary>
    private sealed class FrageProtokoll : IBestaetigung
    {
        private bool _antwort;

        public readonly List<string> Texte;

        public FrageProtokoll(bool antwort)
        {
            _antwort = antwort;
            Texte = new List<string>();
        }

        public bool Fragen(string text)
        {
            Texte.Add(text);
            // The answer is fixed at construction, and every asked text is kept in order.
            return _antwort;
        }
    }
}
