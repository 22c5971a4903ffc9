using Torrilia.Core;
using Torrilia.Core.Models;

namespace Torrilia.App;

// Estado de la sesión actual: usuario y turno abierto (si hay).
public class AppSesion
{
    public TorriliaContext Ctx { get; }
    public Usuario Usuario { get; }
    public Turno? Turno { get; set; }

    public AppSesion(TorriliaContext ctx, Usuario usuario)
    {
        Ctx = ctx;
        Usuario = usuario;
        // Picks up a shift this user left open, so logging in again resumes it instead of starting
        // a new one.
        Turno = ctx.Turnos.AbiertoDe(usuario.Id);
    }

    public bool EsAdmin => Usuario.Rol == Rol.Administrador;
    public bool TurnoAbierto => Turno != null;
}
