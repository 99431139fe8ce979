/*
 * Main window: a left brand panel, a coloured status strip and buttons that each open a modal
 * dialog. After the restore, automatic-backup or copy dialog closes, the strip is repainted from
 * the history. RefrescarEstado rereads the history and the configuration every time it runs and
 * picks one of these messages, in priority order: missed automatic backup, no backups yet, stale,
 * correct or failed. Pintar then colours the strip and may append the next automatic run. When the
 * window is first shown, SQL Server detection runs in the background. If no connection can be set
 * up automatically, the hidden connection link is revealed and the connection dialog opens.
 */
using CalmeVex.Nucleo;

namespace CalmeVex;

/// <summary>
/// Ventana principal.
///
/// El texto de un botón debe ser lo que el botón hace. «Backup» y «Restore» dejan sin saber si
/// se está haciendo la copia de la base de datos o la del programa entero, que no son lo mismo.
/// </summary>
internal sealed class FormInicio : Form
{
    private readonly Panel _franja;
    private readonly Label _estado;

    /// <summary>Enlace visible únicamente cuando hace falta configurar o cambiar la conexión.</summary>
    private readonly LinkLabel _conexion;

    public FormInicio()
    {
        Panel raiz = Estilo.Aplicar(this, "Copias de seguridad", 760, 430, mostrarTitulo: true);

        // Ilustración de la izquierda.
        Panel marca = new() { Location = new Point(0, 0), Size = new Size(260, 430), BackColor = Estilo.Tarjeta };
        Image? ilustracion = Estilo.Imagen("ilustracion.png");
        if (ilustracion is not null)
        {
            // La imagen se recorta al cuadrante visible en vez de escalarse, para que nunca se deforme.
            marca.BackgroundImage = Estilo.Recortar(ilustracion, 260, 430);
            // The crop already matches the panel's 260×430 size, so Stretch only fills the panel
            // and does not distort the image.
            marca.BackgroundImageLayout = ImageLayout.Stretch;
        }
        else
        {
            // Sin imagen, la izquierda queda liviana: solo el texto.
            marca.Controls.Add(Estilo.Etiqueta("Sus datos,\na salvo.", 28, 150, 210, 76, 20f, FontStyle.Bold, Estilo.TextoNormal));
            marca.Controls.Add(Estilo.Etiqueta("Copias de seguridad de sus\nprogramas Alrorel", 28, 232, 210, 44, 10f));
        }
        raiz.Controls.Add(marca);

        // Estado de la última copia.
        _franja = new Panel { Location = new Point(284, 24), Size = new Size(452, 64) };
        _estado = new Label
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(14, 0, 14, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            Font = Estilo.Fuente(10.5f, FontStyle.Bold)
        };
        _franja.Controls.Add(_estado);
        raiz.Controls.Add(_franja);

        // Acciones.
        Button copiar = Estilo.Boton("Copiar ahora", TipoBoton.Principal, 284, 108, 452, 52);
        copiar.Font = Estilo.Fuente(13f, FontStyle.Bold);
        copiar.Click += (_, _) => AbrirCopiar();
        raiz.Controls.Add(copiar);

        Button restaurar = Estilo.Boton("Restaurar una copia", TipoBoton.Normal, 284, 172, 452, 44);
        restaurar.Click += (_, _) =>
        {
            using FormRestaurar f = new();
            f.ShowDialog(this);
            // The history is reread after the dialog closes, so the strip reflects whatever
            // happened inside it.
            RefrescarEstado();
        };
        raiz.Controls.Add(restaurar);

        Button auto = Estilo.Boton("Copias automáticas", TipoBoton.Normal, 284, 226, 452, 44);
        auto.Click += (_, _) =>
        {
            using FormAutomaticas f = new();
            f.ShowDialog(this);
            RefrescarEstado();
        };
        raiz.Controls.Add(auto);

        Button historial = Estilo.Boton("Historial", TipoBoton.Normal, 284, 280, 452, 44);
        historial.Click += (_, _) =>
        {
            using FormHistorial f = new();
            // No refresh here: the history window only reads entries.
            f.ShowDialog(this);
        };
        raiz.Controls.Add(historial);

        // Conexión a SQL Server: la pide el programa, no Windows, y no siempre. Está oculta hasta que
        // hace falta — configurar o cambiar — para que la ventana principal no ofrezca entrar en algo
        // ya resuelto.
        _conexion = new LinkLabel
        {
            Text = "Conexión",
            Location = new Point(284, 384),
            Size = new Size(200, 24),
            Font = Estilo.Fuente(10f),
            LinkColor = Estilo.Azul,
            ActiveLinkColor = Estilo.AzulOscuro,
            Visible = false
        };
        // The link is added to the panel further down but stays hidden until autoconfiguration
        // fails or a copy reports a connection failure.
        _conexion.LinkClicked += (_, _) => AbrirConexion();

        LinkLabel ajustes = new()
        {
            Text = "Cifrado y avisos",
            Location = new Point(284, 340),
            Size = new Size(200, 24),
            Font = Estilo.Fuente(10f),
            LinkColor = Estilo.Azul,
            ActiveLinkColor = Estilo.AzulOscuro
        };
        ajustes.LinkClicked += (_, _) =>
        {
            using FormAjustes f = new();
            f.ShowDialog(this);
        };
        raiz.Controls.Add(ajustes);

        LinkLabel ayuda = new()
        {
            Text = "Ayuda",
            Location = new Point(500, 340),
            Size = new Size(100, 24),
            Font = Estilo.Fuente(10f),
            LinkColor = Estilo.Azul,
            ActiveLinkColor = Estilo.AzulOscuro
        };
        ayuda.LinkClicked += (_, _) => Ayuda.Abrir(this);
        raiz.Controls.Add(ayuda);

        raiz.Controls.Add(_conexion);

        KeyDown += (_, e) =>
        {
            // Ctrl+Shift+C opens the connection dialog even while the link is hidden.
            if (e.Control && e.Shift && e.KeyCode == Keys.C)
            {
                e.Handled = true;
                AbrirConexion();
            }
        };

        Button cerrar = Estilo.Boton("Cerrar", TipoBoton.Cerrar, 616, 376, 120, 38);
        cerrar.Click += (_, _) => Close();
        raiz.Controls.Add(cerrar);

        // Enter starts a backup.
        AcceptButton = copiar;
        Estilo.Terminar(this);

        Shown += async (_, _) =>
        {
            RefrescarEstado();

            // Se buscan y se validan los SQL Server que ya están instalados en esta máquina. Si uno
            // sirve, la primera vez no se abre ninguna ventana; si no, se pide la conexión a mano.
            if (Configuracion.Existe)
            {
                try
                {
                    using CancellationTokenSource espera = new(TimeSpan.FromSeconds(30));
                    // The token cancels the search after 30 seconds; a timeout or any other error
                    // is only logged.
                    await Catalogo.CompletarSqlAsync(Configuracion.Cargar(), espera.Token);
                }
                catch (Exception exc)
                {
                    Registro.Escribir("Buscar SQL Server: " + exc.Message);
                }
                // With a saved configuration, autoconfiguration is never attempted.
                return;
            }

            // The flag stays false if autoconfiguration throws or times out after 60 seconds, so
            // those cases also fall through to the manual connection dialog.
            bool sola = false;
            try
            {
                using CancellationTokenSource espera = new(TimeSpan.FromSeconds(60));
                sola = await Catalogo.AutoconfigurarAsync(espera.Token);
            }
            catch (Exception exc)
            {
                Registro.Escribir("Autoconfiguracion: " + exc.Message);
            }

            // The user may have closed the window during the await; the check avoids touching a
            // disposed form.
            if (!sola && !IsDisposed)
            {
                _conexion.Visible = true;
                AbrirConexion();
            }
        };
    }

    private void AbrirConexion()
    {
        using FormConexion f = new();
        f.ShowDialog(this);
    }

    private void AbrirCopiar()
    {
        if (!Configuracion.Existe)
        {
            AbrirConexion();
            // If the user closes the connection dialog without saving a configuration, no copy
            // dialog opens.
            if (!Configuracion.Existe)
            {
                return;
            }
        }

        using FormCopiar f = new();
        f.ShowDialog(this);
        // A connection failure during the copy reveals the link, so the connection can be changed
        // without the shortcut.
        if (f.FalloConexion)
        {
            _conexion.Visible = true;
        }
        RefrescarEstado();
    }

    /// <summary>
    /// Deja visible la última copia manual o automática y su fecha.
    /// </summary>
    private void RefrescarEstado()
    {
        List<EntradaHistorial> entradas = Historial.Leer();
        // Only backups count, not restores; the first match in the order Historial.Leer returns is
        // taken as the latest.
        EntradaHistorial? ultima = entradas.FirstOrDefault(static e => e.Tipo is "Manual" or "Automatica");
        // The latest usable copy must also have succeeded and produced a file, so it can be an
        // older entry than ultima.
        EntradaHistorial? ultimaCopia = entradas.FirstOrDefault(static e =>
            e.Tipo is "Manual" or "Automatica" && e.Correcta && e.Fichero.Length > 0);

        // Si el programa no estaba corriendo cuando tocaba la automática, esa copia se perdió: no
        // aparece en el historial como fallida porque nadie la ejecutó. Esto lo recoge Programador,
        // y aquí se muestra. Va antes que "todavía no hay copias": el fallo simultáneo de la
        // automática y la manual es justo el caso en el que hace falta avisar.
        DateTime? prevista = Programador.CopiaPrevistaSinHacer(
            Configuracion.Cargar().Automatica, entradas, DateTime.Now);
        // A missed automatic backup takes priority over every other message, and the next run is
        // not appended to it.
        if (prevista is not null)
        {
            Pintar(Estilo.FondoRojo, Estilo.Rojo,
                "La copia automática del " + Texto.Fecha(prevista.Value) + " a las "
                + Texto.Hora(prevista.Value) + " no se ha hecho. Abra «Copias automáticas» y pulse "
                + "«Guardar» para repararla.", conProxima: false);
            return;
        }

        if (ultima is null)
        {
            // Reached only when the history holds no manual or automatic entries at all.
            Pintar(Estilo.FondoAmbar, Estilo.Ambar, "Todavía no hay ninguna copia. Pulse «Copiar ahora».");
            return;
        }

        // Staleness is measured from the last usable copy. For example, a copy 4.5 days old gives
        // TotalDays 4.5 > 3, and the cast shows "Hace 4 días".
        if (ultima.Correcta && ultimaCopia is not null
            && (DateTime.Now - ultimaCopia.Fecha).TotalDays > 3)
        {
            Pintar(Estilo.FondoAmbar, Estilo.Ambar,
                $"Última copia: {Cuando(ultimaCopia.Fecha)}. Hace {(int)(DateTime.Now - ultimaCopia.Fecha).TotalDays} "
                + "días que no se hace ninguna. Pulse «Copiar ahora».");
        }
        else if (ultima.Correcta)
        {
            // Shown when the latest backup succeeded and the last usable copy is at most 3 days
            // old, or when no successful entry has a file.
            Pintar(Estilo.FondoVerde, Estilo.Verde, "Última copia: " + Cuando(ultima.Fecha) + ". Correcta.");
        }
        else
        {
            // Only the date of the failure is shown; the reason is in the history window.
            Pintar(Estilo.FondoRojo, Estilo.Rojo,
                "La última copia falló el " + Texto.Fecha(ultima.Fecha) + ". Pulse «Historial» para ver el motivo.");
        }
    }

    /// <summary>Una fecha en lenguaje natural cuando lo es, porque así la entiende cualquiera.</summary>
    private static string Cuando(DateTime f)
    {
        string hora = Texto.Hora(f);
        // Only the date parts are compared. For example, a time of yesterday 23:50 yields "ayer a
        // las" followed by Texto.Hora.
        if (f.Date == DateTime.Today)
        {
            return "hoy a las " + hora;
        }
        if (f.Date == DateTime.Today.AddDays(-1))
        {
            return "ayer a las " + hora;
        }
        // "Tomorrow" is needed because this method also formats the next automatic run.
        if (f.Date == DateTime.Today.AddDays(1))
        {
            return "mañana a las " + hora;
        }
        return "el " + Texto.Fecha(f) + " a las " + hora;
    }

    private void Pintar(Color fondo, Color texto, string mensaje, bool conProxima = true)
    {
        // Si las copias automáticas están activas, se avisa de cuándo es la próxima para que quien
        // mira esta ventana no crea que ya está respaldado hasta que toque la siguiente. Si las
        // automáticas están desactivadas no se añade nada.
        // En lo peor también importa la próxima: si la última falló y mañana se hace una, decir solo
        // que «falló» oculta que el respaldo de mañana ya está en marcha.
        ConfigAutomatica auto = Configuracion.Cargar().Automatica;
        if (auto.Activa && conProxima)
        {
            mensaje += "\nPróxima copia automática: "
                + Cuando(Programador.ProximaEjecucion(auto, DateTime.Now)) + ".";
        }

        // Both panel and label get the background because the label fills the panel but leaves
        // padding at the sides.
        _franja.BackColor = fondo;
        _estado.BackColor = fondo;
        _estado.ForeColor = texto;
        _estado.Text = mensaje;
    }
}
