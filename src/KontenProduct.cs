/*
 * Starts a local web view of accounts, or runs a one-time console flow that creates the first
 * owner when the --owner-setup option is given. Run parses the arguments and picks one of these
 * two paths. In the web path it builds a slim app that listens only on loopback addresses with
 * ports chosen by the operating system. It then prints the preferred origin, may open a browser,
 * and waits for shutdown. Expected failures become exit code 1 with a message.
 */
using System.Net; using System.Globalization;using System.Diagnostics; 
using System.Net.Http.Json; using System.Net.Security; using System.Reflection; using System.Security.Principal; using System.Text; using System.Text.RegularExpressions;
using System.Text.Json; using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder; using Microsoft.Extensions.Configuration; using Microsoft.Extensions.Logging; using Microsoft.Extensions.Hosting; using Microsoft.AspNetCore.Hosting;
namespace FenvaRix;
public static partial class KontenProduct{
 /// <summary>
 /// Used when --data-dir is absent; "accounts" and "families" are created below this root.
 /// </summary>
 public static string DefaultRoot=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"VELVERIO-Family","local");
 /// <summary>
 /// The data directory is only prepared for an interactive console; otherwise OwnerSetup refuses on
 /// its own. Exit codes are 0 for success, 1 for errors and 2 when OwnerSetup is cancelled. A
 /// failure to start the browser is reported but does not stop the server.
 /// </summary>
 public static async Task<int>Run(string[] args){try{var(root,owner,browser)=Parse(args); if(owner){var c=new ConsoleOwnerSetup(); if(c.Interactive)PrivateStoreFiles.PrepareDirectory(root); return OwnerSetup.Run(new KontenStore(Path.Combine(root,"accounts")),c);} var app=Build(root); try{await app.StartAsync();var origin=PreferredOrigin(app);Console.WriteLine("FAMILY_ORIGIN "+origin);Console.WriteLine("Family – lokale Kontenansicht. Beenden mit Strg+C.");Console.WriteLine("Erstbesitzer nur lokal einrichten: FenvaRix.exe --owner-setup (bei eigenem Datenordner denselben --data-dir verwenden).");Console.WriteLine("Keine Geräte-/DNS-Bindung, keine automatische Bestandsmigration und keine Schutzgarantie.");if(browser)try{Process.Start(new ProcessStartInfo(origin+"/"){UseShellExecute=true});}catch{Console.WriteLine("Browser nicht geöffnet; lokale Adresse manuell öffnen.");}await app.WaitForShutdownAsync();return 0;}finally{if(app!=null)await app.DisposeAsync();}}catch(KontenFehler e){Console.Error.WriteLine(e.Message);return 1;}catch(Exception e)when(e is IOException||e is UnauthorizedAccessException||e is InvalidOperationException||e is ArgumentException){Console.Error.WriteLine("Lokaler Kontenstart nicht sicher möglich. Daten nicht zurückgesetzt. Pfad, Rechte und laufende Instanzen prüfen.");return 1;}}
 /// <summary>
 /// Each option may appear only once, compared ordinally. --data-dir takes the next argument, which
 /// must be fully qualified and must not start with "--". If it fails these checks, break skips the
 /// continue and reaches the throw after the switch. For example, "--data-dir --no-browser" throws,
 /// and "\\host\share" is rejected after normalization.
 /// </summary>
 internal static(string root,bool owner,bool browser)Parse(string[] args){string root=DefaultRoot;bool owner=false,browser=true,hasPath=false;var seen=new HashSet<string>(StringComparer.Ordinal);for(int i=0;i<args.Length;i++){if(!seen.Add(args[i]))throw new KontenFehler(400,"Doppelte Startoption.");switch(args[i]){case"--konten":continue;case"--owner-setup":owner=true;continue;case"--no-browser":browser=false;continue;case"--data-dir":if(!hasPath&&++i<args.Length&&Path.IsPathFullyQualified(args[i])&&!args[i].StartsWith("--",StringComparison.Ordinal)){root=Path.GetFullPath(args[i]);hasPath=true;if(root.StartsWith(@"\\",StringComparison.Ordinal))throw new KontenFehler(400,"Keine Netzwerkfreigabe als Kontenspeicher.");continue;}break;default:throw new KontenFehler(400,"Unbekannte Konten-Startoption. Zugangsdaten sind als Startparameter verboten.");}throw new KontenFehler(400,"--data-dir benötigt einen absoluten privaten lokalen Datenpfad.");}return(root,owner,browser);}
 /// <summary>
 /// Clearing the configuration sources keeps environment variables and settings files from changing
 /// the host. Port 0 lets the operating system pick a free port. The IPv6 listener is added only
 /// when the check, which callers may replace, returns true.
 /// </summary>
 internal static WebApplication Build(string root,Func<bool>? ipv6Available=null){PrivateStoreFiles.PrepareDirectory(root);var store=new KontenStore(Path.Combine(root,"accounts"));store.FirstOwnerAvailable();var b=WebApplication.CreateSlimBuilder(new WebApplicationOptions{Args=Array.Empty<string>(),ContentRootPath=AppContext.BaseDirectory});b.Configuration.Sources.Clear();b.Configuration.AddInMemoryCollection();b.WebHost.UseUrls((ipv6Available??IPv6LoopbackAvailable)()?new[]{"http://127.0.0.1:0","http://[::1]:0"}:new[]{"http://127.0.0.1:0"});b.Logging.ClearProviders();var app=b.Build(); // No Console/Error/Debug provider, no request/Kestrel/factory logs with request targets.
  KontenHttp.Map(app,store,new KontenSessions(store,TimeProvider.System),Path.Combine(root,"families"),()=>PreferredOrigin(app),null,ctx=>"http://"+new IPEndPoint(ctx.Connection.LocalIpAddress!,ctx.Connection.LocalPort)); return app;}
 internal static string PreferredOrigin(WebApplication app)=>app.Urls.FirstOrDefault(x=>x.StartsWith("http://[::1]:",StringComparison.Ordinal))??app.Urls.Single();
}
/// <summary>
/// Nothing is written until CreateFirstOwner, so every earlier return leaves the store unchanged. A
/// mismatch or refusal returns 1, and Esc or a failed confirmation returns 2.
/// </summary>
static class OwnerSetup{internal static int Run(KontenStore store,IOwnerSetup ui){if(!ui.Interactive){ui.Message("Besitzer-Einrichtung erfordert eine direkte lokale Konsole ohne Ein-/Ausgabeumleitung. Keine Zugangsdaten über Pipe, Datei oder Startparameter.");return 1;}if(!store.FirstOwnerAvailable()){ui.Message("Besitzer bereits eingerichtet. Kein Zurücksetzen oder Recovery durch Erstaktivierung.");return 1;}ui.Message("Einmalige lokale Besitzer-Einrichtung. Keine Bestandsdaten werden übernommen. Esc bricht ab.");var l=ui.Login();if(l==null)return 2;var p=ui.Password(false);if(p==null)return 2;var r=ui.Password(true);if(r==null)return 2;if(p!=r){ui.Message("Passwörter stimmen nicht überein. Nichts eingerichtet.");return 1;}if(!ui.Confirm()){ui.Message("Abgebrochen. Nichts eingerichtet.");return 2;}store.CreateFirstOwner(l,p);ui.Message("Besitzer und eigene leere Familie eingerichtet. Anwendung normal starten und anmelden. Kein Geräteschutz aktiviert.");return 0;}}
/// <summary>
/// Interactive requires that none of the standard streams is redirected, so input cannot arrive
/// through a pipe or file.
/// </summary>
internal sealed class ConsoleOwnerSetup : IOwnerSetup{public bool Interactive=>!Console.IsInputRedirected&&!Console.IsOutputRedirected&&!Console.IsErrorRedirected;public void Message(string message)=>Console.WriteLine(message);public string? Login()=>Read("Anmeldename (3–80 Zeichen: a-z, 0-9, . _ - @): ",false,80);public string? Password(bool repeat)=>Read(repeat?"Passwort wiederholen: ":"Neues Passwort (15–128 Zeichen, verdeckt): ",true,128);
 /// <summary>
 /// The limit of 10 is the length of "EINRICHTEN", and the match is exact and case-sensitive.
 /// </summary>
 public bool Confirm()=>Read("Eigene leere Familie anlegen? Zum Bestätigen EINRICHTEN eingeben: ",false,10)=="EINRICHTEN";
 /// <summary>
 /// ReadKey(true) hides keystrokes, so hidden input is never echoed. Control characters are
 /// ignored. Keys beyond the limit are dropped but flagged: with a limit of 80, an 81st character
 /// sets oversized, and Enter then throws instead of returning shortened input. Esc returns null at
 /// any point.
 /// </summary>
 static string? Read(string prompt,bool hidden,int limit){Console.Write(prompt);var b=new System.Text.StringBuilder();bool oversized=false;while(true){var k=Console.ReadKey(true);if(k.Key==ConsoleKey.Escape){Console.WriteLine();return null;}if(k.Key==ConsoleKey.Enter){Console.WriteLine();if(oversized)throw new KontenFehler(400,"Eingabe zu lang. Nichts eingerichtet; Einrichtung erneut starten. Eingaben werden nicht still gekürzt.");return b.ToString();}if(k.Key==ConsoleKey.Backspace){if(b.Length>0){b.Length--;if(!hidden)Console.Write("\b \b");}}else if(!char.IsControl(k.KeyChar))if(b.Length>=limit)oversized=true;else{b.Append(k.KeyChar);if(!hidden)Console.Write(k.KeyChar);}}}}
