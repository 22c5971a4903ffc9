/*
 * Sends a byte buffer unchanged to a named printer and reports the outcome as a bool. On Windows
 * it opens the printer through winspool and writes the bytes as one RAW document with a single
 * page. On other platforms it writes the bytes to a temporary file and passes that file to the
 * CUPS lp command. Both paths release what they acquire in a finally block: the printer handle on
 * Windows, the temporary file elsewhere.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Torrilia.App.Printing;

// Envía bytes tal cual (RAW) a una impresora: por winspool en Windows y por CUPS (lp -o raw) en los demás.
public static class RawPrinterHelper
{
    /// <summary>True solo si la impresora (o su cola) recibió los bytes.</summary>
    public static bool Enviar(string impresora, byte[] datos) =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? EnviarWinspool(impresora, datos) : EnviarCups(impresora, datos);

    private static bool EnviarCups(string impresora, byte[] datos)
    {
        // GetTempFileName creates an empty file with a unique name, and that path is what lp
        // receives.
        var archivo = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(archivo, datos);
            // The quotes keep printer names and paths that contain spaces as single arguments. The
            // -o raw option asks CUPS to pass the bytes to the device without filtering them.
            using var p = Process.Start(new ProcessStartInfo("lp", $"-d \"{impresora}\" -o raw \"{archivo}\"")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            });
            if (p is null) return false;
            // lp copia el archivo a la cola antes de terminar, así que después ya se puede borrar.
            p.StandardOutput.ReadToEnd();
            // Both redirected streams are drained before waiting for the process to exit.
            p.StandardError.ReadToEnd();
            // After 10 seconds the process is killed, and a failure to kill it is ignored. In both
            // cases the send counts as failed.
            if (!p.WaitForExit(10000)) { try { p.Kill(); } catch { } return false; }
            // lp exits with 0 when it accepted the job; any other code means failure.
            return p.ExitCode == 0;
        }
        finally { try { File.Delete(archivo); } catch { } }
    }

    private static bool EnviarWinspool(string impresora, byte[] datos)
    {
        // When the printer cannot be opened, no handle exists yet, so this returns before the
        // finally that closes it.
        if (!OpenPrinter(impresora, out var h, IntPtr.Zero)) return false;
        try
        {
            // Level 1 selects the DocInfo layout below, and a zero return means failure. On that
            // path ClosePrinter still runs.
            if (StartDocPrinter(h, 1, new DocInfo()) == 0) return false;
            // This stays 0 when the page cannot be started, so the check below reports failure.
            // The exception is an empty datos, where 0 == 0 gives true.
            var escritos = 0;
            if (StartPagePrinter(h))
            {
                // The return value is not checked here; success is judged only by comparing
                // escritos with the length.
                WritePrinter(h, datos, datos.Length, out escritos);
                EndPagePrinter(h);
            }
            // The document is ended even if the page could not be started.
            EndDocPrinter(h);
            return escritos == datos.Length;
        }
        finally { ClosePrinter(h); }
    }

    /// <summary>
    /// The sequential Unicode layout matches the three string fields of the native DOC_INFO_1
    /// structure, in this order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class DocInfo
    {
        public string pDocName = "Torrilia RAW";
        /// <summary>
        /// Left null, so the job is not redirected to a file.
        /// </summary>
        public string? pOutputFile;
        /// <summary>
        /// RAW tells the spooler to pass the bytes through without translating them.
        /// </summary>
        public string pDataType = "RAW";
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string nombre, out IntPtr h, IntPtr predeterminado);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr h);
    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr h, int nivel, [In] DocInfo doc);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr h);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr h, byte[] datos, int cuantos, out int escritos);
}
