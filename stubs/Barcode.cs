// Stand-in for the BarcodeLib package (namespace BarcodeStandard), which the registry here does not
// serve: only what CodigoRenderer uses. Real Code 128 (start, data, modulo-103 check, stop), with
// code set C for an even number of digits and code set B for other printable ASCII text.
// Compiled into the program, not into the stubs project.
using SkiaSharp;

namespace BarcodeStandard;

public enum Type { Code128 }

public class Barcode
{
    // Anchos barra/espacio de los símbolos 0..105 (11 módulos cada uno); el 106 es el stop (13).
    private static readonly string[] Patrones =
    {
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    };
    private const int InicioB = 104, InicioC = 105, Stop = 106;

    public int BarWidth { get; set; } = 1;
    public int Height { get; set; } = 150;
    /// <summary>Kept for the callers; the text under the bars is never drawn here.</summary>
    public bool IncludeLabel { get; set; }
    /// <summary>One '1' (bar) or '0' (space) per module, without quiet zones.</summary>
    public string EncodedValue { get; private set; } = "";

    public void Encode(Type type, string data)
    {
        var simbolos = Simbolos(data);
        // El dígito de control: el inicio más cada símbolo por su posición, módulo 103.
        var suma = simbolos[0];
        for (var i = 1; i < simbolos.Count; i++) suma += simbolos[i] * i;
        simbolos.Add(suma % 103);
        simbolos.Add(Stop);

        var sb = new System.Text.StringBuilder();
        foreach (var s in simbolos)
            for (var j = 0; j < Patrones[s].Length; j++)
                sb.Append(j % 2 == 0 ? '1' : '0', Patrones[s][j] - '0');
        EncodedValue = sb.ToString();
    }

    public SKImage Encode(Type type, string data, SKColor foregroundColor, SKColor backgroundColor)
    {
        Encode(type, data);
        using var bmp = new SKBitmap(EncodedValue.Length * BarWidth, Height);
        using (var canvas = new SKCanvas(bmp))
        using (var tinta = new SKPaint { Color = foregroundColor, IsAntialias = false })
        {
            canvas.Clear(backgroundColor);
            for (var i = 0; i < EncodedValue.Length; i++)
                if (EncodedValue[i] == '1') canvas.DrawRect(i * BarWidth, 0, BarWidth, Height, tinta);
        }
        return SKImage.FromBitmap(bmp);
    }

    private static List<int> Simbolos(string data)
    {
        if (string.IsNullOrEmpty(data)) throw new ArgumentException("No hay nada que codificar.", nameof(data));
        if (data.Length % 2 == 0 && data.All(c => c is >= '0' and <= '9'))
        {
            var c = new List<int> { InicioC };
            for (var i = 0; i < data.Length; i += 2) c.Add((data[i] - '0') * 10 + data[i + 1] - '0');
            return c;
        }
        var b = new List<int> { InicioB };
        foreach (var ch in data)
        {
            if (ch < ' ' || ch > '\u007f') throw new ArgumentException($"Code 128 B no codifica el carácter '{ch}'.", nameof(data));
            b.Add(ch - ' ');
        }
        return b;
    }
}
