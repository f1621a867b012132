using System.Collections.Generic;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Net.Http.Json;
using System.Web;

namespace FenvaRix;

/// <summary>
/// Status und Starttyp eines Windows-Dienstes
/// </summary>
public sealed record SchutzDienstInfo(string Status, string Starttyp);

/// <summary>
/// Eine AppLocker-Sammlung
/// </summary>
public sealed record SchutzSammlung(string Modus, int Regeln, int Marker);

/// <summary>
/// AppLocker-Kennzahlen
/// </summary>
public sealed record SchutzAppLocker(
    Dictionary<string, SchutzSammlung> Sammlungen,
    List<string> Regelstand,
    string PolicySha256,
    SchutzDienstInfo Dienst);

/// <summary>
/// Konten-Kennzahlen
/// </summary>
public sealed record SchutzKonten(bool? KindIstAdmin, int? AdminAnzahl);

/// <summary>
/// AdGuard-Kennzahlen
/// </summary>
public sealed record SchutzAdGuard(SchutzDienstInfo Dienst);

/// <summary>
/// Defender-Kennzahlen
/// </summary>
public sealed record SchutzDefender(bool? Echtzeit, bool? Manipulationsschutz);

/// <summary>
/// Firewall-Kennzahlen
/// </summary>
public sealed record SchutzFirewall(bool? Domain, bool? Private, bool? Public);

/// <summary>
/// BitLocker-Kennzahlen
/// </summary>
public sealed record SchutzBitLocker(string Schutz, string Volume);
