namespace Valsarix.Licensing
{
    /// <summary>
    /// Contrato común de validación de licencia.
    /// </summary>
    public interface ILicenseService
    {
        /// <summary>Resultado de la validación.</summary>
        LicenseResult Validar();
    }
}
