/*
 * Shows the backup and restore history in a read-only list, one row per entry returned by
 * Historial.Leer, kept in that order. Failed entries are painted red, and each row's tooltip gives
 * the file and the full detail. When the history is empty, a notice replaces the list's button for
 * opening the log folder, in the same spot below the list.
 */
using System.Diagnostics;
using CalmeVex.Nucleo;

namespace CalmeVex;

/// <summary>Historial de copias y restauraciones, con el fallo completo cuando lo hubo.</summary>
internal sealed class FormHistorial : Form
{
    public FormHistorial()
    {
        Panel cuerpo = Estilo.Aplicar(this, "Historial", 900, 480, mostrarTitulo: false);

        cuerpo.Controls.Add(Estilo.Etiqueta("Historial de copias", 24, 18, 600, 30, 14f, FontStyle.Bold, Estilo.TextoNormal));

        ListView lista = new()
        {
            Location = new Point(24, 58), Size = new Size(852, 356), View = View.Details,
            FullRowSelect = true, GridLines = false, HideSelection = false, MultiSelect = false,
            BorderStyle = BorderStyle.FixedSingle, Font = Estilo.Fuente(9.5f), ShowItemToolTips = true
        };
        lista.Columns.Add("Fecha", Estilo.Px(this, 125));
        lista.Columns.Add("Tipo", Estilo.Px(this, 80));
        lista.Columns.Add("Motor", Estilo.Px(this, 85));
        lista.Columns.Add("Base", Estilo.Px(this, 130));
        lista.Columns.Add("Tamaño", Estilo.Px(this, 75), HorizontalAlignment.Right);
        lista.Columns.Add("Duración", Estilo.Px(this, 85));
        lista.Columns.Add("Resultado", Estilo.Px(this, 75));
        lista.Columns.Add("Detalle", Estilo.Px(this, 175));

        List<EntradaHistorial> entradas = Historial.Leer();
        foreach (EntradaHistorial e in entradas)
        {
            ListViewItem fila = new(Texto.FechaHora(e.Fecha));
            // Stored type names without accents get their accented display form; any other value
            // is shown exactly as stored.
            fila.SubItems.Add(e.Tipo == "Automatica" ? "Automática" : e.Tipo == "Restauracion" ? "Restauración" : e.Tipo);
            fila.SubItems.Add(e.Motor);
            fila.SubItems.Add(e.Base);
            // A size or duration of zero or less leaves the cell blank rather than showing "0".
            fila.SubItems.Add(e.Bytes > 0 ? Texto.Tamano(e.Bytes) : "");
            fila.SubItems.Add(e.Segundos > 0 ? Texto.Duracion(TimeSpan.FromSeconds(e.Segundos)) : "");
            fila.SubItems.Add(e.Correcta ? "Correcta" : "Fallo");
            fila.SubItems.Add(e.Detalle);
            // The tooltip puts the file path above the detail when there is one, because the
            // Detalle column is often too narrow for a full failure message.
            fila.ToolTipText = string.IsNullOrEmpty(e.Fichero) ? e.Detalle : e.Fichero + "\n" + e.Detalle;
            if (!e.Correcta)
            {
                fila.ForeColor = Estilo.Rojo;
                fila.BackColor = Estilo.FondoRojo;
            }
            lista.Items.Add(fila);
        }
        cuerpo.Controls.Add(lista);

        if (entradas.Count == 0)
        {
            // This notice and the log button share the same place; only one of them is visible,
            // depending on whether there are entries.
            cuerpo.Controls.Add(Estilo.Etiqueta("Todavía no hay ninguna copia.", 24, 424, 400, 22));
        }

        Button log = Estilo.Boton("Abrir la carpeta del registro", TipoBoton.Normal, 24, 428, 220, 38);
        log.Visible = entradas.Count > 0;
        log.Click += (_, _) =>
        {
            try
            {
                // Any failure while preparing the folder or starting Explorer is only logged, so a
                // click never throws out of the handler.
                Rutas.Asegurar();
                ProcessStartInfo ps = new() { FileName = "explorer.exe" };
                ps.ArgumentList.Add(Rutas.Base);
                // The folder is passed through ArgumentList and Explorer is started directly, so
                // the path reaches Explorer as a single argument even if it contains spaces.
                ps.UseShellExecute = false;
                Process.Start(ps);
            }
            catch (Exception ex)
            {
                Registro.Escribir("Abrir registro: " + ex.Message);
            }
        };
        cuerpo.Controls.Add(log);

        Button cerrar = Estilo.Boton("Cerrar", TipoBoton.Cerrar, 756, 428, 120, 38);
        cerrar.Click += (_, _) => Close();
        cuerpo.Controls.Add(cerrar);
        // Enter closes the window.
        AcceptButton = cerrar;

        Estilo.Terminar(this);
    }
}
