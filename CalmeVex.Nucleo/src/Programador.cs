/*
 * Turns the saved automatic-copy settings into a Task Scheduler XML definition, then registers,
 * deletes or starts that task by running schtasks.exe elevated through cmd.exe, with its output
 * returned through a text file. Each schtasks call logs its exit code through Registro.
 * ProximaEjecucion recomputes the schedule locally with the same hour, day and clamp rules as the
 * XML, and CopiaPrevistaSinHacer walks those computed times to find the latest planned run with no
 * matching history entry.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace CalmeVex.Nucleo;

/// <summary>
/// Programacion de la copia automatica. La hace el propio Windows con el Programador de
/// tareas (schtasks.exe): dispara la tarea aunque no haya nadie en el ordenador, corre
/// con la cuenta SYSTEM sin que nadie tenga que escribir contrasenas ni elegir cuenta en
/// el asistente, y resiste el reinicio del ordenador.
///
/// Los ajustes viajan en un fichero XML que se escribe a mano.
/// </summary>
public static class Programador
{
    /// <summary>
    /// Every schtasks call refers to the task only by this name.
    /// </summary>
    public const string NombreTarea = "CalmeVex - Copia automatica";

    static string FicheroXml => Path.Combine(Rutas.Base, "tarea.xml");
    static string FicheroSalida => Path.Combine(Rutas.Base, "tarea_resultado.txt");

    /// <summary>
    /// Indexed with d - 1, so day numbers run 1 = Monday to 7 = Sunday, the same numbering
    /// ProximaEjecucion uses.
    /// </summary>
    static readonly string[] DiasXml = ["Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday"];
    static readonly string[] MesesXml = ["January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December"];

    /// <summary>Hora "22:30" a numeros, mirando de que forma es; si no, 22:00.</summary>
    static (int hora, int minuto) LeerHora(string hora)
    {
        // Only an exact h:m pair in range is accepted: "7:05" gives (7, 5), while null, "24:00" or
        // "22:30:00" all fall back to (22, 0).
        string[] partes = (hora ?? "").Split(':');
        return partes.Length == 2 && int.TryParse(partes[0], out int h) && int.TryParse(partes[1], out int m)
               && h is >= 0 and <= 23 && m is >= 0 and <= 59
            ? (h, m) : (22, 0);
    }

    // ------------------------------------------------------------------ tarea XML

    /// <summary>Lo que el Programador de tareas guarda para disparar la copia.</summary>
    public static string GenerarXml(ConfigAutomatica c, string ejecutable)
    {
        (int hora, int minuto) = LeerHora(c.Hora);

        // Today at the chosen time, formatted with the invariant culture so the digits do not
        // depend on regional settings.
        string arranque = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) +
                          $"T{hora:00}:{minuto:00}:00";

        string frecuencia;
        if (c.Frecuencia == "Semanal")
        {
            // Out-of-range and repeated days are dropped and the rest sorted, e.g. [7, 1, 1, 9]
            // becomes Monday then Sunday; an empty result falls back to Monday.
            List<int> dias = c.DiasSemana.Where(d => d is >= 1 and <= 7).Distinct().OrderBy(d => d).ToList();
            if (dias.Count == 0) dias.Add(1);
            frecuencia = "<ScheduleByWeek><WeeksInterval>1</WeeksInterval><DaysOfWeek>" +
                         string.Concat(dias.Select(d => "<" + DiasXml[d - 1] + " />")) +
                         "</DaysOfWeek></ScheduleByWeek>";
        }
        else if (c.Frecuencia == "Mensual")
        {
            int dia = Math.Clamp(c.DiaMes, 1, 28); // del 29 en adelante no todos los meses existen
            frecuencia = "<ScheduleByMonth><DaysOfMonth><Day>" + dia.ToString(CultureInfo.InvariantCulture) + "</Day></DaysOfMonth>" +
                         "<Months>" + string.Concat(MesesXml.Select(m => "<" + m + " />")) + "</Months></ScheduleByMonth>";
        }
        else
        {
            // Any frequency other than "Semanal" or "Mensual" runs the task every day.
            frecuencia = "<ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay>";
        }

        StringBuilder x = new();
        // The declared UTF-16 encoding matches Encoding.Unicode, which ActivarAsync uses to write
        // the file.
        x.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-16\"?>");
        x.AppendLine("<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">");
        x.AppendLine("  <RegistrationInfo><Author>Alrorel</Author><Description>Copia de seguridad automatica de los programas Alrorel.</Description></RegistrationInfo>");
        x.AppendLine("  <Triggers><CalendarTrigger><StartBoundary>" + arranque + "</StartBoundary><Enabled>true</Enabled>" + frecuencia + "</CalendarTrigger></Triggers>");
        // SYSTEM: corre aunque no haya sesion.
        x.AppendLine("  <Principals><Principal id=\"Author\"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>");
        x.AppendLine("  <Settings>");
        // If a run is still going when the next trigger fires, the new one is dropped instead of
        // running two copies at once.
        x.AppendLine("    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>");
        x.AppendLine("    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>");
        x.AppendLine("    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>");
        x.AppendLine("    <AllowHardTerminate>true</AllowHardTerminate>");
        x.AppendLine("    <StartWhenAvailable>true</StartWhenAvailable>");          // recupera la copia si al PC se le paso la hora apagado
        x.AppendLine("    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>");
        x.AppendLine("    <IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd><RestartOnIdle>false</RestartOnIdle></IdleSettings>");
        x.AppendLine("    <AllowStartOnDemand>true</AllowStartOnDemand>");
        x.AppendLine("    <Enabled>true</Enabled>");
        x.AppendLine("    <Hidden>false</Hidden>");
        x.AppendLine("    <RunOnlyIfIdle>false</RunOnlyIfIdle>");
        x.AppendLine("    <WakeToRun>false</WakeToRun>");
        x.AppendLine("    <ExecutionTimeLimit>PT6H</ExecutionTimeLimit>");          // como mucho una copia completa, asi no queda nada colgado
        x.AppendLine("    <Priority>7</Priority>");
        x.AppendLine("    <RestartOnFailure><Interval>PT30M</Interval><Count>3</Count></RestartOnFailure>");
        x.AppendLine("  </Settings>");
        // Only the executable path is escaped, as it is the one free-text value placed in the XML.
        x.AppendLine("  <Actions Context=\"Author\"><Exec><Command>" + SecurityElement.Escape(ejecutable) + "</Command><Arguments>--trabajo</Arguments></Exec></Actions>");
        x.AppendLine("</Task>");
        return x.ToString();
    }

    /// <summary>
    /// Lanza schtasks.exe con permiso de administrador (Windows lo pide con su aviso) y
    /// devuelve el codigo de salida y lo que ha escrito.
    /// </summary>
    static async Task<(int codigo, string salida)> SchtasksElevadoAsync(string argumentos, CancellationToken ct)
    {
        Rutas.Asegurar();
        // Con permiso de administrador no se puede leer la salida directamente: sale por un fichero.
        try { File.Delete(FicheroSalida); } catch { }

        // Verb "runas" needs UseShellExecute, which rules out redirecting output, so cmd.exe
        // redirects both schtasks streams into FicheroSalida instead.
        ProcessStartInfo psi = new("cmd.exe")
        {
            Arguments = "/c schtasks.exe " + argumentos + " > \"" + FicheroSalida + "\" 2>&1",
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };

        try
        {
            using Process p = Process.Start(psi) ?? throw new ErrorClaro("No se pudo abrir el Programador de tareas.");
            await p.WaitForExitAsync(ct).ConfigureAwait(false);
            string salida = "";
            // If the file is missing or unreadable the output comes back empty and callers fall
            // back to showing the exit code.
            try { if (File.Exists(FicheroSalida)) salida = File.ReadAllText(FicheroSalida, Encoding.Default).Trim(); }
            catch { }
            return (p.ExitCode, salida);
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223) // el usuario ha dicho que no al aviso de Windows
        {
            // Only this error code becomes a readable message; other exceptions from starting or
            // waiting reach the caller unchanged.
            throw new ErrorClaro("Hace falta aceptar el permiso de administrador de Windows para cambiar las copias automáticas. No se ha cambiado nada.", e);
        }
    }

    public static async Task ActivarAsync(ConfigAutomatica a, string ejecutable, CancellationToken ct)
    {
        Rutas.Asegurar();
        // The XML must be on disk before schtasks /Create /XML reads it; /F overwrites a task of
        // the same name, so reactivating replaces the schedule.
        File.WriteAllText(FicheroXml, GenerarXml(a, ejecutable), Encoding.Unicode);
        (int codigo, string aviso) = await SchtasksElevadoAsync($"/Create /TN \"{NombreTarea}\" /XML \"{FicheroXml}\" /F", ct).ConfigureAwait(false);
        Registro.Escribir($"Programador: crear tarea -> codigo {codigo}. {aviso}");
        if (codigo != 0) throw new ErrorClaro("Windows no ha podido programar las copias automáticas: " + (aviso.Length > 0 ? aviso : "código " + codigo));
    }

    public static async Task DesactivarAsync(CancellationToken ct)
    {
        (int codigo, string aviso) = await SchtasksElevadoAsync($"/Delete /TN \"{NombreTarea}\" /F", ct).ConfigureAwait(false);
        Registro.Escribir($"Programador: quitar tarea -> codigo {codigo}. {aviso}");
        // "no existe" tambien vale: el resultado final es el que se quiere.
    }

    public static async Task EjecutarAhoraAsync(CancellationToken ct)
    {
        (int codigo, string aviso) = await SchtasksElevadoAsync($"/Run /TN \"{NombreTarea}\"", ct).ConfigureAwait(false);
        Registro.Escribir($"Programador: ejecutar tarea -> codigo {codigo}. {aviso}");
        if (codigo != 0) throw new ErrorClaro("No se pudo lanzar la copia automática: " + (aviso.Length > 0 ? aviso : "código " + codigo));
    }

    // ------------------------------------------------------------------ planificada pero sin hacer

    /// Ultima vez que tendria que haberse hecho segun la programacion. Si ya paso por mas
    /// de un rato largo y no hay registro de "Automatica" en ese tiempo, el equipo estaba apagado a la hora (o la tarea no se ejecuto).
    public static DateTime? CopiaPrevistaSinHacer(ConfigAutomatica a, IEnumerable<EntradaHistorial> historial, DateTime ahora)
    {
        // No warning is possible while automatic copies are off or without an activation date to
        // compare against.
        if (!a.Activa || a.ActivadaEl is null) return null;

        // La ultima vez que tendria que haberse hecho y seguro que ya ha pasado.
        DateTime? previa = null;
        DateTime siguiente = ProximaEjecucion(a, ahora.AddDays(-35));
        // Starting 35 days back, each step moves to the next planned time and the last one at
        // least 3 hours old is kept. Example, daily at 22:00 with ahora Tuesday 10:00: the limit
        // is Tuesday 07:00, so previa ends as Monday 22:00. Planned times fall at most once a day,
        // so 35 days stay under the 60-step cap.
        for (int i = 0; i < 60 && siguiente <= ahora.AddHours(-3); i++) { previa = siguiente; siguiente = ProximaEjecucion(a, siguiente); }
        // A planned time at or before activation does not count, e.g. activating Monday 23:00
        // means Monday 22:00 was never due.
        if (previa is null || previa <= a.ActivadaEl) return null;

        // Margen antes de la hora programada (si no, el aviso esperaria demasiado en vano)
        // y margen despues (si no, el aviso sonaria entre que el Programador lanza el modulo
        // y el modulo acaba y deja constancia de la copia).
        return historial.Any(e => e.Tipo == "Automatica" && e.Fecha >= previa.Value.AddMinutes(-5)) ? null : previa;
    }

    /// <summary>Proxima ejecucion prevista segun lo guardado (solo informativa: el reloj lo pone el Programador de tareas).</summary>
    public static DateTime ProximaEjecucion(ConfigAutomatica a, DateTime ahora)
    {
        (int h, int m) = LeerHora(a.Hora);

        for (int i = 0; i < 400; i++)
        {
            DateTime dia = ahora.Date.AddDays(i).AddHours(h).AddMinutes(m);
            // Strictly later than ahora, so passing a planned time returns the one after it;
            // CopiaPrevistaSinHacer relies on this to advance.
            if (dia <= ahora) continue;
            bool ok = a.Frecuencia switch
            {
                "Semanal" => a.DiasSemana.Contains(dia.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)dia.DayOfWeek),
                "Mensual" => dia.Day == Math.Clamp(a.DiaMes, 1, 28),
                _ => true,
            };
            if (ok) return dia;
        }
        // Reached only when no day matches within 400 days, such as a weekly list with no valid
        // day; it then returns tomorrow at the configured time.
        return ahora.Date.AddDays(1).AddHours(h).AddMinutes(m);
    }
}
