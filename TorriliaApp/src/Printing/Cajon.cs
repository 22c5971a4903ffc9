using System.Drawing.Printing;

namespace Torrilia.App.Printing;

// Apertura del cajón de dinero: pulso RAW ESC p por la impresora de tickets.
public static class Cajon
{
    private static readonly byte[] Pulso = { 0x1B, 0x70, 0x00, 0x19, 0xFA };

    public static bool Abrir(string? impresora = null)
    {
        try
        {
            // With no printer named, the default printer is used; if there is none, the result is
            // false.
            var dest = !string.IsNullOrWhiteSpace(impresora) ? impresora : Predeterminada();
            if (string.IsNullOrWhiteSpace(dest)) return false;
            // The bytes go straight to the printer as raw data; any error gives false instead of
            // an exception.
            return RawPrinterHelper.Enviar(dest!, Pulso);
        }
        catch { return false; }
    }

    private static string? Predeterminada()
    {
        try { var s = new PrinterSettings(); return s.IsValid ? s.PrinterName : null; }
        catch { return null; }
    }
}
