/*
 * Derives a per-machine identifier by hashing a platform seed: the Windows MachineGuid, the macOS
 * IOPlatformUUID or the Linux machine-id, with the machine name used when no seed is found. The
 * first 16 uppercase hex characters of the SHA-256 give both the 8-byte fingerprint compared
 * against license tokens and the grouped code shown to the user, so both carry the same bits.
 * Nothing is cached, so every call recomputes the seed, and on macOS starts ioreg again.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Valsarix.Licensing;

/// <summary>
/// Identificador estable de la máquina (NUNCA por usuario ni dispositivos múltiples). Semilla
/// por plataforma: `raw = sha256("valsarix|" + seed)` en hex; `fingerprint` = 8
/// primeros bytes; código legible "ABCD-EFGH-IJKL-MNOP".
/// </summary>
public static class MachineId
{
    public static string GetRaw() => RawDesdeSemilla(SemillaPlataforma() ?? Environment.MachineName);

    /// <summary>
    /// Sixteen hex characters decode to exactly the 8 bytes stored in a token.
    /// </summary>
    public static byte[] Fingerprint() => Convert.FromHexString(GetRaw()[..16]);

    public static string GetDisplayCode() => DisplayDesdeRaw(GetRaw());

    /// <summary>
    /// Lets a caller compute the display code for a seed other than this machine's.
    /// </summary>
    public static string CodigoDesdeSemilla(string semilla) => DisplayDesdeRaw(RawDesdeSemilla(semilla));

    private static string RawDesdeSemilla(string semilla) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("valsarix|" + semilla)));

    private static string DisplayDesdeRaw(string raw)
    {
        var h = raw[..16];
        // Example: raw starting 0123456789ABCDEF gives 0123-4567-89AB-CDEF.
        return string.Join('-', Enumerable.Range(0, 4).Select(i => h.Substring(i * 4, 4)));
    }

    private static string? SemillaPlataforma()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return ReadMachineGuid();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return LeerUuidMac();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return LeerMachineIdLinux();
        return null; // sin semilla cableada: el llamador cae a Environment.MachineName
    }

    private static string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit registry view is requested so the key is found even from a 32-bit
            // process.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                       .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch { return null; }
    }

    /// Lee el IOPlatformUUID de macOS con `ioreg -rd1 -c IOPlatformExpertDevice` (sin dependencias).
    private static string? LeerUuidMac()
    {
        var salida = EjecutarLectura("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice");
        if (salida is null) return null;
        var i = salida.IndexOf("\"IOPlatformUUID\"", StringComparison.Ordinal);
        if (i < 0) return null;
        var c1 = salida.IndexOf('"', i + "\"IOPlatformUUID\"".Length);     // " tras la clave
        if (c1 < 0) return null;
        var c2 = salida.IndexOf('"', c1 + 1);                             // " tras el valor
        if (c2 < 0) return null;
        var uuid = salida[(c1 + 1)..c2].Trim();
        return uuid.Length == 0 ? null : uuid;
    }

    private static string? LeerMachineIdLinux()
    {
        // Paths are tried in order and the first non-empty file wins; read errors move on to the
        // next path.
        foreach (var p in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            try
            {
                if (File.Exists(p))
                {
                    var v = File.ReadAllText(p).Trim();
                    if (v.Length > 0) return v;
                }
            }
            catch { /* sin permisos */ }
        }
        return null;
    }

    private static string? EjecutarLectura(string archivo, string argumentos)
    {
        try
        {
            using var p = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = archivo,
                    Arguments = argumentos,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                },
            };
            if (!p.Start()) return null;
            // Output is read to the end before waiting, so the child is not blocked on a full
            // pipe.
            var salida = p.StandardOutput.ReadToEnd();
            // The wait allows four seconds; on timeout the process tree is killed and the output
            // discarded.
            if (!p.WaitForExit(4000))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return null;
            }
            return salida;
        }
        catch { return null; }
    }
}
