/*
 * A minimal SMTP server on the loopback interface for the mail notice tests. The constructor
 * listens on a port the system chooses and starts an accept loop that hands each connection to its
 * own task. Atender answers the dialogue, Leer turns each DATA block into a Mensaje that is
 * queued, and Esperar takes queued messages in arrival order. Dispose stops the listener, which
 * also ends the accept loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CalmeVex.Tests;

// Un buzón SMTP mínimo en este equipo para las pruebas de los avisos: acepta todo lo que le
// envían y guarda cada mensaje con sus cabeceras y su cuerpo ya decodificados.
public sealed class BuzonSmtp : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port; Puerto reads it back after Start.
    /// </summary>
    private readonly TcpListener _escucha = new(IPAddress.Loopback, 0);
    private readonly BlockingCollection<Mensaje> _recibidos = new();

    public sealed record Mensaje(string Para, string Asunto, string Cuerpo);

    public int Puerto => ((IPEndPoint)_escucha.LocalEndpoint).Port;

    public BuzonSmtp()
    {
        _escucha.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                TcpClient cliente;
                // Once Stop has been called, the pending accept throws and the catch ends the
                // loop.
                try { cliente = await _escucha.AcceptTcpClientAsync(); } catch { return; }
                _ = Task.Run(() => Atender(cliente));
            }
        });
    }

    /// <summary>
    /// Blocks for up to the given seconds, 60 by default, and throws TimeoutException if nothing
    /// has been queued.
    /// </summary>
    public Mensaje Esperar(int segundos = 60)
        => _recibidos.TryTake(out var m, TimeSpan.FromSeconds(segundos)) ? m : throw new TimeoutException("No ha llegado ningún correo.");

    private void Atender(TcpClient cliente)
    {
        using var _ = cliente;
        var flujo = cliente.GetStream();
        var lector = new StreamReader(flujo, Encoding.ASCII);
        var escritor = new StreamWriter(flujo, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
        escritor.WriteLine("220 buzon");
        string? linea;
        while ((linea = lector.ReadLine()) != null)
        {
            // The command is the first four characters, upper-cased. Every command other than QUIT
            // and DATA, unknown ones included, gets 250.
            string orden = linea.Length >= 4 ? linea.Substring(0, 4).ToUpperInvariant() : linea.ToUpperInvariant();
            if (orden == "QUIT") { escritor.WriteLine("221 adios"); return; }
            if (orden != "DATA") { escritor.WriteLine("250 bien"); continue; }
            escritor.WriteLine("354 siga");
            var datos = new StringBuilder();
            // Data ends at a lone "." line. A line starting with ".." loses its first dot, and the
            // lines are rejoined with "\n".
            while ((linea = lector.ReadLine()) != null && linea != ".")
                datos.Append(linea.StartsWith("..") ? linea.Substring(1) : linea).Append('\n');
            _recibidos.Add(Leer(datos.ToString()));
            escritor.WriteLine("250 guardado");
        }
    }

    private static Mensaje Leer(string texto)
    {
        int corte = texto.IndexOf("\n\n", StringComparison.Ordinal);
        // Folded continuation lines are joined and each line is split at its first colon. When a
        // header name repeats, in any case, the first value wins.
        var cabeceras = texto.Substring(0, corte).Replace("\n ", " ").Replace("\n\t", " ").Split('\n')
            .Select(c => c.Split(new[] { ':' }, 2)).Where(c => c.Length == 2)
            .GroupBy(c => c[0].Trim().ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First()[1].Trim());
        string cuerpo = texto.Substring(corte + 2);
        // A base64 body is decoded as UTF-8 after its line breaks are removed.
        if (cabeceras.TryGetValue("content-transfer-encoding", out var cod) && cod.Equals("base64", StringComparison.OrdinalIgnoreCase))
            cuerpo = Encoding.UTF8.GetString(Convert.FromBase64String(cuerpo.Replace("\n", "")));
        // To and Subject must be present, since the dictionary indexer throws otherwise.
        return new Mensaje(cabeceras["to"], Palabras(cabeceras["subject"]), cuerpo.Replace("\r\n", "\n"));
    }

    // Las palabras codificadas de las cabeceras (=?utf-8?B?…?= y =?utf-8?Q?…?=).
    private static string Palabras(string cabecera) => System.Text.RegularExpressions.Regex.Replace(cabecera,
        @"=\?utf-8\?([BQ])\?([^?]*)\?=\s*", m => m.Groups[1].Value.ToUpperInvariant() == "B"
            ? Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[2].Value))
            : Encoding.UTF8.GetString(System.Text.RegularExpressions.Regex.Replace(m.Groups[2].Value.Replace('_', ' '), "=([0-9A-F]{2})",
                h => ((char)Convert.ToByte(h.Groups[1].Value, 16)).ToString()).Select(c => (byte)c).ToArray()),
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    public void Dispose() => _escucha.Stop();
}
