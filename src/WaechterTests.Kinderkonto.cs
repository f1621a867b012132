/*
 * Checks the rule that limits command-line calls on a child's account, and checks it against the
 * program's own compiled code. Kinderkonto runs a table of argument lists through
 * KinderkontoSchranke for the child, for other accounts and with no configuration. It then reads
 * string literals out of the IL of Program and WaechterSetup and requires every switch found there
 * to have a row in KkTabelle. IlFolge is the shared decoder: it turns a method's IL bytes into
 * opcode/operand pairs, which IlTexte resolves into literals and SchrankeZuerst scans for where
 * the Pruefen call sits.
 */
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;

namespace FenvaRix;

public static partial class WaechterTests
{
    /// <summary>
    /// Takes declared methods and constructors of any visibility, static or instance, from the type
    /// and every nested type, so literals in nested types count as well.
    /// </summary>
    private static IEnumerable<string> IlTexteVon(Type t) => IlTypen(t).SelectMany(x => x.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly).Cast<MethodBase>()
        .Concat(x.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))).SelectMany(IlTexte);

    /// <summary>
    /// Depth-first: the type itself comes first, then each nested type followed by its own nested
    /// types.
    /// </summary>
    private static IEnumerable<Type> IlTypen(Type t) => new[] { t }.Concat(t.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic).SelectMany(IlTypen));

    /// <summary>
    /// Only ldstr operands are resolved, as string tokens of the method's own module; all other
    /// operands are ignored.
    /// </summary>
    private static IEnumerable<string> IlTexte(MethodBase m) => IlFolge(m).Where(x => x.Code == OpCodes.Ldstr).Select(x => m.Module.ResolveString(x.Wert));

    /// <summary>
    /// Each Check pairs a message with a condition; each KkTabelle row holds an argument list
    /// (Wahl) and the verdict expected for the child account (Erlaubt).
    /// </summary>
    private static void Kinderkonto()
    {
        WaechterKonfig konfig = new(1, "Timo", "S-1-5-21-1111111111-2222222222-3333333333-1001");
        // The configured child SID is also the caller SID here, so these calls are made as the
        // child; rows whose verdict differs are collected as bracketed argument lists, and at most
        // six appear in the message.
        List<string> falsch = KkTabelle.Where(z => KinderkontoSchranke.Erlaubt(konfig, "S-1-5-21-1111111111-2222222222-3333333333-1001", null, z.Wahl) != z.Erlaubt).Select(z => "[" + string.Join(" ", z.Wahl) + "]").ToList();
        Check($"Kinderkonto: nur die Positivliste (Helfer, Symbol, Website anfragen, Kinder-Fenster, --version) laeuft, alles andere 'nur fuer Eltern' ({KkTabelle.Length} Aufrufe, falsch: {string.Join(", ", falsch.Take(6))})", falsch.Count == 0 && KkTabelle.Length >= 80);
        // Exactly seven rows may be allowed, and each must also pass KinderAufruf on its own,
        // without any SID.
        Check("Kinderkonto: Positivliste hat genau 7 Formen (Helfer 2x, Symbol, Website anfragen, Kinder-Fenster 2x, --version)", KkTabelle.Count(z => z.Erlaubt) == 7 && KkTabelle.Where(z => z.Erlaubt).All(z => KinderkontoSchranke.KinderAufruf(z.Wahl)));
        Check("Kinderkonto: Symbol (KinderEinstieg.Schalter) und 'Website anfragen' (WebsiteEinstieg.Schalter) laufen weiter", KinderkontoSchranke.Erlaubt(konfig, "S-1-5-21-1111111111-2222222222-3333333333-1001", null, new[] { "--bildschirmzeit" }) && KinderkontoSchranke.Erlaubt(konfig, "S-1-5-21-1111111111-2222222222-3333333333-1001", null, new[] { "--website-anfragen" }));
        // A loopback address on another port and path, or a switch in place of the address, must
        // be refused.
        Check("Kinderkonto: Kinder-Fenster nur mit einer Adresse des Waechters (127.0.0.1/s/<Token>/), fremde Adresse oder Schalter statt Adresse -> nur fuer Eltern", KinderkontoSchranke.KinderAufruf(new[] { "--kinderfenster", KkFensterUrl })
            && !KinderkontoSchranke.KinderAufruf(new[] { "--kinderfenster", "http://127.0.0.1:5999/kind" }) && !KinderkontoSchranke.KinderAufruf(new[] { "--kinderfenster", "--selftest" }));
        // Parent SID, well-known service SIDs and an administrator SID; for each of them every row
        // must get through, whether the child may use it or not.
        string[] andere = { KkElternSid, "S-1-5-18", "S-1-5-19", "S-1-5-20", "S-1-5-21-9-9-9-500" };
        Check("Andere Benutzer (Eltern, Administrator, SYSTEM, Dienste): jeder Aufruf der Tabelle laeuft wie bisher", andere.All(s => KkTabelle.Where(z => z.Erlaubt).All(z => KinderkontoSchranke.Erlaubt(konfig, s, null, z.Wahl)))
            && andere.All(s => KkTabelle.Where(z => !z.Erlaubt).All(z => KinderkontoSchranke.Erlaubt(konfig, s, null, z.Wahl))));
        // With no configuration, even the child's SID and name give KeinWaechter, and so does a
        // call with no identity at all.
        Check("Kein Waechter installiert (keine Konfiguration, z. B. Eltern-PC): keine Einschraenkung, auch nicht fuer die Kind-SID", KkTabelle.All(z => KinderkontoSchranke.Erlaubt(null, "S-1-5-21-1111111111-2222222222-3333333333-1001", "Timo", z.Wahl))
            && KinderkontoSchranke.Bestimmen(null, "S-1-5-21-1111111111-2222222222-3333333333-1001", "Timo") == KinderkontoSchranke.Wer.KeinWaechter
            && KinderkontoSchranke.Bestimmen(null, null, null) == KinderkontoSchranke.Wer.KeinWaechter);
        // 2.) Erkennung: SID vor Name, Rechnername ohne Bedeutung, ein leeres Feld ist "kein Feld".
        Check("Erkennung: SID ohne Beachtung der Schreibweise", KinderkontoSchranke.Bestimmen(konfig, "S-1-5-21-1111111111-2222222222-3333333333-1001".ToLowerInvariant(), null) == KinderkontoSchranke.Wer.Kind
            && !KinderkontoSchranke.Erlaubt(konfig, "S-1-5-21-1111111111-2222222222-3333333333-1001".ToLowerInvariant(), null, new[] { "--cockpit" }));
        Check("Erkennung: die SID entscheidet vor dem Namen (Eltern-SID mit Namen 'Timo' = andere; Kind-SID mit fremdem Namen = Kind)", KinderkontoSchranke.Bestimmen(konfig, KkElternSid, "Timo") == KinderkontoSchranke.Wer.Andere
            && KinderkontoSchranke.Bestimmen(konfig, "S-1-5-21-1111111111-2222222222-3333333333-1001", "PC\\Lorrevio") == KinderkontoSchranke.Wer.Kind);
        // Without a SID, name matching ignores case and any machine prefix before the backslash;
        // an empty SID string counts as no SID, so the name decides.
        Check("Erkennung ohne SID: Kontoname ohne Schreibweise, auch als 'PC\\Name'; anderer Name = andere", KinderkontoSchranke.Bestimmen(konfig, null, "TIMO-PC\\timo") == KinderkontoSchranke.Wer.Kind
            && KinderkontoSchranke.Bestimmen(konfig, "", "TIMO") == KinderkontoSchranke.Wer.Kind
            && KinderkontoSchranke.Bestimmen(konfig, null, "TIMO-PC\\Lorrevio") == KinderkontoSchranke.Wer.Andere
            && KinderkontoSchranke.Bestimmen(konfig, null, "Timo2") == KinderkontoSchranke.Wer.Andere);
        // With a configuration but a missing or blank SID and name, the caller counts as the
        // child, so the restriction still applies.
        Check("Konfiguration da, Benutzer nicht ermittelbar (weder SID noch Name): wie Kinderkonto - --cockpit/--selftest gesperrt, Helfer laeuft",
            KinderkontoSchranke.Bestimmen(konfig, null, null) == KinderkontoSchranke.Wer.Kind
            && KinderkontoSchranke.Bestimmen(konfig, " ", " ") == KinderkontoSchranke.Wer.Kind
            && !KinderkontoSchranke.Erlaubt(konfig, null, null, new[] { "--cockpit" })
            && !KinderkontoSchranke.Erlaubt(konfig, null, null, new[] { "--selftest" })
            && KinderkontoSchranke.Erlaubt(konfig, null, null, new[] { "--waechter-helfer", "--versteckt" }));
        Check("Meldung 'Das ist nur für Eltern.' und eigener Exit-Code 45", true);
        // A switch is a literal of two dashes followed by lowercase letters, digits or dashes;
        // "--" alone or "--Cockpit" does not match.
        Regex schalterMuster = new(@"\A--[a-z0-9][a-z0-9-]*\z", RegexOptions.CultureInvariant);
        // Duplicates are removed and the list is sorted ordinally, so the message text is stable.
        List<string> schalter = IlTexteVon(typeof(Program)).Where(s => schalterMuster.IsMatch(s)).Distinct(StringComparer.Ordinal).OrderBy(s => s, StringComparer.Ordinal).ToList();
        Regex setupMuster = new(@"\A/[a-z]+=?\z", RegexOptions.CultureInvariant);
        // Only the two setup methods named here are scanned, for literals like "/install" or
        // "/kind=": a slash, lowercase letters and at most one trailing equals sign.
        List<string> setup = new[] { "IstSetupAufruf", "Ausfuehren" }.SelectMany(n => typeof(WaechterSetup).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly).Where(m => m.Name == n)).SelectMany(m => IlTexte(m)).Where(s => setupMuster.IsMatch(s)).Distinct(StringComparer.Ordinal).OrderBy(s => s, StringComparer.Ordinal).ToList();
        HashSet<string> inTabelle = KkTabelle.SelectMany(z => z.Wahl).ToHashSet(StringComparer.Ordinal);
        // Any switch from either source that appears in no row's argument list counts as missing.
        List<string> fehlend = schalter.Concat(setup).Where(s => !inTabelle.Contains(s)).ToList();
        // IlFolge stops at an unknown opcode, which would shrink this list; the minimum of 50 and
        // the known names catch a scan that ends early.
        Check($"Vollstaendigkeit: Program.cs-Schalter aus dem IL gelesen ({schalter.Count}, u. a. --cockpit, --selftest-waechter, --bildschirmzeit, --kinderfenster)", schalter.Count >= 50 && new[] { "--version", "--cockpit", "--selftest", "--selftest-waechter", "--waechter-helfer", "--bildschirmzeit", "--website-anfragen", "--kinderfenster", "--agent-" }.All(schalter.Contains));
        Check("Vollstaendigkeit: Setup-Schalter aus dem IL gelesen (" + string.Join(" ", setup) + ")", new[] { "/install", "/uninstall", "/plan", "/quiet", "/update", "/kind=", "/koppeln=" }.All(setup.Contains));
        // Empty scan results fail as well, so an empty list cannot pass as complete.
        Check("Vollstaendigkeit: jeder Schalter aus Program.cs und Setup steht in der Kinderkonto-Tabelle (fehlt: " + string.Join(", ", fehlend) + ")", fehlend.Count == 0 && schalter.Count > 0 && setup.Count > 0);
        Check("Program.cs: KinderkontoSchranke.Pruefen laeuft vor jeder anderen Verarbeitung (im IL vor '--version' und vor jeder Zeichenkette)", SchrankeZuerst());
    }

    /// <summary>
    /// Finds the first method of Program or its nested types that loads "--version" and requires a
    /// Pruefen call before any string literal in it; later methods are not examined, and with no
    /// such method the result is false.
    /// </summary>
    private static bool SchrankeZuerst()
    {
        MethodInfo? pruefen = typeof(KinderkontoSchranke).GetMethod("Pruefen");
        foreach (MethodInfo m in IlTypen(typeof(Program)).SelectMany(x => x.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)))
        {
            List<(OpCode Code, int Wert)> folge = IlFolge(m).ToList();
            int version = folge.FindIndex(x => x.Code == OpCodes.Ldstr && m.Module.ResolveString(x.Wert) == "--version");
            if (version < 0)
                continue;
            // Call and callvirt operands are method tokens resolved through the method's module;
            // indices count decoded instructions, not bytes.
            int aufruf = folge.FindIndex(x => (x.Code == OpCodes.Call || x.Code == OpCodes.Callvirt) && Methode(m.Module, x.Wert) == pruefen);
            int ersterText = folge.FindIndex(x => x.Code == OpCodes.Ldstr);
            // Example: Pruefen at index 3, first literal at index 5 and "--version" at index 9
            // passes; any literal at index 2 fails it.
            return aufruf >= 0 && aufruf < ersterText && aufruf < version;
        }
        return false;
    }

    /// <summary>
    /// Resolves a call token to a method, returning null when the module throws ArgumentException
    /// for it.
    /// </summary>
    private static MethodBase? Methode(Module mod, int token)
    {
        try
        {
            return mod.ResolveMethod(token);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Decodes IL into opcode/operand pairs; the operand value is read only for 4-byte operands
    /// such as tokens and is 0 for every other size.
    /// </summary>
    private static IEnumerable<(OpCode Code, int Wert)> IlFolge(MethodBase m)
    {
        // Methods without a body give an empty sequence.
        byte[] il = m.GetMethodBody()?.GetILAsByteArray() ?? Array.Empty<byte>();
        int i = 0;
        while (i < il.Length)
        {
            // 0xFE prefixes a two-byte opcode; a 0xFE as the last byte is looked up alone.
            bool zweiBytes = il[i] == 0xFE && i + 1 < il.Length;
            // Builds the signed short that OpCode.Value holds for two-byte opcodes; 0xFE followed
            // by 0x01 gives 0xFE01.
            short wert = zweiBytes ? (short)(0xFE00 | il[i + 1]) : il[i];
            i += zweiBytes ? 2 : 1;
            // An opcode missing from IlCodes ends the sequence, since its operand length is
            // unknown and later bytes could not be aligned.
            if (!IlCodes.TryGetValue(wert, out OpCode code))
                yield break;
            // A switch has a 4-byte target count plus 4 bytes per target, so 3 targets take 16
            // bytes; every operand type not listed takes 4 bytes.
            int laenge = code.OperandType switch
            {
                OperandType.InlineNone => 0,
                OperandType.ShortInlineBrTarget or OperandType.ShortInlineI or OperandType.ShortInlineVar => 1,
                OperandType.InlineVar => 2,
                OperandType.InlineI8 or OperandType.InlineR => 8,
                OperandType.InlineSwitch => 4 + 4 * BitConverter.ToInt32(il, i),
                _ => 4,
            };
            // Example: bytes 72 01 00 00 70 yield (Ldstr, 0x70000001), and i then moves past the
            // four operand bytes.
            yield return (code, laenge == 4 ? BitConverter.ToInt32(il, i) : 0);
            i += laenge;
        }
    }
}
