/*
 * Holds one user account as plain data: identity, login credentials hash, role and status flags,
 * with no behaviour of its own.
 */
namespace Torrilia.Core.Models;

public class Usuario
{
    public long Id { get; set; }
    public string Nombre { get; set; } = "";
    /// <summary>
    /// The login name (column usuario).
    /// </summary>
    public string Login { get; set; } = "";
    public string HashContrasena { get; set; } = "";
    public Rol Rol { get; set; }
    public bool Activo { get; set; } = true;
    public bool Bienvenida { get; set; }
    /// <summary>
    /// Defaults to the local clock time when the object is constructed, not UTC.
    /// </summary>
    public DateTime CreadoEn { get; set; } = DateTime.Now;
}
