namespace FenvaRix;

/// Der Weg, auf dem Website-Anfragen hinausgehen und Rückmeldungen hereinkommen.
public interface IWebsiteKanal {
  /// <summary>
  /// Sends an access request out for a website.
  /// </summary>
  void MeldeWebsiteAnfrage(WebsiteAnfrageInhalt anfrage);
  /// <summary>
  /// Collects the replies received so far for earlier requests.
  /// </summary>
  IReadOnlyList<WebsiteRueckmeldung> HoleWebsiteRueckmeldungen();
}

/// Das Relay, über das genehmigte Anfragen geholt und ihre Umsetzung gemeldet wird.
public interface IWebsiteRelay {
  /// <summary>
  /// Fetches the requests the relay reports as approved.
  /// </summary>
  Task<IReadOnlyList<RelayAnfrage>> Genehmigte(CancellationToken ct);
  Task<IReadOnlyList<RelayGeraet>> Geraete(CancellationToken ct);
  /// <summary>
  /// Reports the outcome of one request, by its id, back to the relay.
  /// </summary>
  Task Melden(string requestId, string result, string? detail, CancellationToken ct);
}
