/*
 * Defines an exception that carries an integer status code, and a record holding a schema number,
 * a revision and account entries.
 */
using System;
using System.Text.Json;

namespace FenvaRix
{
    public sealed class KontenFehler : Exception
    {
        public KontenFehler(int statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }
    }

    /// <summary>
    /// Record equality compares the Accounts array by reference, not by its elements.
    /// </summary>
    internal sealed record KontenDaten(
        int Schema,
        long Revision,
        KontoDatensatz[] Accounts);
}
