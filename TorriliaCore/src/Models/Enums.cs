/*
 * Fixed integer values for two enums, one of them the user role.
 */
namespace Torrilia.Core.Models;

public enum TipoConvenio { Horas = 0, Porcentaje = 1, Monto = 2, TarifaPlana = 3 }
public enum Rol { Operador = 0, Administrador = 1 }
