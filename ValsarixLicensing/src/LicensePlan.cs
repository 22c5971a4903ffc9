namespace Valsarix.Licensing
{
    /// <summary>
    /// Plan de la licencia, independiente de <see cref="LicenseState"/>.
    /// </summary>
    public enum LicensePlan
    {
        /// <summary>Sin licencia instalada.</summary>
        Trial,

        /// <summary>Licencia sin fecha de caducidad.</summary>
        Vitalicia,

        /// <summary>Licencia que caduca en una fecha.</summary>
        Suscripcion,
    }
}
