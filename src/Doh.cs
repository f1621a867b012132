/*
 * Resolves A records over DNS-over-HTTPS. QueryA builds a wire-format question with BuildQuery,
 * sends it as unpadded base64url in the dns GET parameter, and hands the response bytes to Parse.
 * Parse turns index and argument errors from truncated replies into FormatException. ParseRoh
 * skips the question section, then collects IPv4 addresses and CNAME targets from the answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace FenvaRix
{
    public sealed class Doh
    {
        private readonly HttpClient _http;

        public Doh(HttpClient http)
        {
            _http = http;
        }

        public async Task<Antwort> QueryA(string endpoint, string name, CancellationToken ct = default)
        {
            var wire = BuildQuery(name);
            // Trailing '=' is dropped and '+' and '/' become '-' and '_', which gives unpadded
            // base64url.
            var b64 = Convert.ToBase64String(wire).TrimEnd('=').Replace('+', '-').Replace('/', '_');

            using var req = new HttpRequestMessage(HttpMethod.Get, endpoint + "?dns=" + b64);
            req.Headers.Accept.ParseAdd("application/dns-message");
            using var res = await _http.SendAsync(req, ct);
            res.EnsureSuccessStatusCode();

            return Parse(await res.Content.ReadAsByteArrayAsync(ct));
        }

        /// <summary>Wire-DNS-Frage (RFC 1035): ID=0, RD=1, QDCOUNT=1, A IN.</summary>
        public static byte[] BuildQuery(string name)
        {
            var ms = new MemoryStream();
            ms.Write(new byte[] { 0, 0, 0x01, 0, 0, 1, 0, 0, 0, 0, 0, 0 });
            // The trailing dot is trimmed, so "example.com." and "example.com" encode alike. An
            // empty label, as in "a..b" or an empty name, throws.
            foreach (var part in name.TrimEnd('.').Split('.'))
            {
                var bytes = System.Text.Encoding.ASCII.GetBytes(part);
                if (bytes.Length > 63 || bytes.Length == 0)
                    throw new ArgumentException("Ungültiger Domainname", nameof(name));
                ms.WriteByte((byte)bytes.Length);
                ms.Write(bytes);
            }
            // A zero byte ends the name, then QTYPE 1 (A) and QCLASS 1 (IN) follow.
            ms.Write(new byte[] { 0, 0, 0x01, 0, 0x01 });
            return ms.ToArray();
        }

        public static Antwort Parse(byte[] d)
        {
            try { return ParseRoh(d); }
            catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentOutOfRangeException or ArgumentException)
            {
                throw new FormatException("DNS-Antwort unvollstaendig oder verstuemmelt", ex);
            }
        }

        private static Antwort ParseRoh(byte[] d)
        {
            if (d.Length < 12) throw new FormatException("DNS-Antwort zu kurz");
            // RCODE is only returned, not checked, so callers must inspect it themselves.
            var rCode = d[3] & 0x0F;
            int qd = d[4] << 8 | d[5], an = d[6] << 8 | d[7];
            int p = 12;
            // Each question is a name followed by a 2-byte QTYPE and a 2-byte QCLASS, hence +4.
            for (int i = 0; i < qd; i++) p = SkipName(d, p) + 4;

            var ips = new List<string>();
            var cnames = new List<string>();
            for (int i = 0; i < an; i++)
            {
                p = SkipName(d, p);
                var typ = d[p] << 8 | d[p + 1];
                // After the name come TYPE(2), CLASS(2), TTL(4) and RDLENGTH(2), so RDLENGTH sits
                // at p+8 and RDATA at p+10.
                int rdlen = d[p + 8] << 8 | d[p + 9];
                p += 10;
                if (typ == 1 && rdlen == 4) ips.Add(new System.Net.IPAddress(d.AsSpan(p, 4)).ToString());
                else if (typ == 5) cnames.Add(ReadName(d, p));
                // Records of other types are skipped by their length.
                p += rdlen;
            }
            return new Antwort(rCode, ips, cnames);
        }

        private static int SkipName(byte[] d, int off)
        {
            while (true)
            {
                int l = d[off];
                // A compression pointer takes two bytes and ends the name where it stands.
                if ((l & 0xC0) == 0xC0) return off + 2;
                if (l == 0) return off + 1;
                off += 1 + l;
            }
        }

        /// <summary>Namenslabels ab off, DNS-Kompression inklusive (Zeiger und Label-Folgen).</summary>
        private static string ReadName(byte[] d, int off, int depth = 0)
        {
            var parts = new List<string>();
            while (depth < 10)
            {
                int l = d[off];
                // The pointer target is the low 14 bits, so 0xC0 0x0C points to offset 12. Nesting
                // stops at depth 10 and returns whatever was read.
                if ((l & 0xC0) == 0xC0) { parts.Add(ReadName(d, (l & 0x3F) << 8 | d[off + 1], depth + 1)); break; }
                if (l == 0) break;
                parts.Add(System.Text.Encoding.ASCII.GetString(d, off + 1, l));
                off += 1 + l;
            }
            return string.Join('.', parts.Where(p => p.Length > 0));
        }

        public sealed record Antwort(int RCode, List<string> Ips, List<string> Cnames);
    }
}
