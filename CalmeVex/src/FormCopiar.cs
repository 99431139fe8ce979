/*
 * Lists the databases found through the saved configuration, keeps the user's ticks, checks the
 * target folder and runs a copy in the background with progress and cancel. When the window is
 * shown, CargarBasesAsync fills _lista, ticks every entry and calls Rellenar, which rebuilds the
 * visible rows from the search filter. Ticks are kept in _marcadas as indexes into _lista, and
 * _visibles maps each visible row back to one of those indexes, so filtering never loses a tick.
 * CopiarAsync locks the controls, runs the copy and the optional zip on a worker thread, and
 * passes the outcome to MostrarResultado, which also saves the chosen folder. While a copy runs,
 * closing the window only asks whether to cancel it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CalmeVex.Nucleo;

namespace CalmeVex;

/// <summary>Copiar ahora: copia de las bases marcadas y, si se pide, de la carpeta de documentos de las empresas.
/// La lista de arriba se rellena sola en cuanto se abre la ventana.</summary>
internal sealed class FormCopiar : Form
{
    private readonly CheckedListBox _bases;
    private readonly TextBox _buscar;
    private readonly Label _cuenta;
    private readonly CheckBox _documentos;
    private readonly CheckBox _unSolo;
    private readonly TextBox _destino;
    private readonly TextBox _final;
    private readonly Label _libre;
    private readonly Label _aviso;
    private readonly Label _progreso;
    private readonly LinkLabel _marcarTodas;
    private readonly LinkLabel _desmarcarTodas;
    private readonly ProgressBar _barra;
    private readonly Button _examinar;
    private readonly Button _copiar;
    private readonly Button _abrir;
    private readonly Button _conexion;
    private readonly Button _cerrar;

    /// <summary>
    /// Reloaded after the connection dialog is saved. The two check box choices are written into it
    /// when a copy starts, but they reach disk only through the Guardar call after a copy that was
    /// neither cancelled nor failed as a whole.
    /// </summary>
    private Configuracion _config = Configuracion.Cargar();
    /// <summary>
    /// Full result of the last load, in server order; every index in _marcadas and _visibles points
    /// into this list.
    /// </summary>
    private List<ElementoCopia> _lista = new();
    /// <summary>
    /// Ticked entries as indexes into _lista rather than list rows, so an entry hidden by the
    /// filter keeps its tick and is still copied.
    /// </summary>
    private readonly HashSet<int> _marcadas = new();
    /// <summary>
    /// Row-to-entry map for the current filter: row n of _bases shows _lista[_visibles[n]].
    /// </summary>
    private readonly List<int> _visibles = new();
    /// <summary>
    /// Set while Rellenar rebuilds the rows, so AlMarcar ignores any check event that happens
    /// during the rebuild and _marcadas is not changed.
    /// </summary>
    private bool _rellenando;
    /// <summary>
    /// Only exists while a copy runs; CopiarAsync disposes it and sets it back to null, which is
    /// why AlCerrar uses a null-conditional call.
    /// </summary>
    private CancellationTokenSource? _cancelar;
    /// <summary>
    /// True between the two Bloquear calls of a copy; MarcarVisibles and AlCerrar read it.
    /// </summary>
    private bool _enCurso;
    /// <summary>
    /// Set only when the single zip was built correctly, so «Abrir la carpeta» can highlight that
    /// file.
    /// </summary>
    private string _ultimoFichero = "";

    /// <summary>Verdadero si la lista no se ha podido rellenar por un error de conexión (no por un filtro ni
    /// porque de verdad no haya bases).</summary>
    public bool FalloConexion { get; private set; }

    public FormCopiar()
    {
        var panel = Estilo.Aplicar(this, "Copiar ahora", 600, 620);

        panel.Controls.Add(Estilo.Etiqueta("¿Qué quiere copiar?", 24, 14, 550, 30, 14, FontStyle.Bold, Estilo.TextoNormal));

        _buscar = Estilo.Caja(24, 52, 250);
        _buscar.PlaceholderText = "Buscar una base o empresa…";
        // Each keystroke rebuilds the rows with the new filter; ticks are unaffected because they
        // live in _marcadas.
        _buscar.TextChanged += (_, _) => Rellenar();
        panel.Controls.Add(_buscar);

        _marcarTodas = Enlace("Marcar todas", 288, 55, 104);
        _marcarTodas.LinkClicked += (_, _) => MarcarVisibles(true);
        panel.Controls.Add(_marcarTodas);

        _desmarcarTodas = Enlace("Desmarcar todas", 392, 55, 120);
        _desmarcarTodas.LinkClicked += (_, _) => MarcarVisibles(false);
        panel.Controls.Add(_desmarcarTodas);

        _cuenta = Estilo.Etiqueta("", 496, 55, 80, 22, 9);
        _cuenta.TextAlign = ContentAlignment.MiddleRight;
        panel.Controls.Add(_cuenta);

        _bases = new CheckedListBox
        {
            Location = new Point(24, 86), Size = new Size(552, 150),
            CheckOnClick = true,
            BackColor = Estilo.Campo, ForeColor = Estilo.TextoNormal,
            BorderStyle = BorderStyle.FixedSingle,
            Font = Estilo.Fuente(10.5f), IntegralHeight = false
        };
        _bases.ItemCheck += AlMarcar;
        panel.Controls.Add(_bases);

        _documentos = new CheckBox
        {
            Location = new Point(24, 242), Size = new Size(552, 24),
            Font = Estilo.Fuente(10), ForeColor = Estilo.TextoNormal,
            Text = "Copiar también los documentos de las empresas",
            Checked = _config.CopiarDocumentos
        };
        panel.Controls.Add(_documentos);

        _unSolo = new CheckBox
        {
            Location = new Point(24, 266), Size = new Size(552, 24),
            Font = Estilo.Fuente(10), ForeColor = Estilo.TextoNormal,
            Text = "Juntar la copia en un solo fichero .zip (por ejemplo, para mandarla a soporte)",
            Checked = _config.UnSoloFichero
        };
        panel.Controls.Add(_unSolo);

        panel.Controls.Add(Estilo.Etiqueta("Carpeta de destino", 24, 296, 300, 22, 10));
        _destino = Estilo.Caja(24, 320, 440);
        // An empty saved default falls back to a folder proposed on the Windows drive.
        _destino.Text = string.IsNullOrWhiteSpace(_config.DestinoPorDefecto) ? DestinoPropuesto() : _config.DestinoPorDefecto;
        // Free space and the same-disk warning are recomputed on every change of the path.
        _destino.TextChanged += (_, _) => ActualizarEspacio();
        panel.Controls.Add(_destino);
        _examinar = Estilo.Boton("Examinar", TipoBoton.Normal, 474, 318, 102, 30);
        _examinar.Click += (_, _) => Examinar();
        panel.Controls.Add(_examinar);

        _libre = Estilo.Etiqueta("", 24, 352, 552, 20, 9);
        panel.Controls.Add(_libre);
        _aviso = Estilo.Etiqueta("", 24, 372, 552, 20, 9, FontStyle.Bold, Estilo.Ambar);
        panel.Controls.Add(_aviso);

        _barra = new ProgressBar { Location = new Point(24, 398), Size = new Size(552, 8), Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Visible = false };
        panel.Controls.Add(_barra);
        _progreso = Estilo.Etiqueta("Cargando las bases del servidor…", 24, 408, 552, 24, 10);
        panel.Controls.Add(_progreso);

        // El resultado final, en un campo de solo lectura que se oculta mientras no hay nada que decir.
        _final = new TextBox
        {
            Location = new Point(24, 434), Size = new Size(552, 112),
            Multiline = true, ReadOnly = true, TabStop = false,
            ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
            BackColor = Color.White, Font = Estilo.Fuente(10, FontStyle.Bold), Visible = false
        };
        panel.Controls.Add(_final);

        _abrir = Estilo.Boton("Abrir la carpeta", TipoBoton.Normal, 24, 560, 150, 38);
        _abrir.Visible = false;
        _abrir.Click += (_, _) => AbrirCarpeta();
        panel.Controls.Add(_abrir);
        _conexion = Estilo.Boton("Conexión", TipoBoton.Normal, 184, 560, 120, 38);
        _conexion.Visible = false;
        _conexion.Click += async (_, _) => await AbrirConexionAsync();
        panel.Controls.Add(_conexion);
        _copiar = Estilo.Boton("Copiar", TipoBoton.Principal, 326, 560, 120, 38);
        // Stays off until CargarBasesAsync has loaded at least one base.
        _copiar.Enabled = false;
        _copiar.Click += async (_, _) => await CopiarAsync();
        panel.Controls.Add(_copiar);
        _cerrar = Estilo.Boton("Cerrar", TipoBoton.Cerrar, 456, 560, 120, 38);
        _cerrar.Click += (_, _) => Close();
        panel.Controls.Add(_cerrar);
        // Pressing Enter anywhere in the window starts the copy.
        AcceptButton = _copiar;
        Estilo.Terminar(this);

        // Loading starts on Shown rather than in the constructor, so the window and its loading
        // message are on screen during the query.
        Shown += async (_, _) => await CargarBasesAsync();
        FormClosing += AlCerrar;
    }

    private static LinkLabel Enlace(string texto, int x, int y, int ancho) => new()
    {
        Text = texto, Location = new Point(x, y), Size = new Size(ancho, 22),
        Font = Estilo.Fuente(9.5f), LinkColor = Estilo.Azul, ActiveLinkColor = Estilo.AzulOscuro,
        TextAlign = ContentAlignment.MiddleLeft
    };

    /// <summary>Pinta el resultado final con los saltos de línea de Windows; si no hay texto, el campo se oculta.</summary>
    private void Mostrar(Color color, string texto)
    {
        _final.ForeColor = color;
        // Collapsing \r\n to \n first and then expanding every \n keeps text that already uses
        // \r\n from ending up with \r\r\n.
        _final.Text = texto.Replace("\r\n", "\n").Replace("\n", "\r\n");
        // An empty text hides the field; CargarBasesAsync and CopiarAsync clear previous results
        // this way.
        _final.Visible = texto.Length > 0;
        // Puts the caret at the start so a long message is shown from its first line.
        _final.SelectionStart = 0;
    }

    // --- LISTA -------------------------------------------------------------------------------------------------------

    /// <summary>Consulta el servidor y enseña sus bases marcadas.
    /// Si algo falla, la ventana sigue abierta y avisa con claridad.</summary>
    private async Task CargarBasesAsync()
    {
        _copiar.Enabled = false;
        _conexion.Visible = false;
        _progreso.Text = "Cargando las bases del servidor…";
        Mostrar(Estilo.TextoNormal, "");
        FalloConexion = false;
        try
        {
            // One 45-second limit covers both awaited calls together, not each of them separately.
            using var limite = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            await Catalogo.CompletarSqlAsync(_config, limite.Token);
            var catalogo = await Catalogo.ListarAsync(_config, limite.Token);
            // The user can close the window while it loads, because AlCerrar only intervenes
            // during a copy, so nothing is touched once the form is disposed.
            if (IsDisposed) return;

            _lista = catalogo.Bases;
            _marcadas.Clear();
            // Every base starts ticked; a reload after «Conexión» also resets earlier ticks, since
            // the old indexes would not match the new list.
            for (var i = 0; i < _lista.Count; i++) _marcadas.Add(i);
            Rellenar();
            _progreso.Text = "";

            var avisos = new List<string>();
            if (catalogo.Errores.Count > 0)
            {
                // Errors together with some listed bases are partial failures, so FalloConexion is
                // true only when nothing could be listed.
                FalloConexion = _lista.Count == 0;
                avisos.AddRange(catalogo.Errores);
                // The closing hint depends on whether anything is left to copy.
                avisos.Add(_lista.Count == 0 ? "Pulse «Conexión» para revisar los datos." : "Las demás bases sí se pueden copiar.");
                _conexion.Visible = true;
            }
            // Las bases de SQL Server que la cuenta de la conexión no puede copiar se avisan al inicio, no al final de la copia.
            var sinPermiso = await BasesSinPermisoAsync();
            if (sinPermiso.Count > 0) { avisos.AddRange(sinPermiso); _conexion.Visible = true; }
            // Red when nothing can be copied; amber when some bases still can be.
            if (avisos.Count > 0) Mostrar(_lista.Count == 0 ? Estilo.Rojo : Estilo.Ambar, string.Join("\n", avisos));
            // With an empty list the Copiar button stays disabled; the "nothing to copy" text
            // appears only when there were no errors, because the errors already explain the empty
            // list.
            if (_lista.Count == 0)
            {
                if (catalogo.Errores.Count == 0)
                    _progreso.Text = "No hay ninguna base para copiar en este equipo.";
                return;
            }
            // Enabled only here, after at least one base was loaded.
            _copiar.Enabled = true;
            ActualizarEspacio();
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            Registro.Escribir("Cargar bases: " + ex);
            FalloConexion = true;
            _progreso.Text = "";
            _conexion.Visible = true;
            // An ErrorClaro message is shown as it is; any other exception gets a generic
            // connection prefix.
            Mostrar(Estilo.Rojo, (ex is ErrorClaro ? ex.Message : "No se pudo conectar con el servidor: " + ex.Message)
                + "\nPulse «Conexión» para revisar los datos.");
        }
    }

    /// <summary>Avisos de las bases de SQL Server que la cuenta de la conexión no puede copiar, uno por servidor;
    /// si la consulta falla se anota en el registro y se sigue (es un aviso, no una copia).</summary>
    private async Task<List<string>> BasesSinPermisoAsync()
    {
        var avisos = new List<string>();
        // One query per distinct SQL Server name, compared without case, so "SRV" and "srv" are
        // checked once.
        foreach (var servidor in _lista.Where(b => b.EsSql).Select(b => b.Servidor).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // Each server gets its own 20-second limit, so one slow server cannot use up the
                // time of the others.
                using var limite = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var sinPermiso = await ServidorSql.BasesSinPermisoAsync(_config.SqlServer, servidor, limite.Token);
                // A server with no problem adds no line.
                if (sinPermiso.Count == 0) continue;
                // An empty user name means the connection uses the Windows account, so the message
                // names the current Windows user instead.
                var quien = string.IsNullOrWhiteSpace(_config.SqlServer.Usuario)
                    ? "Con su usuario de Windows (" + Environment.UserName + ")"
                    : $"Con el usuario de SQL Server «{_config.SqlServer.Usuario}»";
                // Up to three names are listed; with five names A to E the text becomes "A, B, C y
                // 2 más".
                var nombres = sinPermiso.Count <= 3
                    ? string.Join(", ", sinPermiso)
                    : $"{string.Join(", ", sinPermiso.Take(3))} y {sinPermiso.Count - 3} más";
                // Singular or plural wording follows the count: one base gives "no se puede copiar
                // la base", four give "no se pueden copiar 4 bases".
                avisos.Add(quien + " no se " + (sinPermiso.Count == 1 ? "puede" : "pueden") + " copiar "
                    + (sinPermiso.Count == 1 ? "la base" : sinPermiso.Count + " bases") + " de SQL Server (" + servidor + "): " + nombres + ". "
                    + "Pulse «Conexión» e indique un usuario de SQL Server con permiso de copia (por ejemplo, sa).");
            }
            catch (Exception ex) { Registro.Escribir("Comprobar permisos de copia en SQL Server " + servidor + ": " + ex.Message); }
        }
        return avisos;
    }

    /// <summary>Abre «Conexión». Si se cambia algo y se pulsa Guardar, la configuración se relee y la lista se rellena otra vez.</summary>
    private async Task AbrirConexionAsync()
    {
        // The dialog is disposed before reloading; anything other than OK leaves the configuration
        // and the list as they are.
        using (var conexion = new FormConexion())
        {
            if (conexion.ShowDialog(this) != DialogResult.OK) return;
        }
        // Read from storage again because the dialog saved its changes there, not into this
        // window's object.
        _config = Configuracion.Cargar();
        await CargarBasesAsync();
    }

    /// <summary>Vuelve a pintar la lista: el filtro del texto, y el motor y el servidor SQL Server de cada base si
    /// hay más de uno (con un único motor, la lista no repite lo mismo en cada línea).</summary>
    private void Rellenar()
    {
        if (IsDisposed) return;
        var filtro = _buscar.Text.Trim();
        // Engine and server labels are added only when they help tell entries apart; a list from a
        // single engine and a single server shows just names and sizes.
        var variosMotores = _lista.Select(b => b.Motor).Distinct().Count() > 1;
        var variosServidores = _lista.Where(b => b.EsSql).Select(b => b.Servidor).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
        // BeginUpdate and EndUpdate repaint the list once for the whole rebuild instead of once
        // per row.
        _rellenando = true;
        _bases.BeginUpdate();
        _bases.Items.Clear();
        _visibles.Clear();
        for (var i = 0; i < _lista.Count; i++)
        {
            var b = _lista[i];
            // The filter matches the base name or its server name, ignoring case; an empty filter
            // shows every entry.
            if (filtro.Length > 0 && !b.Nombre.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                 && !b.Servidor.Contains(filtro, StringComparison.OrdinalIgnoreCase)) continue;
            var texto = b.Nombre + (b.Bytes > 0 ? "    (" + Texto.Tamano(b.Bytes) + ")" : "");
            // With two SQL Server names, SQL entries show their server and the others their
            // engine; with several engines but one server, every entry shows its engine.
            if (variosMotores || variosServidores) texto += "    · " + (b.EsSql && variosServidores ? b.Servidor : b.Motor);
            // The row's tick comes from _marcadas, so rows hidden and shown again keep their
            // state.
            _bases.Items.Add(texto, _marcadas.Contains(i));
            _visibles.Add(i);
        }
        _bases.EndUpdate();
        _rellenando = false;
        ActualizarCuenta();
    }

    private void AlMarcar(object? sender, ItemCheckEventArgs e)
    {
        // Ignores rebuild events and row numbers outside the current map.
        if (_rellenando || e.Index < 0 || e.Index >= _visibles.Count) return;
        // The entry is found through _visibles because the row number only has meaning for the
        // current filter.
        if (e.NewValue == CheckState.Checked) _marcadas.Add(_visibles[e.Index]);
        else _marcadas.Remove(_visibles[e.Index]);
        // Deferred so the count and the space text are refreshed after this handler returns and
        // the list has applied the new check state.
        BeginInvoke(() => { ActualizarCuenta(); ActualizarEspacio(); });
    }

    private void MarcarVisibles(bool marcar)
    {
        // No-op during a copy, when the links are also disabled.
        if (_enCurso) return;
        foreach (var i in _visibles)
            if (marcar) _marcadas.Add(i); else _marcadas.Remove(i);
        // Only the rows visible under the current filter change; hidden entries keep their ticks.
        // Rellenar then repaints them.
        Rellenar();
        ActualizarEspacio();
    }

    /// <summary>
    /// Counts every ticked entry, hidden ones included, for example "3 de 10".
    /// </summary>
    private void ActualizarCuenta() => _cuenta.Text = _lista.Count == 0 ? "" : $"{_marcadas.Count} de {_lista.Count}";

    /// <summary>
    /// Indexes are sorted so the copy follows list order rather than the order of the clicks; any
    /// index outside _lista is skipped.
    /// </summary>
    private List<ElementoCopia> Marcadas() =>
        _marcadas.Where(i => i >= 0 && i < _lista.Count).OrderBy(i => i).Select(i => _lista[i]).ToList();

    // --- CARPETA DE DESTINO ------------------------------------------------------------------------------------------

    /// <summary>Hueco libre del destino y, si es el mismo disco en el que está el sistema, un aviso.</summary>
    private void ActualizarEspacio()
    {
        if (IsDisposed) return;
        var destino = _destino.Text.Trim();
        // Sum of the sizes reported for the ticked bases; zero when none is ticked or no sizes are
        // known.
        var marcado = Marcadas().Sum(b => b.Bytes);
        if (destino.Length == 0)
        {
            _libre.Text = "Elija la carpeta donde se guardarán las copias.";
            _aviso.Text = "";
            return;
        }
        // A null result is reported to the user as a network folder whose free space cannot be
        // known.
        var libre = CopiaPostgres.EspacioLibre(destino);
        // The size hint is left out when the ticked bases report no size.
        var ocupa = marcado > 0 ? " Las bases marcadas ocupan " + Texto.Tamano(marcado) + "; la copia ocupará menos." : "";
        _libre.Text = (libre is null ? "Carpeta de red: no se puede saber el espacio libre." : "Libre: " + Texto.Tamano(libre.Value) + ".") + ocupa;
        // Compares the drive roots of the destination and of the Windows folder, for example
        // "C:\Copias" against "C:\".
        _aviso.Text = EnElDiscoDelSistema(destino) ? "Está en el mismo disco que sus datos. Mejor un disco externo o un NAS." : "";
    }

    private static string DestinoPropuesto()
    {
        // Uses the root of the Windows folder, such as "D:\"; if no root can be found (or there is
        // no Windows folder, as under Mono), "C:\" is used instead.
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var raiz = windows.Length == 0 ? null : Path.GetPathRoot(windows);
        return Path.Combine(string.IsNullOrEmpty(raiz) ? "C:\\" : raiz, "Alrorel", "Copias");
    }

    private static bool EnElDiscoDelSistema(string carpeta)
    {
        try
        {
            var sistema = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            // GetFullPath resolves relative paths before the root is taken; an invalid path throws
            // and the warning is simply not shown.
            var donde = Path.GetPathRoot(Path.GetFullPath(carpeta));
            // The comparison ignores case, so "c:\" and "C:\" match; a network root never matches
            // a local drive.
            return !string.IsNullOrEmpty(sistema) && string.Equals(sistema, donde, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private void Examinar()
    {
        using var dialogo = new FolderBrowserDialog
        {
            Description = "Elija la carpeta donde se guardarán las copias",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };
        // The dialog opens on the current folder only if it exists; otherwise it opens at its own
        // default.
        if (Directory.Exists(_destino.Text.Trim())) dialogo.SelectedPath = _destino.Text.Trim();
        if (dialogo.ShowDialog(this) == DialogResult.OK) _destino.Text = dialogo.SelectedPath;
    }

    // --- COPIA -------------------------------------------------------------------------------------------------------

    private void Bloquear(bool enCurso)
    {
        // One switch for every input control, so nothing can change the selection, the options or
        // the destination mid-copy.
        _enCurso = enCurso;
        _bases.Enabled = _buscar.Enabled = _marcarTodas.Enabled = _desmarcarTodas.Enabled = _documentos.Enabled = _unSolo.Enabled = _destino.Enabled = _examinar.Enabled = _conexion.Enabled = _copiar.Enabled = !enCurso;
        _barra.Visible = enCurso;
        // During a copy the Close button reads "Cancelar"; clicking it still calls Close, and
        // AlCerrar then asks before cancelling.
        _cerrar.Text = enCurso ? "Cancelar" : "Cerrar";
    }

    private async Task CopiarAsync()
    {
        // Everything the worker needs is read here on the UI thread, so the background task never
        // touches a control.
        var elegidas = Marcadas();
        var destino = _destino.Text.Trim();
        Mostrar(Estilo.TextoNormal, "");
        _abrir.Visible = false;
        // These checks run before the controls are locked, so a missing choice leaves the window
        // usable.
        if (elegidas.Count == 0) { Mostrar(Estilo.Rojo, "Marque al menos una base."); return; }
        if (destino.Length == 0) { Mostrar(Estilo.Rojo, "Elija la carpeta donde se guardarán las copias."); return; }
        _config.CopiarDocumentos = _documentos.Checked;
        _config.UnSoloFichero = _unSolo.Checked;
        var unSolo = _unSolo.Checked;

        Bloquear(true);
        _cancelar = new CancellationTokenSource();
        // Progress is created on the UI thread, so its callback runs there and can set the label
        // directly.
        var progreso = new Progress<string>(t => { if (!IsDisposed) _progreso.Text = t; });
        ResultadoCopia resultado;
        try
        {
            var token = _cancelar.Token;
            // Local copies are captured so the worker keeps using this configuration even if the
            // field is replaced later.
            var config = _config;
            resultado = await Task.Run(async () =>
            {
                // Start time taken before the copy; JuntarAsync uses it to tell this run's server
                // files from older ones.
                var inicio = DateTime.Now;
                var copia = await Catalogo.CopiarAsync(config, elegidas, destino, "Manual", progreso, token);
                // The zip is built only when the copy was not cancelled and produced at least one
                // correct file.
                if (unSolo && !copia.Cancelada && copia.Bases.Any(b => b.Correcta && b.Fichero.Length > 0))
                    copia.Paquete = await JuntarAsync(copia, destino, inicio, progreso, token);
                return copia;
            });
        }
        catch (OperationCanceledException)
        {
            // A cancellation thrown out of the worker is turned into a normal cancelled result, so
            // the window shows the same message either way.
            resultado = new ResultadoCopia { Cancelada = true };
        }
        finally
        {
            // The source is disposed and cleared before the controls unlock, so a later close
            // attempt finds no copy to cancel.
            _cancelar.Dispose();
            _cancelar = null;
            if (!IsDisposed) Bloquear(false);
        }
        // Nothing is shown if the window was closed meanwhile.
        if (IsDisposed) return;
        _progreso.Text = "";
        MostrarResultado(resultado, destino);
    }

    /// <summary>Junta en un solo fichero .zip las copias correctas y los ficheros del servidor que esta copia ha dejado
    /// en la carpeta «_servidor» del destino, y lo anota en el historial.</summary>
    private static async Task<ResultadoBase> JuntarAsync(ResultadoCopia copia, string destino, DateTime inicio, IProgress<string>? progreso, CancellationToken ct)
    {
        // Only correct results with a file name go into the zip; failed bases are left out.
        var ficheros = copia.Bases.Where(b => b.Correcta && b.Fichero.Length > 0).Select(b => b.Fichero).ToList();
        var carpetaMotor = Path.Combine(destino, "_servidor");
        // Files in «_servidor» are included only if written no earlier than two seconds before the
        // copy began, so files left there by older runs are not bundled again.
        if (Directory.Exists(carpetaMotor))
            ficheros.AddRange(Directory.GetFiles(carpetaMotor, "servidor_*").Where(f => File.GetLastWriteTime(f) >= inicio.AddSeconds(-2)));

        // The bundling itself is done by Paquete.JuntarAsync, which gets the same progress
        // reporter and cancellation token as the copy.
        var paquete = await Paquete.JuntarAsync(destino, ficheros, progreso, ct);
        // The zip gets its own history entry, whether it succeeded or not, with Detalle holding
        // the reason.
        Historial.Anotar(new EntradaHistorial
        {
            Fecha = DateTime.Now, Tipo = "Manual", Motor = "Un solo fichero", Base = "(todas)",
            Fichero = paquete.Fichero, Bytes = paquete.Bytes, Segundos = (int)Math.Round(paquete.Duracion.TotalSeconds),
            Sha256 = paquete.Sha256, Correcta = paquete.Correcta, Detalle = paquete.Detalle
        });
        return paquete;
    }

    private void MostrarResultado(ResultadoCopia r, string destino)
    {
        _ultimoFichero = "";
        // Cancellation and a general error end the report early; in those cases the destination is
        // not saved as the new default.
        if (r.Cancelada) { Mostrar(Estilo.Ambar, "Copia cancelada. No ha quedado ninguna copia a medias."); return; }
        if (r.ErrorGeneral is not null) { Mostrar(Estilo.Rojo, "No se ha podido hacer la copia.\n" + r.ErrorGeneral); return; }
        // A failure while saving the destination is only written to the log; the report is shown
        // anyway.
        try { _config.DestinoPorDefecto = destino; _config.Guardar(); } catch (Exception ex) { Registro.Escribir("Guardar destino: " + ex.Message); }

        // Results whose engine is «Documentos» are document folders and are counted apart from the
        // bases.
        var bien = r.Bases.Count(b => b.Correcta && b.Motor != "Documentos");
        var documentos = r.Bases.Count(b => b.Correcta && b.Motor == "Documentos");
        var mal = r.Bases.Where(b => !b.Correcta).ToList();
        var lineas = new List<string>();
        var copiadas = bien + documentos;
        // Example: two good bases and one documents folder give "2 bases y sus documentos"; two
        // folders would give "y 2 carpetas de documentos".
        var resumen = bien == 1 ? "1 base" : bien + " bases";
        if (documentos > 0) resumen += documentos == 1 ? " y sus documentos" : $" y {documentos} carpetas de documentos";
        if (mal.Count == 0)
        {
            lineas.Add($"Copia terminada y comprobada. {resumen}, {Texto.Tamano(r.BytesTotales)}, {Texto.Duracion(r.Duracion)}.");
        }
        else
        {
            if (copiadas > 0) lineas.Add("Se han copiado bien " + resumen + ".");
            // Si varias bases han fallado por la misma causa, se enseña una sola vez con todos sus nombres.
            foreach (var grupo in mal.GroupBy(b => b.Detalle))
            {
                // Example: seven bases with the same reason list the first five and add "y 2 más",
                // followed by the reason once.
                var nombres = grupo.Select(b => b.Base).ToList();
                // Cuando falla una carpeta de documentos, el detalle ya la nombra; basta con él.
                lineas.Add(grupo.First().Motor == "Documentos"
                    ? grupo.Key
                    : $"No se {(nombres.Count == 1 ? "ha" : "han")} podido copiar: {(nombres.Count <= 5 ? string.Join(", ", nombres) : string.Join(", ", nombres.Take(5)) + $" y {nombres.Count - 5} más")}.\nMotivo: {grupo.Key}");
            }
        }
        // The zip's line is added after the per-base lines; a failed zip shows its own detail.
        if (r.Paquete is not null)
        {
            if (r.Paquete.Correcta) { _ultimoFichero = r.Paquete.Fichero; lineas.Add($"Todo está en un solo fichero: {Path.GetFileName(r.Paquete.Fichero)} ({Texto.Tamano(r.Paquete.Bytes)})."); }
            else lineas.Add(r.Paquete.Detalle);
        }
        if (r.Avisos.Count > 0) lineas.Add("Aviso: " + string.Join(" ", r.Avisos));
        // Green means no failure and no failed zip; amber means only the zip failed; red means at
        // least one base or folder failed.
        Mostrar(mal.Count == 0 && (r.Paquete is null || r.Paquete.Correcta) ? Estilo.Verde : (mal.Count == 0 ? Estilo.Ambar : Estilo.Rojo), string.Join("\n", lineas));
        // The folder button appears only when something was actually copied.
        _abrir.Visible = bien + documentos > 0;
        // A failure marked as a permission problem brings back the «Conexión» button so the user
        // can change the account.
        if (mal.Any(b => b.SinPermiso)) _conexion.Visible = true;
    }

    /// <summary>El gestor de archivos señala el fichero único si lo hay; si no, se abre en la carpeta de destino.</summary>
    private void AbrirCarpeta()
    {
        try
        {
            var carpeta = _destino.Text.Trim();
            // With a zip from this window, explorer opens with that file selected; otherwise it
            // opens the destination folder, and ArgumentList quotes the folder path.
            if (_ultimoFichero.Length > 0 && File.Exists(_ultimoFichero))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe") { Arguments = "/select,\"" + _ultimoFichero + "\"", UseShellExecute = false });
            else if (Directory.Exists(carpeta))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe") { ArgumentList = { carpeta }, UseShellExecute = false });
        }
        catch (Exception ex) { Registro.Escribir("Abrir carpeta: " + ex.Message); }
    }

    private void AlCerrar(object? sender, FormClosingEventArgs e)
    {
        // Outside a copy the window closes normally.
        if (!_enCurso) return;
        // The close is always cancelled during a copy; after cancelling, the user closes the
        // window again once the copy has stopped.
        e.Cancel = true;
        // "No" is the default button, so pressing Enter by mistake does not stop the copy.
        if (MessageBox.Show(this, "Hay una copia en marcha. ¿Quiere cancelarla?", "CalmeVex",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        _progreso.Text = "Cancelando la copia…";
        // Cancel only signals the token; CopiarAsync then reports the cancellation and unlocks the
        // controls.
        try { _cancelar?.Cancel(); } catch { }
    }
}
