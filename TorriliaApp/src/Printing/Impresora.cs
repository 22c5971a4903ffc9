using System.Drawing;
using System.Drawing.Printing;

namespace Torrilia.App.Printing;

/// <summary>
/// Revisa que el driver de la impresora <b>corresponda</b> a una impresora de tickets.
///
/// <para>
/// Si la impresora elegida tiene un driver de papel grande (Carta/A4) o de baja resolución,
/// el ticket sale deforme aunque la composición y el código estén bien: el problema es el
/// driver, no la app.
/// </para>
/// </summary>
public static class Impresora
{
    /// <summary>Lo que hay que responder cuando la impresora no corresponde al ticket.</summary>
    public const string ComoInstalar =
        "Qué hacer:\n\n" +
        "1. Instala el driver de TU modelo de impresora de tickets. Suelen llamarse:\n" +
        "   POS58, POS-58, XP-58, ZJ-58 o \"58mm Series Printer\"\n" +
        "   (viene en el CD del fabricante o en su página).\n\n" +
        "2. CUIDADO con el parecido de nombres:\n" +
        "   • \"ESC/P\"   = impresoras de AGUJAS  -> NO sirve\n" +
        "   • \"ESC/POS\" = térmicas de tickets   -> esta es la tuya\n\n" +
        "3. NO uses \"Generic / Text Only\": ese driver no imprime imágenes,\n" +
        "   así que te quedarías SIN logo y SIN código de barras.\n\n" +
        "4. Vuelve a Configuración > Impresora > \"Diagnóstico de la impresora\".\n" +
        "   Debe decir ~203 ppp y ofrecer un papel angosto (no Carta ni A4).";

    /// <summary>Si ya se avisó de que falta, para no cortar cada cobro con la misma alerta.</summary>
    public static bool YaAviso { get; set; }

    /// <summary>
    /// ¿El driver corresponde a lo que se le va a mandar? Devuelve <b>null</b> cuando parece
    /// bien, o la <b>alerta en lenguaje de cliente</b> cuando no.
    ///
    /// <para>
    /// Los dos indicios son: un driver que solo ofrece papel grande (Carta/A4), con lo que el
    /// boleto sale deforme; y una resolución baja, muy por debajo de los ~203 ppp de una térmica.
    /// </para>
    /// </summary>
    public static string? Problema(string? nombre)
    {
        try
        {
            var ps = new PrinterSettings();
            // A null or blank name leaves the settings on the system default printer.
            if (!string.IsNullOrWhiteSpace(nombre)) ps.PrinterName = nombre!;
            // Here the message shows the name that was asked for, not the printer the settings
            // actually point to.
            if (!ps.IsValid) return $"La impresora \"{nombre}\" ya no está disponible en este equipo.";

            float dpi = 0f;
            // A missing measurement graphics leaves dpi at 0, and the resolution check below is
            // then skipped.
            using (Graphics? g = ps.CreateMeasurementGraphics()) dpi = g?.DpiX ?? 0f;

            bool angosto = false;
            foreach (PaperSize? size in ps.PaperSizes)
            {
                if (size!.Width <= 400) { angosto = true; break; }   // hundredths of inch: 400 = 4 in
            }

            // The paper check comes first, so a driver that fails both checks is reported only for
            // its paper.
            if (!angosto)
                return $"La impresora \"{ps.PrinterName}\" solo acepta papel grande (Carta/A4).\n" +
                    "Ese no es el driver de una impresora de tickets: el boleto va a salir deforme.";

            // 203 ppp = la térmica que usa el rollo angosto. Con menos las letras salen
            // apachurradas: señal clara de driver de papel.
            if (dpi > 0f && dpi < 150f)
                return $"La impresora \"{ps.PrinterName}\" reporta {dpi:0} ppp.\n" +
                    "Una térmica de tickets trabaja a ~203 ppp. Con esta resolución las letras\n" +
                    "salen apachurradas: es señal de que el driver no corresponde.";
        }
        catch (Exception ex)
        {
            // Any error while reading the driver is returned as a message instead of being thrown,
            // so the caller always gets text or null.
            return "No se pudo revisar la impresora: " + ex.Message;
        }
        // Null means both checks passed.
        return null;
    }
}
