/*
 * Wraps the Windows DPAPI functions `CryptProtectData` and `CryptUnprotectData` through P/Invoke.
 * Both public methods go through `Rufen`, which pins the data and entropy arrays, calls the native
 * function, copies the result into a managed array and frees the native buffer with `LocalFree`.
 * Encryption uses machine scope by default. Decryption passes only the no-UI flag. A failed call
 * throws `Win32Exception` with the last Win32 error.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace FenvaRix;

/// <summary>DPAPI ohne externe Abhängigkeit. Der Maschinenumfang liegt hier zentral, die Verzeichnissondierung in PrivateStoreFiles.</summary>
[SupportedOSPlatform("windows")]
internal static class Dpapi
{
    private const int UiForbidden = 0x1;
    /// <summary>
    /// DPAPI flag for machine scope: any account on this machine can decrypt, given the same
    /// entropy.
    /// </summary>
    private const int LocalMachine = 0x4;

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DATA_BLOB pDataIn, string szDataDescr, ref DATA_BLOB pOptionalEntropy,
        nint pvReserved, nint pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(
        ref DATA_BLOB pDataIn, nint ppszDataDescr, ref DATA_BLOB pOptionalEntropy,
        nint pvReserved, nint pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint h);

    public static byte[] Verschluesseln(byte[] daten, byte[] entropie, bool maschine = true)
    {
        return Rufen(daten, entropie, schuetzen: true, maschine);
    }
    public static byte[] Entschluesseln(byte[] daten, byte[] entropie)
    {
        return Rufen(daten, entropie, schuetzen: false, false);
    }

    private static byte[] Rufen(byte[] daten, byte[] entropie, bool schuetzen, bool maschine)
    {
        // Pinning keeps the addresses handed to native code fixed during the call; the outer
        // finally unpins both arrays.
        var ein = GCHandle.Alloc(daten, GCHandleType.Pinned);
        var ent = GCHandle.Alloc(entropie, GCHandleType.Pinned);
        try
        {
            var eingabeBlob = new DATA_BLOB { cbData = daten.Length, pbData = ein.AddrOfPinnedObject() };
            var entropieBlob = new DATA_BLOB { cbData = entropie.Length, pbData = ent.AddrOfPinnedObject() };
            bool ok = schuetzen
                ? CryptProtectData(ref eingabeBlob, "VELVERIO Waechter", ref entropieBlob, nint.Zero, nint.Zero,
                    UiForbidden | (maschine ? LocalMachine : 0), out var raus)
                : CryptUnprotectData(ref eingabeBlob, nint.Zero, ref entropieBlob, nint.Zero, nint.Zero, UiForbidden, out raus);
            if (!ok)
            {
                // Thrown before the output blob is read or freed.
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                var ergebnis = new byte[raus.cbData];
                Marshal.Copy(raus.pbData, ergebnis, 0, raus.cbData);
                return ergebnis;
            }
            finally
            {
                // Only decrypted plaintext is wiped in native memory; the protected output holds
                // nothing secret.
                if (!schuetzen)
                {
                    for (int i = 0; i < raus.cbData; i++)
                    {
                        Marshal.WriteByte(raus.pbData, i, 0);
                    }
                }
                LocalFree(raus.pbData);
            }
        }
        finally
        {
            ein.Free();
            ent.Free();
        }
    }

    /// <summary>
    /// Field order matches the native structure: a byte count followed by a pointer.
    /// </summary>
    private struct DATA_BLOB
    {
        public int cbData;
        public nint pbData;
    }
}
