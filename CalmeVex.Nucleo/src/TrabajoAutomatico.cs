/*
 * Runs the unattended backup. EjecutarAsync takes a machine-wide named semaphore so only one run
 * proceeds, loads the configuration and stops if automatic copying is off. It then hands off to
 * CopiarAsync, which lists the databases and copies them under a five-and-a-half-hour cancellation
 * token. Both methods add failures to one shared problems list, which goes with the
 * Correo.AvisarFalloAsync call. A zero result calls AvisarRecuperadaAsync instead. Exit codes are
 * 0 for success or nothing done, 1 for partial failure, 2 for no databases and 9 for an unexpected
 * exception.
 */
namespace CalmeVex.Nucleo;

/// El trabajo de la tarea programada. Copia sola las bases que **ya están en
/// copia** — las activas — directamente al destino automático, sin preguntar nada.
/// El tiempo tiene un tope de cinco horas y media: cuando llega, se para todo
/// y se anota como problema.
public static class TrabajoAutomatico
{
    public static async Task<int> EjecutarAsync()
    {
        using var unico = new Semaphore(1, 1, "Global\\CalmeVex.CopiaAutomatica");
        var mio = false;
        try
        {
            // A zero timeout means a second instance does not wait: it logs and returns 0 at once,
            // without e-mail.
            mio = unico.WaitOne(0);
            if (!mio)
            {
                Registro.Escribir("Copia automatica: ya hay otra copia en marcha, esta no arranca.");
                return 0;
            }

            var config = Configuracion.Cargar();
            if (!config.Automatica.Activa)
            {
                Registro.Escribir(
                    "Copia automatica: esta desactivada en la configuracion. No se hace nada.");
                return 0;
            }

            var problemas = new List<string>();
            int codigo;
            try
            {
                codigo = await CopiarAsync(config, problemas).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Registro.Escribir($"Copia automatica: ERROR INESPERADO: {e}");
                problemas.Add($"Error inesperado: {e.Message}");
                // Only the message goes to the problems list; the full exception text stays in the
                // log.
                codigo = 9;
            }

            // El aviso va siempre que algo falló.
            if (codigo != 0) await Correo.AvisarFalloAsync(config, problemas).ConfigureAwait(false);
            else await Correo.AvisarRecuperadaAsync(config).ConfigureAwait(false);
            return codigo;
        }
        catch (Exception e)
        {
            Registro.Escribir($"Copia automatica: ERROR INESPERADO: {e}");
            return 9;
        }
        finally
        {
            // Release only after a successful WaitOne, because releasing a semaphore already at
            // its maximum count throws.
            if (mio)
                try { unico.Release(); }
                catch { /* ya soltado */ }
        }
    }

    private static async Task<int> CopiarAsync(Configuracion config, List<string> problemas)
    {
        var auto = config.Automatica;
        // A blank or whitespace-only automatic destination falls back to the default destination.
        var destino = string.IsNullOrWhiteSpace(auto.Destino) ? config.DestinoPorDefecto : auto.Destino;

        // The same token bounds the catalog steps and the copy, so the limit covers the whole run.
        using var limite = new CancellationTokenSource(TimeSpan.FromHours(5.5));

        await Catalogo.CompletarSqlAsync(config, limite.Token).ConfigureAwait(false);
        var catalogo = await Catalogo.ListarAsync(config, limite.Token).ConfigureAwait(false);
        foreach (var e in catalogo.Errores)
        {
            Registro.Escribir($"Copia automatica: FALLO al conectar: {e}");
            problemas.Add(e);
            // The engine is inferred from the error text: any error not containing "SQL Server" is
            // recorded as PostgreSQL.
            Historial.Anotar(new EntradaHistorial
            {
                Fecha = DateTime.Now, Tipo = "Automatica",
                Motor = e.Contains("SQL Server") ? "SQL Server" : "PostgreSQL",
                Base = "(todas)", Correcta = false, Detalle = e,
            });
        }
        if (catalogo.Bases.Count == 0)
        {
            // Connection errors were already recorded above, so the generic entry is only added
            // when there were none; code 2 either way.
            if (catalogo.Errores.Count == 0)
            {
                problemas.Add("No hay ninguna base para copiar.");
                Historial.Anotar(new EntradaHistorial
                {
                    Fecha = DateTime.Now, Tipo = "Automatica", Base = "(todas)",
                    Correcta = false, Detalle = "No hay ninguna base para copiar.",
                });
            }
            return 2;
        }

        var r = await Catalogo.CopiarAsync(config, catalogo.Bases, destino, "Automatica",
            null, limite.Token, null).ConfigureAwait(false);
        if (r.ErrorGeneral != null) problemas.Add(r.ErrorGeneral);
        if (r.Cancelada) problemas.Add("La copia tardó más de cinco horas y media y se detuvo.");
        problemas.AddRange(r.Bases.Where(b => !b.Correcta)
            .Select(b => $"{b.Base} ({b.Motor}): {b.Detalle}"));

        // Si una base no se pudo copiar, la retención no se toca.
        if (!r.TodoCorrecto || catalogo.Errores.Count > 0) return 1;
        // Reached only when every database copied and no connection failed; with one failed copy
        // the method returns 1 and old copies are kept.
        Retencion.Aplicar(destino, auto.CopiasAGuardar);
        return 0;
    }
}
