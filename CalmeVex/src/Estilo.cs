/*
 * Holds the shared palette and the Segoe UI font factory, and builds the frame of every window.
 * Aplicar sets the client area to header 64, strip 3, work area, strip 3 and footer 26. It stacks
 * panels at those offsets, wires Escape and F1, and returns the work panel for the caller's
 * controls. Terminar then scales the form and its controls when the screen is not at 96 dpi. The
 * image and icon loaders read embedded resources and turn any failure into null, so a missing or
 * damaged file only leaves its slot empty. Boton, Etiqueta and Caja place controls in design
 * pixels, which Terminar later scales.
 */
using System.IO;
using System.Reflection;

namespace CalmeVex;

/// <summary>
/// Aspecto de las ventanas de la aplicación: fondo blanco, campos azul muy suave con el borde fino
/// azul claro, texto oscuro, una raya fina naranja bajo la cabecera y otra sobre el pie oscuro.
/// </summary>
internal static class Estilo
{
	public static readonly Color Fondo = Color.FromArgb(255, 255, 255);
	public static readonly Color Campo = Color.FromArgb(234, 242, 253);
	public static readonly Color Tarjeta = Color.FromArgb(227, 238, 252);
	public static readonly Color TextoNormal = Color.FromArgb(15, 31, 58);
	public static readonly Color TextoEtiqueta = Color.FromArgb(66, 82, 107);
	public static readonly Color Azul = Color.FromArgb(29, 107, 255);
	public static readonly Color AzulOscuro = Color.FromArgb(20, 60, 140);
	public static readonly Color Borde = Color.FromArgb(207, 224, 251);
	public static readonly Color Verde = Color.FromArgb(22, 120, 70);
	public static readonly Color FondoVerde = Color.FromArgb(226, 246, 234);
	public static readonly Color Rojo = Color.FromArgb(190, 30, 45);
	public static readonly Color FondoRojo = Color.FromArgb(253, 230, 232);
	public static readonly Color Ambar = Color.FromArgb(150, 95, 0);
	public static readonly Color FondoAmbar = Color.FromArgb(255, 243, 214);
	public static readonly Color Naranja = Color.FromArgb(209, 100, 53);
	public static readonly Color Pie = Color.FromArgb(31, 41, 55);
	public static readonly Color TextoPie = Color.FromArgb(203, 213, 225);

	/// <summary>
	/// Each call returns a new Font; the control it is assigned to keeps using it.
	/// </summary>
	public static System.Drawing.Font Fuente(float tamano = 10f, System.Drawing.FontStyle estilo = System.Drawing.FontStyle.Regular)
		=> new("Segoe UI", tamano, estilo);

	private static Stream? Recurso(string nombre)
		=> typeof(Estilo).Assembly.GetManifestResourceStream(nombre);

	/// <summary>Carga una imagen de Recursos/ como nueva; null si no existe o no se puede abrir.</summary>
	public static System.Drawing.Image? Imagen(string nombre)
	{
		try
		{
			using Stream? s = Recurso(nombre);
			// The stream closes at the end of the using block; copying into a new Bitmap leaves
			// the result independent of it, since an image read by FromStream needs its stream to
			// stay open. The image read from the stream is released once copied.
			using System.Drawing.Image? leida = s == null ? null : System.Drawing.Image.FromStream(s);
			return leida == null ? null : new System.Drawing.Bitmap(leida);
		}
		catch { return null; } // una imagen dañada no debe impedir abrir el programa
	}

	/// <summary>
	/// When this returns null, Aplicar leaves the header without a picture.
	/// </summary>
	private static System.Drawing.Image? Logo() => Imagen("logo_alrorel.png");

	/// <summary>
	/// Recorta la imagen por el centro hasta la proporción pedida. Así el logo llena su hueco en vez de
	/// encogerse para entrar entero.
	/// </summary>
	public static System.Drawing.Image Recortar(System.Drawing.Image origen, int ancho, int alto)
	{
		// For a 600×200 source and 156×30 the target ratio is 5.2 and the source ratio is 3. So
		// the full width stays, the height becomes 600 / 5.2 = 115 and the top is (200 − 115) / 2
		// = 42. A wider source is cut at the sides instead. The caller owns the returned bitmap.
		double proporcion = (double)ancho / alto;
		int w = origen.Width, h = origen.Height;
		System.Drawing.Rectangle franja = (double)w / h > proporcion
			? new System.Drawing.Rectangle((w - (int)(h * proporcion)) / 2, 0, (int)(h * proporcion), h)
			: new System.Drawing.Rectangle(0, (h - (int)(w / proporcion)) / 2, w, (int)(w / proporcion));

		var recortada = new System.Drawing.Bitmap(franja.Width, franja.Height);
		using var g = System.Drawing.Graphics.FromImage(recortada);
		g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
		g.DrawImage(origen, new System.Drawing.Rectangle(0, 0, franja.Width, franja.Height),
			franja, System.Drawing.GraphicsUnit.Pixel);
		return recortada;
	}

	private static Icon? Icono()
	{
		try
		{
			using Stream? s = Recurso("alrorel.ico");
			return s == null ? null : new Icon(s);
		}
		catch { return null; }
	}

	/// <summary>
	/// Da a una ventana el aspecto común: cabecera blanca con el logo y el título, raya naranja bajo
	/// ella, otra raya naranja bajo el área de trabajo y un pie oscuro con el nombre y la versión.
	/// <paramref name="ancho"/> y <paramref name="alto"/> son el tamaño del área de trabajo.
	/// Devuelve el panel donde se deben colocar los controles de cada ventana.
	/// <paramref name="mostrarTitulo"/> pone el título del apartado en la cabecera, <paramref name="centro"/>
	/// centra la ventana, <paramref name="mostrarMarca"/> pone el logo y <paramref name="ayuda"/> abre la
	/// ayuda con F1. La primera ventana que se crea es la principal aunque no lo diga.
	/// </summary>
	public static Panel Aplicar(Form f, string titulo, int ancho, int alto, bool principal = false,
		bool mostrarTitulo = true, bool centro = true, bool mostrarMarca = true, bool ayuda = true)
	{
		principal |= Application.OpenForms.Count == 0;
		f.Text = principal ? "CalmeVex" : "CalmeVex - " + titulo;
		// With AutoScaleMode None, Windows Forms does not rescale from the font; scaling is done
		// only by Terminar from DeviceDpi.
		f.AutoScaleMode = AutoScaleMode.None;
		f.Font = Fuente();
		f.BackColor = Fondo;
		f.ForeColor = TextoNormal;
		// For ancho 500 and alto 300 the client area becomes 500×396, since 64 + 3 + 300 + 3 + 26
		// = 396.
		f.ClientSize = new System.Drawing.Size(ancho, CabeceraAlto + RayaAlto + alto + RayaAlto + PieAlto);
		f.FormBorderStyle = FormBorderStyle.FixedSingle;
		f.MaximizeBox = false;
		// Only the main window can minimise, appears in the taskbar and centres on screen; the
		// others centre on their parent.
		f.MinimizeBox = principal;
		f.ShowInTaskbar = principal;
		f.StartPosition = !centro ? FormStartPosition.WindowsDefaultLocation
			: principal ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;

		Icon? icono = Icono();
		if (icono != null) f.Icon = icono;

		// Escape cierra la ventana y F1 abre la ayuda del apartado en el que se está.
		f.KeyPreview = true;
		// KeyPreview lets the form see keys before the focused control, so Escape and F1 work
		// whatever has focus; Handled keeps them from going further.
		f.KeyDown += (_, e) =>
		{
			if (e.KeyCode == Keys.Escape) { e.Handled = true; f.Close(); }
			else if (e.KeyCode == Keys.F1 && ayuda) { e.Handled = true; Ayuda.Abrir(f); }
		};

		// Cabecera blanca: logo a la izquierda y, a la derecha, la marca y el título del apartado, que
		// es lo que le indica a la persona dónde está.
		var cabecera = new Panel { Location = new System.Drawing.Point(0, 0), Size = new System.Drawing.Size(ancho, CabeceraAlto), BackColor = Color.White };
		System.Drawing.Image? logo = mostrarMarca ? Logo() : null;
		if (logo != null)
			cabecera.Controls.Add(new PictureBox
			{
				Image = logo, Location = new System.Drawing.Point(20, 17),
				Size = new System.Drawing.Size(156, 30),
				SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White,
			});
		// The title labels start just to the right of the 156-pixel logo slot and are ancho − 210
		// wide, so they end 14 pixels before the right edge.
		cabecera.Controls.Add(Etiqueta("CalmeVex", 196, 9,
			ancho - 210, 28, 13, System.Drawing.FontStyle.Bold, TextoNormal));
		// Upper-casing with the invariant culture keeps the result independent of the user's
		// language settings.
		if (mostrarTitulo)
			cabecera.Controls.Add(Etiqueta(titulo.ToUpperInvariant(),
			197, 36, ancho - 210, 18, 8.5f,
			System.Drawing.FontStyle.Bold, Naranja));
		f.Controls.Add(cabecera);

		// Filete naranja bajo la cabecera.
		f.Controls.Add(new Panel { Location = new System.Drawing.Point(0, CabeceraAlto), Size = new System.Drawing.Size(ancho, RayaAlto), BackColor = Naranja });

		// Zona de contenido.
		var contenido = new Panel { Location = new System.Drawing.Point(0, CabeceraAlto + RayaAlto), Size = new System.Drawing.Size(ancho, alto), BackColor = Fondo };
		// The work area starts at y 67 and is exactly alto tall, so callers' coordinates are
		// relative to its top-left corner.
		f.Controls.Add(contenido);

		// Filete naranja bajo la zona de contenido.
		int finContenido = CabeceraAlto + RayaAlto + alto;
		// For alto 300, finContenido is 367: the lower strip covers 367–369 and the footer starts at
		// 370.
		f.Controls.Add(new Panel { Location = new System.Drawing.Point(0, finContenido), Size = new System.Drawing.Size(ancho, RayaAlto), BackColor = Naranja });

		// Pie oscuro con el nombre del programa y su versión.
		var pie = new Panel { Location = new System.Drawing.Point(0, finContenido + RayaAlto), Size = new System.Drawing.Size(ancho, PieAlto), BackColor = Pie };
		Version? v = Assembly.GetExecutingAssembly().GetName().Version;
		string version = v == null ? "" : $"versión {v.Major}.{v.Minor}.{v.Build}";
		pie.Controls.Add(Etiqueta("CalmeVex  ·  " + version, 20, 3,
			ancho - 40, 20, 8.5f, System.Drawing.FontStyle.Regular, TextoPie));
		f.Controls.Add(pie);

		return contenido;
	}

	/// <summary>
	/// Heights in pixels at 96 dpi; Aplicar uses them for both the panel offsets and the client
	/// size, so changing one value moves everything after it.
	/// </summary>
	private const int CabeceraAlto = 64;
	private const int RayaAlto = 3;
	private const int PieAlto = 26;

	/// <summary>
	/// Escala a la que se muestra el control: 1 con escala 100 %, 1,25 con 125 %, 1,5 con 150 %…
	/// El diseño está medido a 96 ppp; con el Windows a otra escala la ventana y sus controles se
	/// hacen en esa escala, para que entren los mismos campos.
	/// </summary>
	public static float Escala(Control c) => c.PppDelDispositivo() / 96f;

	/// <summary>Un número del diseño (píxeles a escala del 100 %) llevado a la escala del proceso.</summary>
	public static int Px(Control c, int valor) => (int)Math.Round(valor * Escala(c));

	/// <summary>
	/// Cierra la creación de una ventana: si la escala del Windows no es la de diseño, lleva ventana y
	/// controles a la escala del proceso para que no queden pequeños ni con hueco.
	/// </summary>
	public static void Terminar(Form f)
	{
		// A scale within 1 % of 100 % leaves the window as designed.
		float escala = Escala(f);
		if (Math.Abs(escala - 1f) < 0.01f) return;
		// The client size is saved and multiplied separately; for example, 500×396 at 144 dpi
		// (scale 1.5) becomes 750×594. Each call multiplies the current sizes, so it belongs once,
		// after all controls are added.
		System.Drawing.Size tamano = f.ClientSize;
		// Control.Scale moves and resizes each top-level panel together with the controls inside
		// it.
		foreach (Control c in f.Controls) c.Scale(new System.Drawing.SizeF(escala, escala));
		f.ClientSize = new System.Drawing.Size((int)Math.Round(tamano.Width * escala),
			(int)Math.Round(tamano.Height * escala));
	}

	public static Button Boton(string texto, TipoBoton tipo, int x, int y, int ancho, int alto = 38)
	{
		// The font is bold for Principal and Cerrar and regular for Normal; the height defaults to
		// 38 design pixels.
		return new BotonPildora
		{
			Text = texto,
			Tipo = tipo,
			Location = new System.Drawing.Point(x, y),
			Size = new System.Drawing.Size(ancho, alto),
			Font = Fuente(10f, tipo == TipoBoton.Normal ? System.Drawing.FontStyle.Regular : System.Drawing.FontStyle.Bold),
		};
	}

	public static Label Etiqueta(string texto, int x, int y, int ancho, int alto = 22, float tamano = 10f,
		System.Drawing.FontStyle estilo = System.Drawing.FontStyle.Regular, Color? color = null)
	{
		// The transparent background shows the parent's colour, white in the header and dark in
		// the footer; without a colour argument, the text uses TextoEtiqueta.
		return new Label
		{
			Text = texto,
			Location = new System.Drawing.Point(x, y),
			Size = new System.Drawing.Size(ancho, alto),
			Font = Fuente(tamano, estilo),
			ForeColor = color ?? TextoEtiqueta,
			BackColor = System.Drawing.Color.Transparent,
			TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
		};
	}

	/// <summary>
	/// Every field has the same fixed height of 27, the pale Campo background and a thin single
	/// border; only position and width vary.
	/// </summary>
	public static TextBox Caja(int x, int y, int ancho) => new()
	{
		Location = new System.Drawing.Point(x, y),
		Size = new System.Drawing.Size(ancho, 27),
		BackColor = Campo,
		ForeColor = TextoNormal,
		BorderStyle = BorderStyle.FixedSingle,
		Font = Fuente(),
	};
}
