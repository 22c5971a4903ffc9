/*
 * Tests the license service end to end: a trial period counted from a start day kept per folder,
 * activation of signed codes tied to this machine, and rejection of codes for another machine, an
 * expired subscription, an altered signature, garbage text or another key. Each test instance gets
 * its own temp folder and a fresh key pair. Codes are signed with the private key while the
 * service only receives the public key. Dispose clears the trial store and then the folder.
 */
using Valsarix.Licensing;

namespace Torrilia.Tests;

public class LicenciaTests : IDisposable
{
    /// <summary>
    /// A unique folder per instance keeps trial and license files from leaking between tests.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "torrilia-lic-" + Guid.NewGuid().ToString("N"));
    private readonly (byte[] Privada, byte[] Publica) _llaves = Crypto.GenerarLlaves();
    private static readonly DateOnly Hoy = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// The 15 is the trial length in days, as the "quedan 15" checks show.
    /// </summary>
    private LicenseService Servicio() => new(_dir, 15, _llaves.Publica, "Torrilia");

    /// <summary>
    /// The fingerprint defaults to this machine's, so a code passes the machine check unless huella
    /// is given.
    /// </summary>
    private string Codigo(LicensePlan plan, DateOnly? vigencia = null, byte[]? huella = null)
    {
        var token = new LicenseToken { Plan = plan, Vigencia = vigencia, Fingerprint = huella ?? MachineId.Fingerprint() };
        return token.Encode(Crypto.Firmar(_llaves.Privada, token.BuildPayload()));
    }

    public void Dispose()
    {
        new TrialStore(_dir, "Torrilia").Borrar();
        // Folder deletion swallows errors so cleanup never fails a test.
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public void CarpetaNuevaEmpiezaPruebaDeQuinceDias()
    {
        var r = Servicio().Validar();
        Assert.Equal(LicenseState.Trial, r.State);
        Assert.Contains("quedan 15", r.Mensaje);
        // Una segunda validación cuenta desde el mismo inicio guardado.
        Assert.Contains("quedan 15", Servicio().Validar().Mensaje);
    }

    [Fact]
    public void PruebaVencidaDaAusente()
    {
        Directory.CreateDirectory(_dir);
        // Started 15 days ago with a 15-day trial leaves nothing, so the state is Ausente rather
        // than Trial.
        new TrialStore(_dir, "Torrilia").Guardar(FromHoy(-15), Hoy);
        Assert.Equal(LicenseState.Ausente, Servicio().Validar().State);
    }

    [Fact]
    public void RelojAtrasadoConservaElDiaMayorVisto()
    {
        Directory.CreateDirectory(_dir);
        var store = new TrialStore(_dir, "Torrilia");
        // Last seen 5 days ahead of today: remaining days count from that later day, 15 - 5 = 10,
        // and the stored day is not pulled back to today.
        store.Guardar(Hoy, FromHoy(5));
        Assert.Contains("quedan 10", Servicio().Validar().Mensaje);
        Assert.Equal(FromHoy(5), store.Leer().UltimoVisto);
    }

    [Fact]
    public void ActivarCodigoDeEstaMaquinaQuedaGuardado()
    {
        var r = Servicio().Activar(Codigo(LicensePlan.Vitalicia));
        Assert.Equal(LicenseState.Valida, r.State);
        Assert.Equal(LicensePlan.Vitalicia, r.Info!.Plan);
        // A subscription whose validity ends today is still Valida, and a later Validar reads that
        // stored validity back.
        var sus = Servicio().Activar(Codigo(LicensePlan.Suscripcion, Hoy));
        Assert.Equal(LicenseState.Valida, sus.State);
        Assert.Equal(Hoy, Servicio().Validar().Info!.Vigencia);
    }

    [Fact]
    public void CodigosRechazados()
    {
        var s = Servicio();
        Assert.Equal(LicenseState.MaquinaNoCoincide, s.Activar(Codigo(LicensePlan.Vitalicia, huella: new byte[8])).State);
        Assert.Equal(LicenseState.Expirada, s.Activar(Codigo(LicensePlan.Suscripcion, FromHoy(-1))).State);
        // Rejected codes are never written, so the folder stays in trial.
        Assert.False(File.Exists(Path.Combine(_dir, "licencia.lic")));
        Assert.Equal(LicenseState.Trial, s.Validar().State);

        var bueno = Codigo(LicensePlan.Vitalicia);
        // Swaps the character at index 10 for a different letter so the signed content no longer
        // matches.
        var cambiado = bueno.Substring(0, 10) + (bueno[10] == 'A' ? 'B' : 'A') + bueno.Substring(11);
        Assert.Equal(LicenseState.FirmaInvalida, s.Activar(cambiado).State);
        Assert.Equal(LicenseState.FirmaInvalida, s.Activar("no es un código").State);
        // Firmado con otra llave: tampoco pasa.
        var ajeno = new LicenseService(_dir, 15, Crypto.GenerarLlaves().Publica, "Torrilia");
        Assert.Equal(LicenseState.FirmaInvalida, ajeno.Activar(bueno).State);
    }

    private static DateOnly FromHoy(int dias) => DateOnly.FromDayNumber(Hoy.DayNumber + dias);
}
