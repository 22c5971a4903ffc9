using System;
using System.Drawing;
using System.IO;

namespace Torrilia.App;

// Identidad única del producto, sus estados y versión.
public static class AppInfo
{
    public const string Nombre = "Torrilia";
    public const string Version = "v1.3.0";
    // Valores: "Alpha" | "Beta"; "" = producto terminado (etiqueta limpia).
    public const string Fase = "";
    public const string Autor = "por Valsarix MX";
    public const string UrlCompra = "https://ventas.example/torrilia";

    public static string Sello
        => string.IsNullOrEmpty(Fase) ? $"{Nombre} {Version} · {Autor}" : $"{Nombre} {Version} {Fase} · {Autor}";

    // Ícono de la app (Assets\torrilia.ico); si no se encuentra, usa el ícono embebido del exe como respaldo.
    private static Icon? _icono;
    private static bool _iconoCargado;
    public static Icon? Icono
    {
        get
        {
            // The first call caches the outcome, failure included, so a missing icon file is
            // looked up only once per process.
            if (_iconoCargado) return _icono;
            _iconoCargado = true;
            try
            {
                var ruta = Path.Combine(AppContext.BaseDirectory, "Assets", "torrilia.ico");
                if (File.Exists(ruta))
                    _icono = new Icon(ruta);
                else
                {
                    // A null process path becomes empty, which File.Exists rejects, so no
                    // extraction is attempted.
                    var exe = Environment.ProcessPath ?? "";
                    if (File.Exists(exe)) _icono = Icon.ExtractAssociatedIcon(exe);
                }
            }
            catch { _icono = null; }
            return _icono;
        }
    }

    // Logo grande para ventanas/diálogos, extraído del mismo .ico (no estirado). Puede ser null si el ícono no está.
    public static Bitmap? LogoGrande(int lado = 256)
    {
        try
        {
            var ruta = Path.Combine(AppContext.BaseDirectory, "Assets", "torrilia.ico");
            // Asking the .ico for the requested size picks the closest embedded image instead of
            // scaling the small one up.
            if (File.Exists(ruta))
                using (var ic = new Icon(ruta, new Size(lado, lado)))
                    return ic.ToBitmap();
        }
        catch { }
        // Falls back to the cached icon turned into a bitmap; null when no icon could be loaded at
        // all.
        return Icono?.ToBitmap();
    }
}
