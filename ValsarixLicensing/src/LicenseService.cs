/*
 * Decides whether the product may run, from a signed code stored as licencia.lic in the given
 * directory or else a trial period kept by TrialStore. Both public entry points first fix a
 * reference date, then check signature, machine fingerprint and expiry; Activar saves the code
 * only when it verifies as valid.
 */
namespace Valsarix.Licensing;

/// <summary>
/// Servicio de licencias. Estrictamente offline sobre ID de hardware (nunca por usuario ni dispositivos).
/// </summary>
public sealed class LicenseService : ILicenseService
{
    private readonly string _dir;
    private readonly int _trialDias;
    private readonly byte[] _publica;
    private readonly string _producto;
    private readonly TrialStore _prueba;

    public LicenseService(string dir, int trialDias, byte[] publica, string producto)
    {
        _dir = dir;
        _trialDias = trialDias;
        _publica = publica;
        _producto = producto;
        // The directory must exist before TrialStore and licencia.lic use it.
        Directory.CreateDirectory(_dir);
        _prueba = new TrialStore(_dir, _producto);
    }

    private string LicPath => Path.Combine(_dir, "licencia.lic");

    public LicenseResult Validar()
    {
        var hoy = FechaReferencia();
        if (File.Exists(LicPath))
        {
            var valida = VerificarTexto(File.ReadAllText(LicPath), hoy);
            // Only an unparseable or wrongly signed file falls back to the trial; expired or
            // other-machine licenses are returned as they are.
            if (valida.State != LicenseState.FirmaInvalida) return valida;
        }
        return EstadoPrueba(hoy);
    }

    public LicenseResult Activar(string texto)
    {
        var resultado = VerificarTexto(texto, FechaReferencia());
        if (resultado.State == LicenseState.Valida)
            File.WriteAllText(LicPath, texto.Trim()); // persiste para uso offline
        return resultado;
    }

    public string CodigoDeMaquina() => MachineId.GetDisplayCode();

    private LicenseResult VerificarTexto(string texto, DateOnly hoy)
    {
        if (!LicenseToken.TrySplit(texto, out var payload, out var firma))
            return new(LicenseState.FirmaInvalida, null, "El código de activación no tiene un formato válido.");
        if (!Crypto.Verificar(_publica, payload, firma))
            return new(LicenseState.FirmaInvalida, null, "La firma no es válida. Revisa que hayas copiado el código completo.");

        var token = LicenseToken.FromPayload(payload);
        // Checks run in the order signature, machine, expiry, so a license for another computer
        // reports MaquinaNoCoincide even if it has also expired.
        if (!token.Fingerprint.SequenceEqual(MachineId.Fingerprint()))
            return new(LicenseState.MaquinaNoCoincide, Info(token), "Esta licencia pertenece a otra computadora.");
        if (token.Vigencia is { } fecha && fecha < hoy)
            return new(LicenseState.Expirada, Info(token), $"La licencia venció el {fecha:dd/MM/yyyy}.");

        var msg = token.Plan == LicensePlan.Vitalicia
            ? "Licencia vitalicia activa."
            : $"Suscripción activa hasta el {token.Vigencia:dd/MM/yyyy}.";
        return new(LicenseState.Valida, Info(token), msg);
    }

    private LicenseResult EstadoPrueba(DateOnly hoy)
    {
        var (inicio, maxVisto) = _prueba.Leer();
        if (inicio is null)
        {
            inicio = hoy;
            _prueba.Guardar(inicio, maxVisto ?? hoy);
        }
        // Example: 30 trial days, start N and reference N+10 give 20 left; from N+30 the state is
        // Ausente. Math.Max stops a start after the reference from adding days.
        var usados = Math.Max(0, hoy.DayNumber - inicio.Value.DayNumber);
        var restantes = _trialDias - usados;
        return restantes > 0
            ? new(LicenseState.Trial, null, $"Periodo de prueba: quedan {restantes} día(s).")
            : new(LicenseState.Ausente, null, "El periodo de prueba terminó. Activa tu licencia para seguir usando el sistema.");
    }

    /// <summary>Anti-rebobinado: referencia = max(hoy, máximo visto).</summary>
    private DateOnly FechaReferencia()
    {
        var (inicio, maxVisto) = _prueba.Leer();
        var referencia = DateOnly.FromDateTime(DateTime.Today);
        if (maxVisto is { } m && m > referencia) referencia = m;
        // Saving the reference on every call makes it the floor for later calls, so setting the
        // clock back cannot shorten used trial days or revive an expired subscription.
        _prueba.Guardar(inicio, referencia);
        return referencia;
    }

    /// <summary>
    /// The payload has no customer field, so Cliente is left empty.
    /// </summary>
    private LicenseInfo Info(LicenseToken t) => new(MachineId.GetDisplayCode(), t.Plan, t.Vigencia, "", _producto);
}
