using System.Drawing;
using System.Windows.Forms;

namespace Torrilia.App.Forms;

/// <summary>
/// Diálogos modales con el estilo de la app (sustituyen a MessageBox/InputBox, que
/// siempre salían con el icono de Windows y letra pequeña).
/// </summary>
public static class Msg
{
    public static void Info(IWin32Window? owner, string mensaje, string titulo = "Torrilia")
        => Ver(owner, titulo, mensaje, SystemIcons.Information, false);

    public static void Aviso(IWin32Window? owner, string mensaje, string titulo = "Torrilia")
        => Ver(owner, titulo, mensaje, SystemIcons.Warning, false);

    /// <summary>Sí / No. Devuelve true si se eligió Sí.</summary>
    public static bool Confirmar(IWin32Window? owner, string mensaje, string titulo = "Torrilia")
        => Ver(owner, titulo, mensaje, SystemIcons.Question, true) == DialogResult.OK;

    /// <summary>
    /// Pregunta con varias opciones (p. ej. cobrar la estancia habiendo pérdida total): cada botón devuelve su índice.
    /// </summary>
    public static int Opciones(IWin32Window? owner, string mensaje, string titulo, params string[] botones)
    {
        // Elegido starts at -1 and changes only when a button is clicked, so closing the window
        // with its title-bar X (or with no buttons given) returns -1 to the caller.
        using var f = new OpcionesForm(titulo, mensaje, botones);
        if (owner is null) f.ShowDialog(); else f.ShowDialog(owner);
        return f.Elegido;
    }
    /// <summary>
    /// With cancelar true the dialog returns OK for Yes; any other close, including the title-bar
    /// X, counts as No in Confirmar.
    /// </summary>
    private static DialogResult Ver(IWin32Window? owner, string titulo, string mensaje, Icon icono, bool cancelar)
    {
        using var f = new AvisoForm(titulo, mensaje, icono, cancelar);
        return owner is null ? f.ShowDialog() : f.ShowDialog(owner);
    }

    /// <summary>Pide un entero con un selector grande; false si se cancela.</summary>
    public static bool PedirEntero(IWin32Window? owner, string mensaje, string titulo, int inicial, int min, int max, out int valor)
    {
        using var f = new EnteroForm(titulo, mensaje, inicial, min, max);
        // The result is read before valor is taken, and valor is filled even on cancel, so callers
        // must check the returned bool before using it.
        var r = owner is null ? f.ShowDialog() : f.ShowDialog(owner);
        valor = f.Valor;
        return r == DialogResult.OK;
    }

    /// <summary>
    /// Muestra un texto largo (informe) en un cuadro con scroll, TAMAÑO FIJO y maximizable — sin problemas de
    /// ajustar a la pantalla ni de cortarlo. Tipografía monoespaciada para que las columnas casen.
    /// </summary>
    public static void Texto(IWin32Window? owner, string titulo, string texto)
    {
        using var f = new TextoForm(titulo, texto);
        if (owner is null) f.ShowDialog(); else f.ShowDialog(owner);
    }
}

// ---------- formularios internos de diálogo ----------

internal class EnteroForm : Form
{
    private readonly NumericUpDown _num;
    /// <summary>
    /// The cast never loses data: Minimum and Maximum come from int arguments, so Value always
    /// stays inside int range.
    /// </summary>
    public int Valor => (int)_num.Value;

    public EnteroForm(string titulo, string mensaje, int inicial, int min, int max)
    {
        Text = titulo;
        Icon = AppInfo.Icono;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        Font = new Font("Segoe UI", 12F);
        ClientSize = new Size(380, 200);

        var lbl = new Label { Text = mensaje, AutoSize = false, Dock = DockStyle.Top, Height = 70,
            Padding = new Padding(20, 18, 20, 0) };
        // Minimum and Maximum are set before Value, and inicial is clamped first; for example
        // inicial 0 with range 1..9 shows 1 instead of throwing when Value is assigned.
        _num = new NumericUpDown
        {
            Minimum = min, Maximum = max, Value = Math.Min(Math.Max(inicial, min), max),
            Font = new Font("Segoe UI", 20F, FontStyle.Bold), Width = 160, Height = 44,
            TextAlign = HorizontalAlignment.Center, Location = new Point(110, 84)
        };
        var ok = new Button { Text = "Aceptar", Tag = "accent", Size = new Size(140, 46),
            Font = new Font("Segoe UI", 12F, FontStyle.Bold), FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.OK };
        ok.FlatAppearance.BorderSize = 0;
        var cancel = new Button { Text = "Cancelar", Size = new Size(120, 46), Font = new Font("Segoe UI", 12F), DialogResult = DialogResult.Cancel };
        var fila = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
            Height = 68, Padding = new Padding(16, 10, 16, 10) };
        // With RightToLeft flow the first control lands at the far right, so Aceptar sits right
        // and Cancelar to its left.
        fila.Controls.AddRange(new Control[] { ok, cancel });

        // Docked controls are laid out in reverse order of addition, so the label added last takes
        // the top above the fixed-position selector and the button row takes the bottom.
        Controls.Add(_num); Controls.Add(fila); Controls.Add(lbl);
        AcceptButton = ok; CancelButton = cancel;
        // Selecting the text once the form is shown lets the first keystroke replace the initial
        // value instead of being appended.
        Shown += (_, _) => { _num.Select(0, _num.Text.Length); _num.Focus(); };
        Tema.Pintar(this);
    }
}

/// <summary>Base de los mensajes con icono: la ventana y la tabla con el icono y el texto; cada uno pone sus botones.</summary>
internal abstract class MensajeForm : Form
{
    /// <summary>Columna 0: el icono; columna 1: el texto (fila 0) y los botones (fila 1).</summary>
    protected readonly TableLayoutPanel Tabla;

    protected MensajeForm(string titulo, string mensaje, Image icono)
    {
        Text = titulo;
        Icon = AppInfo.Icono;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        // El alto/ancho se ajusta SOLO al contenido (icono + texto + botones). Es lo que había que calcular en cada
        // paso y siempre quedaba algo cortado; ahora no hay nada que calcular a mano.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Font = new Font("Segoe UI", 13F);

        var tabla = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, AutoSize = true,
            Padding = new Padding(22, 20, 22, 14)
        };
        tabla.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tabla.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        // The raw tag on the icon is kept alongside the accent and btn tags the buttons get before
        // Tema.Pintar runs over the form.
        var pic = new PictureBox { Image = icono, SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(40, 40), Margin = new Padding(0, 2, 18, 0), Tag = "raw" };
        tabla.Controls.Add(pic, 0, 0);
        tabla.Controls.Add(new Label { Text = mensaje, AutoSize = true, MaximumSize = new Size(440, 0),
            Margin = new Padding(0, 2, 0, 0) }, 1, 0);
        Controls.Add(tabla);
        Tabla = tabla;
    }
}

/// <summary>Mensaje con varias opciones (los botones quedan apilados y resaltado en el primero).</summary>
internal class OpcionesForm : MensajeForm
{
    public int Elegido { get; private set; } = -1;

    public OpcionesForm(string titulo, string mensaje, string[] botones)
        : base(titulo, mensaje, SystemIcons.Warning.ToBitmap())
    {
        var fila = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown,
            Dock = DockStyle.Fill, Margin = new Padding(0, 18, 0, 0), WrapContents = false };
        for (int i = 0; i < botones.Length; i++)
        {
            // Copying the loop index keeps each handler tied to its own button, so each click
            // reports the index of the button that was pressed.
            int idx = i;
            var b = new Button { Text = botones[i], AutoSize = true, MinimumSize = new Size(300, 46),
                Margin = new Padding(0, 0, 0, 8), Font = new Font("Segoe UI", 12F, i == 0 ? FontStyle.Bold : FontStyle.Regular),
                Tag = i == 0 ? "accent" : "btn" };
            // Only the first button gets the accent tag and flat look, matching AcceptButton, so
            // Enter picks the highlighted option.
            if (i == 0) { b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0; }
            b.Click += (_, _) => { Elegido = idx; DialogResult = DialogResult.OK; Close(); };
            fila.Controls.Add(b);
            if (i == 0) AcceptButton = b;
        }
        // The buttons go in column 1 under the message, leaving column 0 to the icon alone.
        Tabla.Controls.Add(fila, 1, 1);
        Tema.Pintar(this);
    }
}

/// <summary>Cuadro con el texto, en tamaño FIJO (no responde al tamaño de la pantalla) y maximizable a mano.</summary>
internal class TextoForm : Form
{
    public TextoForm(string titulo, string texto)
    {
        Text = titulo;
        Icon = AppInfo.Icono;
        StartPosition = FormStartPosition.CenterParent;
        // Tamaño FIJO y agradable de leer; el usuario puede ampliarlo si quiere.
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = false;
        // ClientSize explícito, no Size: así queda ENTERO el contenido útil y el borde de Windows no se lo come por
        // debajo (con Size la barra del texto quedaba recortada y tapaba el marco inferior).
        ClientSize = new Size(620, 520);
        MinimumSize = new Size(480, 360);
        Font = new Font("Segoe UI", 10F);

        var caja = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
            Dock = DockStyle.Fill, Text = texto.Replace("\n", "\r\n"), Font = new Font("Consolas", 10F)
        };
        var btnCopiar = new Button { Text = "Copiar todo", AutoSize = true, Height = 38, Margin = new Padding(0, 0, 8, 0) };
        btnCopiar.Click += (_, _) =>
        {
            // A failed clipboard write is swallowed on purpose so the report stays open; the
            // button text then just does not change.
            try { Clipboard.SetText(texto); btnCopiar.Text = "¡Copiado!"; } catch { }
        };
        var cerrar = new Button { Text = "Cerrar", AutoSize = true, Height = 38, MinimumSize = new Size(110, 38), DialogResult = DialogResult.OK };
        // El pie va en su PROPIO bloque abajo, con espacio de sobra: así nunca se corta, sea cual sea el texto.
        var pie = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(10, 8, 10, 8) };
        pie.Controls.AddRange(new Control[] { cerrar, btnCopiar });

        var cuerpo = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(10, 10, 10, 0) };
        cuerpo.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        cuerpo.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
        cuerpo.Controls.Add(caja, 0, 0);
        cuerpo.Controls.Add(pie, 0, 1);
        Controls.Add(cuerpo);
        // Close is both Accept and Cancel, so Enter and Escape both dismiss the report.
        AcceptButton = cerrar; CancelButton = cerrar;
        Tema.Pintar(this);
    }
}

/// <summary>Aviso con icono: "Aceptar", o "Sí" (OK) y "No" (Cancel) cuando se pide confirmar.</summary>
internal class AvisoForm : MensajeForm
{
    public AvisoForm(string titulo, string mensaje, Icon icono, bool cancelar)
        : base(titulo, mensaje, icono.ToBitmap())
    {
        var ok = new Button { Text = cancelar ? "Sí" : "Aceptar", Tag = "accent", MinimumSize = new Size(120, 46), AutoSize = true,
            Font = new Font("Segoe UI", 12F, FontStyle.Bold), FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.OK, Margin = new Padding(0) };
        ok.FlatAppearance.BorderSize = 0;
        var fila = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill,
            Margin = new Padding(0, 18, 0, 0), WrapContents = false };
        fila.Controls.Add(ok);
        AcceptButton = ok; CancelButton = ok;
        if (cancelar)
        {
            var no = new Button { Text = "No", MinimumSize = new Size(120, 46), AutoSize = true, Font = new Font("Segoe UI", 12F),
                DialogResult = DialogResult.Cancel, Margin = new Padding(0, 0, 10, 0) };
            fila.Controls.Add(no);
            CancelButton = no;
        }
        Tabla.Controls.Add(fila, 1, 1);
        Tema.Pintar(this);
    }
}
