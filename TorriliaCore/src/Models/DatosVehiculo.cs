/*
 * Holds optional plate, make, model and colour for a vehicle entering the lot.
 */
namespace Torrilia.Core.Models;

/// <summary>Datos opcionales del vehículo que entra al estacionamiento.</summary>
public class DatosVehiculo
{
    public string? Placa { get; set; }
    public string? Marca { get; set; }
    public string? Modelo { get; set; }
    public string? Color { get; set; }

    /// <summary>
    /// Vacio is true only when all four fields are null, empty or whitespace.
    /// </summary>
    public bool Vacio => string.IsNullOrWhiteSpace(Placa) && string.IsNullOrWhiteSpace(Marca)
                      && string.IsNullOrWhiteSpace(Modelo) && string.IsNullOrWhiteSpace(Color);
}
