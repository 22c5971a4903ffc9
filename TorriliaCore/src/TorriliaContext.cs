using Torrilia.Core.Data;
using Torrilia.Core.Services;

namespace Torrilia.Core;

/// <summary>
/// Punto de entrada de la capa de datos y lógica: abre/migra la base y expone
/// los repositorios y servicios. Pensado para ser instanciado una vez por la app.
/// </summary>
public class TorriliaContext
{
    public Database Db { get; }
    public ConfigStore Config { get; }
    public UsuarioRepository Usuarios { get; }
    public TurnoRepository Turnos { get; }
    public MovimientoRepository Movimientos { get; }
    public PensionRepository Pensiones { get; }
    public TarifaEventoRepository Eventos { get; }
    public TarifaService Tarifas { get; }
    public ReporteService Reportes { get; }
    public BackupService Respaldos { get; }
    public NerdImporter Importador { get; }
    public ProductoRepository Productos { get; }
    public VentaRepository Ventas { get; }
    public ConvenioRepository Convenios { get; }

    public TorriliaContext(string rutaBaseDatos)
    {
        Db = new Database(rutaBaseDatos);
        // The store is prepared here, before any repository or service below receives Db, so none
        // of them is built against an unprepared file.
        Db.Inicializar();
        Config = new ConfigStore(Db);
        Usuarios = new UsuarioRepository(Db);
        Turnos = new TurnoRepository(Db);
        Movimientos = new MovimientoRepository(Db);
        Pensiones = new PensionRepository(Db);
        Eventos = new TarifaEventoRepository(Db);
        // Tarifas is the only service that also takes Config, so Config must be assigned before
        // this line.
        Tarifas = new TarifaService(Db, Config);
        Reportes = new ReporteService(Db);
        Respaldos = new BackupService(Db);
        Importador = new NerdImporter(Db);
        Productos = new ProductoRepository(Db);
        Ventas = new VentaRepository(Db);
        Convenios = new ConvenioRepository(Db);
    }
}
