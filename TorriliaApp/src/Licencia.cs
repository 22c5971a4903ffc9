using Valsarix.Licensing;

namespace Torrilia.App;

// Activación por licencia, ligada al producto "Torrilia".
internal static class Licencia
{
    // Llave pública con la que se verifican las licencias.
    public const string PublicaBase64 = "7PLuRnaKf+vA2v3SPB9G7W/F5MLlqlv+XibV8+j/81I=";

    /// <summary>
    /// Decoded on every access, so each caller gets its own array.
    /// </summary>
    public static byte[] Publica => Convert.FromBase64String(PublicaBase64);

    /// <param name="dir">Dónde persiste el trial y la licencia (carpeta de datos).</param>
    /// <param name="trialDias">Días de prueba sin activar.</param>
    public static LicenseService Crear(string dir, int trialDias = 15)
        => new(dir, trialDias, Publica, "Torrilia");
}
