using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace FenvaRix;

/// <summary>
/// Der Windows-Dienst "VELVERIOWaechter" (<c>--waechter-dienst</c>): setzt die Regel fuer das Kinderkonto
/// im Takt durch (DienstKern), bedient Helfer und Einstiege ueber die Pipe, zeigt die lokale Sperrseite,
/// haelt den Relay-Kanal einer Kopplung, arbeitet den Kopplungsauftrag des Setups ab, pflegt die Symbole
/// und prueft auf Updates. Ausserhalb des Dienststeuerungs-Managers laeuft derselbe Host als Konsole.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WaechterDienstHost
{
    public static async Task<int> Run(string[] args)
    {
        var builder = Host.CreateApplicationBuilder();
        // Under the Service Control Manager this runs as a Windows service, otherwise as a console
        // host.
        builder.Services.AddWindowsService(o => o.ServiceName = WaechterDienstNamen.Dienst);
        builder.Services.AddHostedService<Dienst>();
        using var host = builder.Build();
        await host.RunAsync();
        return 0;
    }

    private sealed class Dienst : BackgroundService
    {
        private readonly WaechterPfade P = WaechterPfade.Standard();
        private readonly Lock logSperre = new();

        /// <summary>
        /// Every line goes to the console. The file write is best effort, and IO or access errors
        /// only skip the file.
        /// </summary>
        private void Log(string text)
        {
            var zeile = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {text}";
            lock (logSperre)
            {
                Console.WriteLine(zeile);
                try
                {
                    Directory.CreateDirectory(P.Logs);
                    File.AppendAllText(Path.Combine(P.Logs, "waechter-dienst.log"), zeile + Environment.NewLine);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }

        private void LogObjekt(object o) => Log(JsonSerializer.Serialize(o, o.GetType(), ScreenTimeJson.Options));

        protected override Task ExecuteAsync(CancellationToken ct) =>
            DienstStart.Geschuetzt(Lauf, Log, Environment.Exit, ct);

        private async Task Lauf(CancellationToken ct)
        {
            Log($"Dienst {WaechterDienstNamen.Version} startet");
            WaechterKonfig? konfig;
            // Setup writes the configuration before the service starts; without it nothing is enforced.
            while ((konfig = WaechterKonfig.Lesen(P.Konfig)) == null)
            {
                Log("Konfiguration fehlt oder ist unlesbar: " + P.Konfig + " - neuer Versuch in 60 s");
                await Task.Delay(DienstStart.Wiederholung, ct);
            }
            // The built-in Administrators group, handed to the token file, state store and program
            // service.
            IReadOnlyCollection<SecurityIdentifier> admins =
                [new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)];
            DienstKern? kern = null;
            // Helfer reads kern lazily because kern is only assigned below. Before that it yields
            // null.
            var status = new UpdateStatusHalter(WaechterDienstNamen.Version) { Helfer = () => kern?.HelferSchutz! };
            var anbindung = new DienstRelayAnbindung(P, new DpapiGeraeteToken(WaechterKopplung.TokenDatei(P), admins),
                () => DateTimeOffset.Now, Log, admins, statusZusatz: status.Heartbeat);
            // Starts on the folder channel. A relay, when paired, is swapped in without replacing
            // the kern's channel object.
            var kanal = new UmschaltKanal(new DateiPolicyChannel(Directory.CreateDirectory(P.Kanal).FullName));
            var relay = anbindung.Oeffnen(konfig.KindId, LogObjekt);
            if (relay != null) { relay.Starten(); kanal.Setzen(relay); }

            // The move renames a corrupt state file with a timestamp. A null result ends the run.
            kern = await DienstStart.ZustandOeffnen(() => new DienstKern(konfig, new WtsSitzungen(), kanal,
                    new DateiStatusMelder(P.Zustand), new WaechterStore(P.Zustand, admins),
                    () => DateTimeOffset.Now, WachUhr.Verstrichen, new DienstProzesseWindows(), null,
                    new HelferStarterWindows(P.Exe), WachUhr.Standard(Log))
                { ErsterStartNach = DienstKern.HelferErsterStart },
                () => File.Move(Path.Combine(P.Zustand, "waechter-zustand.json"),
                    Path.Combine(P.Zustand, $"waechter-zustand.defekt-{DateTimeOffset.Now:yyyyMMddHHmmss}.json")),
                Log, Task.Delay, ct);
            if (kern == null) return;
            kern.Waechter.Protokoll = Log;

            await using var seite = await WaechterSperrseite.StartenAsync(kern.Waechter);
            kern.SperrseitenUrl = seite.Url;
            kern.WebsiteSeitenUrl = seite.WebUrl;
            kern.KindSeitenUrl = seite.KindUrl;
            // The background jobs end with the loop, also when it ends by an exception.
            using var stopp = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Pipe access is limited to the service's own account and the child account from the
            // configuration.
            var pipe = WaechterPipe.ServerAsync(WaechterDienstNamen.Pipe,
                WaechterPipe.Sicherheit(WindowsIdentity.GetCurrent().User!, new SecurityIdentifier(konfig.KindSid)),
                P.Exe, kern.Meldung, stopp.Token);
            var programme = ProgrammDienst.Starten(kern.Waechter, Path.Combine(P.Daten, "programme"), admins,
                () => kanal.Aktuell, Log, stopp.Token);
            var update = UpdateDienst.LaufAsync(P, konfig.KindKonto, status, Log, stopp.Token);
            var gesund = new GesundMelder(P.Update, WaechterDienstNamen.Version, () => DateTimeOffset.Now, Log);
            Log($"Dienst laeuft: Kind {konfig.KindKonto}, Pipe {WaechterDienstNamen.Pipe}, Sperrseite {seite.KindUrl()}, "
                + (relay == null ? "Kanal Ordner" : "Kanal Relay"));

            // MinValue makes the first tick run the symbol upkeep at once, and then at most
            // hourly.
            var symbolPflege = DateTimeOffset.MinValue;
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    var ds = kern.Takt();
                    gesund.Pruefen(UpdateGesundheit.HerzschlagAngenommen(relay), ds, kern.Waechter.Zustand.Regel);
                    // A pairing order from setup replaces the channel; the rule counters start over for the relay.
                    if (await anbindung.AuftragAbarbeiten(konfig.KindId, LogObjekt, ct) is { } neu)
                    {
                        // The new channel is started and switched in before the old one is
                        // disposed, so the kern always has a live channel.
                        neu.Starten();
                        kanal.Setzen(neu);
                        if (relay != null) await relay.DisposeAsync();
                        relay = neu;
                        kern.RegelzaehlerFuerRelayZuruecksetzen();
                    }
                    if (DateTimeOffset.Now - symbolPflege > TimeSpan.FromHours(1))
                    {
                        symbolPflege = DateTimeOffset.Now;
                        SymbolPflegeWindows.Dienst(P, konfig, Log);
                    }
                    await Task.Delay(Waechter.Takt, ct);
                }
            }
            finally
            {
                // Cancelling first lets the background tasks end. Only cancellation is swallowed
                // while awaiting them.
                stopp.Cancel();
                foreach (var t in new[] { pipe, programme, update })
                    try { await t; } catch (Exception e) when (e is OperationCanceledException) { }
                // Disposed after the background tasks, since the program service may still read
                // kanal.Aktuell.
                if (relay != null) await relay.DisposeAsync();
                Log("Dienst beendet");
            }
        }
    }
}
