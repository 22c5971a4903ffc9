namespace Valsarix.Licensing
{
    /// <summary>Estado de la licencia visible para el usuario.</summary>
    public enum LicenseState
    {
        /// <summary>Periodo de prueba gratuito en activo.</summary>
        Trial,

        /// <summary>Licencia válida e instalada.</summary>
        Valida,

        /// <summary>El plazo de prueba ha vencido.</summary>
        Expirada,

        /// <summary>La licencia corresponde a otra máquina.</summary>
        MaquinaNoCoincide,

        /// <summary>La licencia no pasa la verificación de firma: manipulada, corrompida o de otro producto.</summary>
        FirmaInvalida,

        /// <summary>No hay testigo de licencia en este equipo: nunca se instaló nada aquí.</summary>
        Ausente,
    }
}
