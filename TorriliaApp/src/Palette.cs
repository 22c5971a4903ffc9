/*
 * Holds three fixed palettes keyed by name and picks one, with an optional accent override, to
 * paint WinForms control trees. Cargar reads the theme name and accent from the config store and
 * keeps that store for later writes. AplicarTema and AplicarAcento change the state, persist it,
 * rebuild Actual and raise Cambio so listeners can repaint. Pintar reads Actual on each call, so
 * it reflects saved settings only after Cargar or an apply call has run. All of this state is
 * static and shared across the process.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Torrilia.Core.Data;

namespace Torrilia.App;

// Colores de un tema.
public sealed record Paleta(
    Color Bg, Color Bg2, Color Bg3, Color Border, Color Text,
    Color TextMuted, Color Header, Color HeaderText, Color Accent, Color AccentText);

// Tema aplicado a toda la app: los predefinidos + el color de identidad configurable
// (p. ej. el del logo del cliente). Se guarda en la configuración.
public static class Tema
{
    /// <summary>
    /// Null until Cargar runs; Guardar skips writes while it is null, so apply calls made before
    /// Cargar change only memory.
    /// </summary>
    private static ConfigStore? _config;

    /// <summary>
    /// Its keys are the only accepted theme names; Cargar and AplicarTema reject any other, which
    /// lets Recalcular index it directly without a lookup failure.
    /// </summary>
    private static readonly Dictionary<string, Paleta> Base = new()
    {
        ["Original"] = new Paleta(
            Bg: Color.FromArgb(0xF5, 0xF5, 0xF5), Bg2: Color.FromArgb(0xF0, 0xF2, 0xF5), Bg3: Color.White,
            Border: Color.FromArgb(0xDD, 0xE1, 0xE8), Text: Color.FromArgb(0x1A, 0x1E, 0x24),
            TextMuted: Color.FromArgb(0x5B, 0x65, 0x72), Header: Color.FromArgb(0x1C, 0x28, 0x3A), HeaderText: Color.White,
            Accent: Color.FromArgb(0xF5, 0xC5, 0x18), AccentText: Color.FromArgb(0x1A, 0x12, 0x00)),
        ["Clara"] = new Paleta(
            Bg: Color.FromArgb(0xF5, 0xF6, 0xF8), Bg2: Color.White, Bg3: Color.FromArgb(0xEE, 0xF0, 0xF4),
            Border: Color.FromArgb(0xDD, 0xE1, 0xE8), Text: Color.FromArgb(0x14, 0x18, 0x1F),
            TextMuted: Color.FromArgb(0x56, 0x60, 0x72), Header: Color.FromArgb(0xE9, 0xED, 0xF2), HeaderText: Color.FromArgb(0x14, 0x18, 0x1F),
            Accent: Color.FromArgb(0xF5, 0xC5, 0x18), AccentText: Color.FromArgb(0x1A, 0x12, 0x00)),
        ["Oscura"] = new Paleta(
            Bg: Color.FromArgb(0x0B, 0x0D, 0x10), Bg2: Color.FromArgb(0x11, 0x14, 0x18), Bg3: Color.FromArgb(0x16, 0x1B, 0x20),
            Border: Color.FromArgb(0x24, 0x2A, 0x35), Text: Color.FromArgb(0xF0, 0xEC, 0xE0),
            TextMuted: Color.FromArgb(0xA3, 0xAB, 0xBB), Header: Color.FromArgb(0x11, 0x14, 0x18), HeaderText: Color.FromArgb(0xF0, 0xEC, 0xE0),
            Accent: Color.FromArgb(0xC8, 0xF2, 0x30), AccentText: Color.FromArgb(0x0B, 0x0D, 0x10)),
    };

    // Semánticos (verde = ok; rojo = error)
    public static readonly Color Ok = Color.FromArgb(0x2E, 0xA0, 0x57);
    public static readonly Color Danger = Color.FromArgb(0xC8, 0x50, 0x3C);

    public static IEnumerable<string> Nombres => Base.Keys;
    public static string NombreActual { get; private set; } = "Original";
    public static Paleta Actual { get; private set; } = Base["Original"];
    public static Color? Acento { get; private set; }   // null = color del tema

    public static event Action? Cambio;

    public static void Cargar(ConfigStore config)
    {
        _config = config;
        // A missing or unknown stored name falls back to "Original", so the Base lookup in
        // Recalcular cannot throw.
        NombreActual = Base.ContainsKey(config.Get("apariencia.tema", "Original")) ? config.Get("apariencia.tema", "Original") : "Original";
        // An empty or malformed stored value parses to null, which means the theme's own accent is
        // used.
        Acento = ParseHex(config.Get("apariencia.acento", ""));
        Recalcular();
    }

    public static void AplicarTema(string nombre)
    {
        if (!Base.ContainsKey(nombre)) return;
        // Choosing a theme clears any custom accent, so the new theme shows its own accent.
        NombreActual = nombre; Acento = null;
        Guardar(); Recalcular(); Cambio?.Invoke();
    }

    public static void AplicarAcento(Color? acento) { Acento = acento; Guardar(); Recalcular(); Cambio?.Invoke(); }

    /// <summary>
    /// Unknown names return the Original palette instead of throwing; this only reads and never
    /// changes the applied theme.
    /// </summary>
    public static Paleta Preview(string nombre) => Base.TryGetValue(nombre, out var p) ? p : Base["Original"];

    private static void Recalcular()
    {
        var b = Base[NombreActual];
        // With an accent set, the base record is copied with Accent replaced and AccentText
        // recomputed for contrast; otherwise the base palette is used as is.
        Actual = Acento is { } a ? b with { Accent = a, AccentText = Contraste(a) } : b;
    }

    private static void Guardar()
    {
        _config?.Set("apariencia.tema", NombreActual);
        // Saved as #RRGGBB without alpha, the same form ParseHex reads back; no accent saves an
        // empty string.
        _config?.Set("apariencia.acento", Acento is { } a ? $"#{a.R:X2}{a.G:X2}{a.B:X2}" : "");
    }

    // Texto oscuro o claro sobre el acento (luminancia, así un acento claro lleva texto oscuro).
    public static Color Contraste(Color c)
    {
        // Weighted luminance in 0..1, e.g. the Original accent F5 C5 18 gives (73.3 + 115.6 + 2.7)
        // / 255 ≈ 0.75, above 0.6, so it gets the dark text color.
        var lum = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
        return lum > 0.6 ? Color.FromArgb(0x1A, 0x12, 0x00) : Color.White;
    }

    public static Color? ParseHex(string s)
    {
        // Accepts null and an optional leading '#'; only exactly six hex digits parse, so the
        // three-digit shorthand returns null.
        s = (s ?? "").Trim().TrimStart('#');
        return s.Length == 6 && int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)
            ? Color.FromArgb((v >> 16) & 0xFF, (v >> 8) & 0xFF, v & 0xFF) : null;
    }

    // Pintado recursivo. .Tag: "raw" (no tocar: código de barras/QR), "header", "surface", "accent", "muted", "btn".
    public static void Pintar(Control c, bool enHeader = false)
    {
        var p = Actual;
        var tag = c.Tag as string ?? "";
        // Returning here also skips every child of a raw control, because recursion happens only
        // at the end.
        if (tag == "raw") return;
        // head carries header context down the tree so nested labels and checkboxes use
        // HeaderText.
        var head = enHeader || tag == "header";
        switch (c)
        {
            case Form: c.BackColor = p.Bg; break;
            case Panel or SplitContainer:
                // Untagged panels nested inside a header take the header color instead of the page
                // background.
                c.BackColor = tag == "header" ? p.Header : tag == "surface" ? p.Bg2 : (enHeader ? p.Header : p.Bg); break;
            case Label:
                c.BackColor = Color.Transparent;
                c.ForeColor = tag == "accent" ? p.Accent : head ? p.HeaderText : tag == "muted" ? p.TextMuted : p.Text; break;
            case TextBox or ComboBox or NumericUpDown or DateTimePicker or MaskedTextBox:
                c.BackColor = p.Bg3; c.ForeColor = p.Text; break;
            case ListView lv: lv.BackColor = p.Bg2; lv.ForeColor = p.Text; break;
            case CheckBox or RadioButton:
                c.BackColor = Color.Transparent; c.ForeColor = head ? p.HeaderText : p.Text; break;
            case Button btn:
                // Botón sin etiqueta y con el color de sistema: se pinta como botón normal.
                if (tag == "" && btn.BackColor == SystemColors.Control) { btn.Tag = "btn"; tag = "btn"; }
                // Buttons with any other tag, or an untagged one whose color was already changed,
                // keep their background and only get readable text from Contraste.
                if (tag == "accent")
                {
                    btn.FlatStyle = FlatStyle.Flat; btn.FlatAppearance.BorderSize = 0;
                    btn.BackColor = p.Accent; btn.ForeColor = p.AccentText;
                }
                else if (tag == "btn")
                {
                    btn.FlatStyle = FlatStyle.Flat; btn.FlatAppearance.BorderColor = p.Border;
                    btn.BackColor = p.Bg2; btn.ForeColor = p.Text;
                }
                else btn.ForeColor = Contraste(btn.BackColor);
                break;
        }
        // Children inherit head; control types not matched above keep their own colors, but their
        // children are still painted.
        foreach (Control h in c.Controls) Pintar(h, head);
    }
}
