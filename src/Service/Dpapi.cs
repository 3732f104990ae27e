using System;
using System.Runtime.InteropServices;
using System.Text;

namespace RemoteDesk.Agent.Service;

/// Windows machine-scoped DPAPI (LocalMachine) wrapper for config-file secrets
/// Protected values are "dpapi:"-prefixed base64 so the config file still self-describes
/// (a plaintext value loads as-is; a "dpapi:" value that can't be unprotected drops to
/// null, which forces a clean re-enrollment)
internal static class Dpapi
{
    private const string Prefix = "dpapi:";

    /// <summary>
    /// CryptProtectData fails instead of showing a prompt.
    /// </summary>
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;
    /// <summary>
    /// LocalMachine scope means any process on this machine can unwrap the value and no other
    /// machine can. A config file copied elsewhere loses its credentials on load.
    /// </summary>
    private const int CRYPTPROTECT_LOCAL_MACHINE = 0x4;

    [StructLayout(LayoutKind.Sequential)]
    private struct DATA_BLOB
    {
        public int cbData;
        public IntPtr pbData;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DATA_BLOB pDataIn, string szDataDescr, IntPtr pOptionalEntropy,
        IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DATA_BLOB pDataIn, IntPtr ppszDataDescr, IntPtr pOptionalEntropy,
        IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);

    /// <summary>True when <paramref name="value"/> carries the DPAPI wrap marker.</summary>
    public static bool IsProtected(string? value)
        => value != null && value.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>DPAPI-wrap <paramref name="plaintext"/> (LocalMachine) for at-rest
    /// storage. Idempotent. Non-Windows or a failed wrap returns the plaintext
    /// unchanged.</summary>
    public static string? Protect(string? plaintext)
    {
        if (IsProtected(plaintext))
        {
            return plaintext;
        }
        if (!OperatingSystem.IsWindows())
        {
            return plaintext;
        }
        // Precondition: plaintext is not null, because GetBytes would throw here, outside the
        // catch below. Save only passes non-blank values.
        byte[] src = Encoding.UTF8.GetBytes(plaintext!);
        DATA_BLOB dataIn = default, dataOut = default;
        IntPtr pin = Marshal.AllocHGlobal(src.Length);
        try
        {
            Marshal.Copy(src, 0, pin, src.Length);
            dataIn.cbData = src.Length;
            dataIn.pbData = pin;
            if (!CryptProtectData(ref dataIn, "RemoteDesk", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                                  CRYPTPROTECT_UI_FORBIDDEN | CRYPTPROTECT_LOCAL_MACHINE, ref dataOut))
            {
                // Caught just below, so a failed wrap also falls back to plaintext.
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            byte[] cipher = new byte[dataOut.cbData];
            Marshal.Copy(dataOut.pbData, cipher, 0, dataOut.cbData);
            return Prefix + Convert.ToBase64String(cipher);
        }
        catch
        {
            return plaintext; // wrap unavailable → stored plaintext.
        }                      // Unprotect() below stays strict.
        finally
        {
            Marshal.FreeHGlobal(pin);
            // The output buffer is allocated by DPAPI and must be released with LocalFree. pbData
            // stays zero when the call failed.
            if (dataOut.pbData != IntPtr.Zero)
            {
                LocalFree(dataOut.pbData);
            }
        }
    }

    /// <summary>Reverse <see cref="Protect"/>.
    /// <list type="bullet">
    /// <item><description><c>null</c>/empty → returned unchanged (no value to protect).</description></item>
    /// <item><description>No marker → returned unchanged: a legacy plaintext record.</description></item>
    /// <item><description>Marker present but unwrap fails → <c>null</c> (unusable:
    /// the caller treats an empty token/secret as not-enrolled, forcing a clean re-enrollment).</description></item>
    /// </list>
    /// </summary>
    public static string? Unprotect(string? stored)
    {
        // Null, empty and unprefixed values pass through, so plaintext written by a failed Protect
        // still loads.
        if (string.IsNullOrEmpty(stored) || !IsProtected(stored))
        {
            return stored;
        }
        if (!OperatingSystem.IsWindows())
        {
            return null; // off-Windows can't unprotect — treat as unusable
        }
        byte[] cipher;
        try
        {
            // Strip the marker before decoding. Malformed base64 makes the value unusable rather
            // than throwing.
            cipher = Convert.FromBase64String(stored[Prefix.Length..]);
        }
        catch
        {
            return null;
        }
        DATA_BLOB dataIn = default, dataOut = default;
        IntPtr pin = Marshal.AllocHGlobal(cipher.Length);
        try
        {
            Marshal.Copy(cipher, 0, pin, cipher.Length);
            dataIn.cbData = cipher.Length;
            dataIn.pbData = pin;
            if (!CryptUnprotectData(ref dataIn, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                                    CRYPTPROTECT_UI_FORBIDDEN | CRYPTPROTECT_LOCAL_MACHINE, ref dataOut))
            {
                return null; // wrong machine / corrupted → unusable → clean re-enrol
            }
            byte[] plain = new byte[dataOut.cbData];
            Marshal.Copy(dataOut.pbData, plain, 0, dataOut.cbData);
            // Decode as UTF-8, matching the encoding Protect used.
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(pin);
            if (dataOut.pbData != IntPtr.Zero)
            {
                LocalFree(dataOut.pbData);
            }
        }
    }
}
