/*
 * Stand-in for Windows' cmd.exe (there is no Windows here), for the one form Programador uses:
 * cmd.exe /c programa argumentos [> fichero] [2>&1]. It runs the program, writes its output to the
 * file (its errors too with 2>&1, otherwise they go to this console) and ends with the program's
 * exit code; a program that cannot be found gives 9009, as cmd.exe does.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

internal static class Cmd
{
    private static int Main(string[] args)
    {
        if (args.Length < 2 || !args[0].Equals("/c", StringComparison.OrdinalIgnoreCase))
        {
            Console.Error.WriteLine("Uso: cmd.exe /c programa [argumentos] [> fichero] [2>&1]");
            return 1;
        }

        List<string> orden = new();
        string? fichero = null;
        bool errores = false;
        for (int i = 1; i < args.Length; i++)
        {
            if (args[i] == ">" && i + 1 < args.Length) fichero = args[++i];
            else if (args[i] == "2>&1") errores = true;
            else orden.Add(args[i]);
        }

        StringBuilder salida = new();
        int codigo;
        try
        {
            ProcessStartInfo psi = new(orden[0], string.Join(" ", orden.Skip(1).Select(Comillas)))
            {
                UseShellExecute = false,
                RedirectStandardOutput = fichero != null,
                RedirectStandardError = fichero != null && errores,
            };
            using Process p = new() { StartInfo = psi };
            p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (salida) salida.AppendLine(e.Data); };
            p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (salida) salida.AppendLine(e.Data); };
            p.Start();
            if (psi.RedirectStandardOutput) p.BeginOutputReadLine();
            if (psi.RedirectStandardError) p.BeginErrorReadLine();
            p.WaitForExit();
            codigo = p.ExitCode;
        }
        catch (Win32Exception)
        {
            string aviso = $"\"{orden[0]}\" no se reconoce como un comando interno o externo, programa o archivo por lotes ejecutable.";
            if (fichero != null && errores) salida.AppendLine(aviso);
            else Console.Error.WriteLine(aviso);
            codigo = 9009;
        }

        if (fichero != null) File.WriteAllText(fichero, salida.ToString());
        return codigo;
    }

    /// <summary>One argument as Mono splits a command line: in double quotes, with \ and " escaped.</summary>
    private static string Comillas(string a) => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}
