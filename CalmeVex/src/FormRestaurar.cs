/*
 * Builds and runs the restore window. The constructor lays out the controls, and when the window
 * is shown it lists the copies in the folder and then loads the database names from the servers.
 * Actualizar recomputes the offered modes, the detail text, the red warning and whether Restaurar
 * is enabled. It reads the selected copy, the chosen mode, the typed confirmation and those name
 * lists, and it runs after each of these changes. RestaurarAsync locks the controls, restores on a
 * worker thread (asking for a password when needed), shows the result and reloads the names. The
 * shared _enCurso flag keeps Actualizar idle during a restore and makes closing ask whether to
 * cancel.
 */
using System.ComponentModel;
using CalmeVex.Nucleo;

namespace CalmeVex;

/// <summary>
/// Restaura una copia: elige la carpeta y la copia, decide si se pone en su sitio o en una base nueva,
/// y avisa de lo que se pierde antes de tocar nada.
/// </summary>
internal sealed class FormRestaurar : Form
{
    /// <summary>
    /// Loaded once per window; it supplies the starting folder and is passed to every Catalogo
    /// call.
    /// </summary>
    private readonly Configuracion _config = Configuracion.Cargar();
    private readonly TextBox _carpeta, _confirmar;
    private readonly ListView _lista;
    private readonly RadioButton _nueva, _encima;
    private readonly Panel _aviso;
    private readonly Label _textoAviso, _progreso, _final, _detalle;
    private readonly ProgressBar _barra;
    private readonly Button _examinar, _restaurar, _cerrar;

    /// <summary>
    /// Kept in the same order as the list rows, since Elegida turns a row index straight into an
    /// index here.
    /// </summary>
    private List<CopiaEncontrada> _copias = new();
    /// <summary>
    /// Both lists stay empty until CargarBasesAsync succeeds, so until then no copy counts as
    /// existing and only the new-base mode is offered.
    /// </summary>
    private List<string> _basesPostgres = new(), _basesSql = new();
    private CancellationTokenSource? _cancelar;
    private bool _enCurso;
    /// <summary>
    /// The copy Actualizar handled last; a different selection resets the confirmation and the
    /// default mode, and setting it to null forces that reset on the next call.
    /// </summary>
    private CopiaEncontrada? _anterior;

    public FormRestaurar()
    {
        var cuerpo = Estilo.Aplicar(this, "Restaurar una copia", 660, 630, mostrarMarca: false);

        cuerpo.Controls.Add(Estilo.Etiqueta("Elija la copia que quiere restaurar", 24, 16, 600, 30, 14f, FontStyle.Bold, Estilo.TextoNormal));

        cuerpo.Controls.Add(Estilo.Etiqueta("Carpeta de las copias", 24, 50, 300, 22));
        _carpeta = Estilo.Caja(24, 74, 500);
        // Uses the default destination when one is set, otherwise the folder of the automatic
        // backups.
        _carpeta.Text = !string.IsNullOrWhiteSpace(_config.DestinoPorDefecto) ? _config.DestinoPorDefecto : _config.Automatica.Destino;
        // Re-scans when the user leaves the box after typing a path by hand.
        _carpeta.Leave += (_, _) => BuscarCopias();
        cuerpo.Controls.Add(_carpeta);
        _examinar = Estilo.Boton("Examinar", TipoBoton.Normal, 534, 72, 102, 30);
        _examinar.Click += (_, _) => Examinar();
        cuerpo.Controls.Add(_examinar);

        _lista = new ListView
        {
            Location = new Point(24, 112), Size = new Size(612, 150),
            View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
            BorderStyle = BorderStyle.FixedSingle,
            Font = Estilo.Fuente(9.5f, FontStyle.Regular),
        };
        _lista.Columns.Add("Base", Estilo.Px(this, 210));
        _lista.Columns.Add("Fecha de la copia", Estilo.Px(this, 150));
        _lista.Columns.Add("Tamaño", Estilo.Px(this, 100), HorizontalAlignment.Right);
        _lista.Columns.Add("Tipo", Estilo.Px(this, 130));
        // Otra copia elegida: el resultado de la restauración anterior deja sitio al aviso.
        _lista.SelectedIndexChanged += (_, _) => { _final!.Visible = false; Actualizar(); };
        cuerpo.Controls.Add(_lista);

        _encima = new RadioButton
        {
            Location = new Point(24, 272), Size = new Size(612, 24), Font = Estilo.Fuente(10f, FontStyle.Bold),
            Text = "En su sitio, con el mismo nombre (recomendado)",
        };
        _encima.CheckedChanged += (_, _) => Actualizar();
        cuerpo.Controls.Add(_encima);

        // Starts checked, so the new-base mode is the default before any copy is chosen.
        _nueva = new RadioButton
        {
            Location = new Point(24, 298), Size = new Size(612, 24), Font = Estilo.Fuente(10f, FontStyle.Regular),
            Checked = true, Text = "En una base nueva, solo para consultar los datos (el programa no la abre)",
        };
        _nueva.CheckedChanged += (_, _) => Actualizar();
        cuerpo.Controls.Add(_nueva);
        _detalle = Estilo.Etiqueta("", 44, 324, 592, 36, 9f);
        _detalle.TextAlign = ContentAlignment.TopLeft;
        cuerpo.Controls.Add(_detalle);

        _aviso = new Panel { Location = new Point(24, 362), Size = new Size(612, 132), BackColor = Estilo.FondoRojo, Visible = false };
        _textoAviso = new Label { Location = new Point(12, 8), Size = new Size(588, 84),
            Font = Estilo.Fuente(10f, FontStyle.Bold), ForeColor = Estilo.Rojo, BackColor = Estilo.FondoRojo };
        _aviso.Controls.Add(_textoAviso);
        _aviso.Controls.Add(new Label { Text = "Para seguir, escriba el nombre de la base:", Location = new Point(12, 98),
            Size = new Size(290, 24), Font = Estilo.Fuente(10f), ForeColor = Estilo.Rojo, BackColor = Estilo.FondoRojo, TextAlign = ContentAlignment.MiddleLeft });
        _confirmar = Estilo.Caja(306, 96, 294);
        _confirmar.BackColor = Color.White;
        _confirmar.TextChanged += (_, _) => Actualizar();
        _aviso.Controls.Add(_confirmar);
        cuerpo.Controls.Add(_aviso);

        _barra = new ProgressBar { Location = new Point(24, 504), Size = new Size(612, 8),
            Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Visible = false };
        cuerpo.Controls.Add(_barra);
        _progreso = Estilo.Etiqueta("", 24, 514, 612, 22, 10f);
        cuerpo.Controls.Add(_progreso);

        // Sits over almost the same area as _aviso; Actualizar keeps the warning hidden while this
        // result is visible.
        _final = Estilo.Etiqueta("", 24, 364, 612, 136, 10f, FontStyle.Bold);
        _final.TextAlign = ContentAlignment.TopLeft;
        _final.Visible = false;
        cuerpo.Controls.Add(_final);

        _restaurar = Estilo.Boton("Restaurar", TipoBoton.Principal, 346, 574, 150, 38);
        _restaurar.Enabled = false;
        // The handler is an async lambda, so exceptions after the first await surface through the
        // application's global handlers rather than here.
        _restaurar.Click += async (_, _) => await RestaurarAsync();
        cuerpo.Controls.Add(_restaurar);
        _cerrar = Estilo.Boton("Cerrar", TipoBoton.Cerrar, 506, 574, 130, 38);
        _cerrar.Click += (_, _) => Close();
        cuerpo.Controls.Add(_cerrar);

        // The copies come from a local folder and are listed first, so the list fills without
        // waiting up to 45 seconds for the servers.
        Shown += async (_, _) => { BuscarCopias(); await CargarBasesAsync(); };
        FormClosing += AlCerrar;

        Estilo.Terminar(this);
    }

    /// <summary>
    /// One 45-second limit covers both catalogue calls; on any error the message is only logged and
    /// the previous name lists stay as they were.
    /// </summary>
    private async Task CargarBasesAsync()
    {
        try
        {
            using var limite = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            await Catalogo.CompletarSqlAsync(_config, limite.Token);
            var catalogo = await Catalogo.ListarAsync(_config, limite.Token);
            _basesPostgres = catalogo.Bases.Where(b => !b.EsSql).Select(b => b.Nombre).ToList();
            _basesSql = catalogo.Bases.Where(b => b.EsSql).Select(b => b.Nombre).Distinct().ToList();
            // Clearing _anterior makes the next Actualizar choose the default mode again using the
            // fresh existence data.
            _anterior = null;
            // The form may have closed while the awaits ran.
            if (!IsDisposed) Actualizar();
        }
        catch (Exception ex) { Registro.Escribir("Restaurar, cargar bases: " + ex.Message); }
    }

    /// <summary>Elige la carpeta de las copias.</summary>
    private void Examinar()
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = "Elija la carpeta donde están las copias",
            UseDescriptionForTitle = true,
        };
        // The dialog opens at the current folder only when that folder exists.
        if (Directory.Exists(_carpeta.Text.Trim())) dlg.SelectedPath = _carpeta.Text.Trim();
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            _carpeta.Text = dlg.SelectedPath;
            BuscarCopias();
        }
    }

    /// <summary>Busca las copias en la carpeta y las muestra en la lista.</summary>
    private void BuscarCopias()
    {
        // Replaces the whole collection; the rows below are rebuilt in the same order so indices
        // keep matching.
        _copias = RestauracionPostgres.Buscar(_carpeta.Text.Trim());
        _lista.BeginUpdate();
        _lista.Items.Clear();
        foreach (var c in _copias)
        {
            var fila = new ListViewItem(c.Base);
            fila.SubItems.Add(Texto.FechaHora(c.Fecha));
            fila.SubItems.Add(Texto.Tamano(c.Bytes));
            string tipo = c.Motor;
            if (c.Cifrada) tipo += " (cifrada)";
            if (c.Paquete != null) tipo += " (.zip)";
            fila.SubItems.Add(tipo);
            _lista.Items.Add(fila);
        }
        _lista.EndUpdate();
        _progreso.Text = _copias.Count == 0 ? "No hay copias en esa carpeta. Elija otra con «Examinar»." : "";
        Actualizar();
    }

    /// <summary>
    /// Null unless exactly one row is selected and its index is still inside _copias.
    /// </summary>
    private CopiaEncontrada? Elegida() =>
        _lista.SelectedIndices.Count == 1 && _lista.SelectedIndices[0] < _copias.Count
            ? _copias[_lista.SelectedIndices[0]] : null;

    private void Actualizar()
    {
        // El aviso solo aparece con el resultado apagado: cuando ya sale «Restauración terminada»
        // tapaba la confirmación, y parece que se ha borrado el resultado por error.
        if (IsDisposed || _enCurso) return;
        var c = Elegida();

        // Copia de documentos: siempre se restaura a una carpeta nueva.
        if (c != null && Documentos.EsCopiaDeDocumentos(c))
        {
            _anterior = c;
            _nueva.Text = "En una carpeta nueva, junto a la de documentos del programa";
            // For encrypted or zipped copies only the reassurance line is shown, without the
            // folder name from CarpetaNueva.
            _detalle.Text = c.Cifrada || c.Paquete != null
                ? "Sus documentos actuales no se tocan."
                : Documentos.CarpetaNueva(c) + "\nSus documentos actuales no se tocan.";
            _nueva.Checked = true;
            _encima.Enabled = false;
            _aviso.Visible = false;
            _restaurar.Text = "Restaurar";
            _restaurar.Enabled = true;
            return;
        }

        // True only for a non-null copy whose Motor is exactly "SQL Server"; every other engine is
        // checked against the PostgreSQL names.
        bool sql = c is { Motor: "SQL Server" };
        var bases = sql ? _basesSql : _basesPostgres;
        // List.Contains compares ordinally, so a copy of "Conta" does not match a server database
        // named "conta".
        bool existe = c != null && bases.Contains(c.Base);

        _nueva.Text = "En una base nueva, solo para consultar los datos (el programa no la abre)";

        // Poner una copia encima de una base que no existe la crearía sin avisar: por eso,
        // si la base no está en el servidor, solo se ofrece la restauración a base nueva.
        _encima.Enabled = existe;
        // Only on a new selection: the confirmation is cleared and the mode defaults to overwrite
        // when the database exists, otherwise to new; later clicks by the user are kept.
        if (!ReferenceEquals(c, _anterior))
        {
            _anterior = c;
            _confirmar.Text = "";
            if (existe) _encima.Checked = true; else _nueva.Checked = true;
        }
        // Also covers a database that disappeared after the names were reloaded while overwrite
        // was still checked.
        if (!existe && _encima.Checked) _nueva.Checked = true;

        bool peligro = _encima.Checked && c != null;
        // Only shown as text: for base "Conta" it reads "Conta_anterior_" followed by year, month,
        // day, an underscore, and the 24-hour hour and minute from the local clock.
        string guardada = c == null ? "" : $"{c.Base}_anterior_{DateTime.Now:yyyyMMdd_HHmm}";
        _detalle.Text = c == null ? "Elija una copia de la lista."
            : !existe ? $"La base se creará como {c.Base}, que ahora no existe en este servidor."
            : peligro ? $"La base {c.Base} queda con los datos de la copia. La actual se guarda antes como {guardada}, por si la necesita."
            : $"Se creará {RestauracionPostgres.NombreNuevo(c.Base, bases)}. Sus datos actuales no se tocan, pero el programa seguirá usando {c.Base}.";

        _aviso.Visible = peligro && !_final.Visible;
        if (peligro)
        {
            _textoAviso.Text = $"ATENCIÓN: {c!.Base} va a pasar a tener los datos de la copia del " +
                $"{Texto.Fecha(c.Fecha)} a las {Texto.Hora(c.Fecha)}.\n" +
                $"Lo trabajado desde ese día no estará en el programa (queda guardado en {guardada}).\n" +
                "Cierre el programa en todos los puestos antes de continuar.";
        }

        _restaurar.Text = "Restaurar";
        // In overwrite mode the typed name must equal the base after trimming and ignoring case,
        // so " conta " unlocks a copy of "Conta".
        _restaurar.Enabled = c != null && (!peligro ||
            string.Equals(_confirmar.Text.Trim(), c.Base, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Unlocking enables every control, including overwrite; the Actualizar run from
    /// CargarBasesAsync narrows them again after a restore.
    /// </summary>
    private void Bloquear(bool enCurso)
    {
        _enCurso = enCurso;
        _carpeta.Enabled = _examinar.Enabled = _lista.Enabled = !enCurso;
        _nueva.Enabled = _confirmar.Enabled = !enCurso;
        _encima.Enabled = !enCurso;
        _restaurar.Enabled = !enCurso;
        _barra.Visible = enCurso;
        // The button still calls Close, which AlCerrar turns into a cancel question while a
        // restore runs.
        _cerrar.Text = enCurso ? "Cancelar" : "Cerrar";
    }

    private async Task RestaurarAsync()
    {
        var c = Elegida();
        if (c == null) return;
        // The mode is read before Bloquear, since nothing may change it while the restore runs.
        bool encima = _encima.Checked;
        _final.Visible = false;
        Bloquear(true);

        // Kept in a field so AlCerrar can cancel the running restore.
        _cancelar = new CancellationTokenSource();
        // Created on the UI thread, so each report is posted back to it and can set the label
        // directly.
        var progreso = new Progress<string>(t => { if (!IsDisposed) _progreso.Text = t; });
        ResultadoRestauracion r;
        try
        {
            var token = _cancelar.Token;
            // Si la copia necesita contraseña, se pide y se reintenta con ella.
            string? clave = null;
            // The first attempt runs without a key; each FaltaContrasena result shows the dialog
            // with the returned detail and retries with the typed key, until the copy restores,
            // fails for another reason, the dialog is dismissed or the window is gone.
            for (; ; )
            {
                // A fresh local per pass, so the worker lambda captures this attempt's key.
                string? usada = clave;
                r = await Task.Run(() => Catalogo.RestaurarAsync(_config, c, encima, progreso, token, usada));
                if (!r.FaltaContrasena || IsDisposed) break;

                _progreso.Text = "";
                using var dlg = new FormContrasena(r.Detalle);
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    r.Cancelada = true;
                    r.Detalle = "No se ha restaurado: hace falta la contraseña de cifrado de esa copia.";
                    break;
                }
                clave = dlg.Contrasena;
            }
        }
        finally
        {
            // Runs even when the restore throws, so the controls never stay locked.
            _cancelar.Dispose();
            _cancelar = null;
            if (!IsDisposed) Bloquear(false);
        }

        if (IsDisposed) return;
        _progreso.Text = "";
        _confirmar.Text = "";
        _aviso.Visible = false;
        _final.Visible = true;

        string avisos = r.Avisos.Count > 0 ? "\nAviso: " + string.Join(" ", r.Avisos) : "";
        // Checked first because for document copies BaseFinal holds a folder path, not a database
        // name.
        if (r.Correcta && Documentos.EsCopiaDeDocumentos(c))
        {
            _final.ForeColor = Estilo.Verde;
            _final.Text = $"Restauración terminada en {Texto.Duracion(r.Duracion)}. Los documentos están en la carpeta:\n" +
                r.BaseFinal + "\nLa carpeta de documentos que usa el programa no se ha tocado." + avisos;
        }
        else if (r.Correcta && r.BaseAnterior.Length > 0)
        {
            _final.ForeColor = Estilo.Verde;
            _final.Text = $"Restauración terminada en {Texto.Duracion(r.Duracion)}. La base {r.BaseFinal} tiene ya los datos de la copia.\n" +
                $"Sus datos anteriores se han guardado en {r.BaseAnterior} por si los necesita." + avisos;
        }
        else if (r.Correcta)
        {
            _final.ForeColor = Estilo.Verde;
            _final.Text = $"Restauración terminada en {Texto.Duracion(r.Duracion)}. La base {r.BaseFinal} ya está disponible." + avisos;
        }
        else
        {
            // Amber with just the detail for a cancelled run, red with the failure prefix
            // otherwise.
            _final.ForeColor = r.Cancelada ? Estilo.Ambar : Estilo.Rojo;
            _final.Text = (r.Cancelada ? "" : "No se ha podido restaurar. Sus datos actuales no se han tocado.\nMotivo: ")
                          + r.Detalle + avisos;
        }

        _anterior = null;
        // Reloads the names so a newly created database now counts as existing.
        await CargarBasesAsync();
    }

    private void AlCerrar(object? sender, FormClosingEventArgs e)
    {
        if (!_enCurso) return;
        // The close is always refused during a restore; the window stays open until the restore
        // ends, even if the user answers Yes.
        e.Cancel = true;
        // No is the default button, so pressing Enter does not cancel.
        if (MessageBox.Show(this, "Hay una restauración en marcha. ¿Quiere cancelarla?", "CalmeVex",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
        {
            _progreso.Text = "Cancelando…";
            // Any exception from Cancel is swallowed so the closing handler cannot fail.
            try { _cancelar?.Cancel(); } catch { }
        }
    }
}
