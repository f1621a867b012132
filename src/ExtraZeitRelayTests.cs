/*
 * Signs a parent in to the relay once and keeps that session for the later calls. Anmelden must
 * run first: it builds the instance from the login token, and every later request sends that token
 * with the same Zeitlimit. ZeitWunsch posts a time wish and returns the HTTP status with the JSON
 * body. Wunsch fetches the whole wish list and picks one card by its wunschId.
 */
using System.Net.Http.Json;
using System.Security.Principal;
using System.Text.Json;

namespace FenvaRix;

/// <summary>Kreuztest des Extra-Zeit-Wunsches quer durch Relay, Eltern-Web-Endpunkte und Kanal: der echte Relay wird gestartet, das Kind bekommt eine Regel, der Kanal holt Regelstand, Freigaben und Wuensche in einem Zyklus und quittiert die eingetragenen Wuensche.</summary>
public static partial class ExtraZeitRelayTests
{
    /// <summary>
    /// Timeout given to every relay request in this helper.
    /// </summary>
    private static readonly TimeSpan Zeitlimit = TimeSpan.FromSeconds(20);

    private sealed class Eltern
    {
        private HttpClient _http;

        private string _token;

        public Eltern(HttpClient http, string token)
        {
            _http = http;
            _token = token;
        }

        public static async Task<Eltern> Anmelden(HttpClient http, string familie, string passwort, List<string> geheimnisse, CancellationToken ct)
        {
            var login = await RelayEndpoint.Senden(http, HttpMethod.Post, "api/v1/parent/login", null, new { familyId = familie, password = passwort, label = "Kreuztest Extra-Zeit (Eltern-Web)" }, Zeitlimit, ct);
            // A login without a token throws here, and Lauf turns that into a failed check.
            var token = ExtraZeitRelayTests.Text(login.Json, "token") ?? throw new JsonException("Sitzung fehlt");
            // Registering the session token lets the final check make sure it never reaches the
            // channel state or the channel log.
            geheimnisse.Add(token);
            return new Eltern(http, token);
        }

        public async Task<(int Status, JsonElement? Body)> ZeitWunsch(object body, CancellationToken ct)
        {
            try
            {
                var antwort = await RelayEndpoint.Senden(_http, HttpMethod.Post, "api/v1/parent/wuensche/zeit", _token, body, Zeitlimit, ct);
                return (antwort.Status, antwort.Json);
            }
            catch (RelayException ex)
            {
                // Error statuses come back as values with no body, so the test can check for them
                // without catching exceptions.
                return (ex.Status, null);
            }
        }

        public async Task<JsonElement?> Wunsch(string wunschId, CancellationToken ct)
        {
            var liste = await RelayEndpoint.Senden(_http, HttpMethod.Get, "api/v1/parent/wuensche", _token, null, Zeitlimit, ct);
            // A malformed list yields null rather than an exception; Text on null also gives null,
            // so the checks fail instead of throwing.
            if (liste.Json is not { ValueKind: JsonValueKind.Object } obj || !obj.TryGetProperty("wuensche", out var arr) || arr.ValueKind != JsonValueKind.Array)
            {
                return null;
            }
            foreach (var e in arr.EnumerateArray())
            {
                // Returns the first card with a matching id, or null if none matches.
                if (ExtraZeitRelayTests.Text(e, "wunschId") == wunschId)
                {
                    return e;
                }
            }
            return null;
        }
    }
}
