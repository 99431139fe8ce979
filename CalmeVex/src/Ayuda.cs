/*
 * Copies the manual, embedded under the resource name ayuda.html, into a folder under the user's
 * local application data and replaces any earlier copy. It then asks the shell to open that file
 * as an address whose anchor depends on the type of the calling form. If that address cannot be
 * started, the bare file opens without the anchor. Any other failure is logged with
 * Registro.Escribir and shown as a warning owned by the calling form.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using CalmeVex.Nucleo;

namespace CalmeVex;

/// <summary>
/// La ayuda es el manual del programa: va escrito en HTML (Recursos/ayuda.html) y se abre con el
/// navegador que la persona ya usa cada día, en el apartado que corresponde a la pantalla desde la que
/// se pide.
///
/// El manual viaja dentro del programa y se copia a disco al pedirse, para no depender de dónde esté
/// instalada la utilidad ni de si esa carpeta se puede releer.
/// </summary>
internal static class Ayuda
{
	/// <summary>Abre el manual, anclado al apartado de la pantalla desde la que se ha pedido.</summary>
	public static void Abrir(Form desde)
	{
		try
		{
			string carpeta = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				"Alrorel", "Backup");
			// CreateDirectory does nothing when the folder already exists, so it is safe to run on
			// every call.
			Directory.CreateDirectory(carpeta);

			string ruta = Path.Combine(carpeta, "ayuda.html");
			using (Stream origen = typeof(Ayuda).Assembly.GetManifestResourceStream("ayuda.html")
				?? throw new FileNotFoundException("La ayuda no está dentro del programa."))
			using (FileStream destino = File.Create(ruta))
				origen.CopyTo(destino);

			string url = new Uri(ruta).AbsoluteUri + "#" + Apartado(desde);
			try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
			// Mono no abre documentos por su cuenta: fuera de Windows los abre xdg-open con el navegador.
			catch when (Environment.OSVersion.Platform == PlatformID.Unix) { Process.Start("xdg-open", "\"" + url + "\""); }
			catch { Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true }); }
		}
		catch (Exception ex)
		{
			Registro.Escribir("Abrir la ayuda: " + ex);
			MessageBox.Show(desde, "No se pudo abrir la ayuda: " + ex.Message, "CalmeVex",
				MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
	}

	/// <summary>Apartado del manual para cada pantalla; si no se reconoce, el de entrada.</summary>
	private static string Apartado(Form f) => f switch
	{
		FormCopiar => "copiar",
		FormRestaurar or FormContrasena => "restaurar",
		FormAutomaticas => "automaticas",
		FormHistorial => "historial",
		FormAjustes => "cifrado",
		FormConexion => "conexion",
		_ => "inicio",
	};
}
