using Torrilia.Core;

namespace Torrilia.Tests;

/// <summary>Un TorriliaContext sobre un archivo nuevo en una carpeta temporal, como lo abre el programa.</summary>
public abstract class BaseTemporal : IDisposable
{
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "torrilia-tests-" + Guid.NewGuid().ToString("N"));
    private TorriliaContext? _ctx;

    protected string RutaDb => Path.Combine(Dir, "torrilia.db");
    protected TorriliaContext Ctx => _ctx ??= new TorriliaContext(RutaDb);
    protected long AdminId => Ctx.Usuarios.PorUsuario("admin")!.Id;

    public virtual void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch { }
    }
}
