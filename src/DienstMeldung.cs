/*
 * Message text sent as the JSON body of each service error response.
 */
namespace FenvaRix;

public sealed record DienstMeldung(string Nachricht);
