/*
 * string.Split with StringSplitOptions.TrimEntries, which the .NET 8 code uses: net48's Split
 * (and Polyfill's, which hands the options on to it) rejects that value. Being in this namespace,
 * it is chosen before Polyfill's.
 */
namespace CalmeVex;

internal static class CompatTexto
{
    public static string[] Split(this string texto, char separador, StringSplitOptions opciones)
    {
        IEnumerable<string> partes = texto.Split(new[] { separador });
        if (((int)opciones & 2) != 0) partes = partes.Select(p => p.Trim());
        if ((opciones & StringSplitOptions.RemoveEmptyEntries) != 0) partes = partes.Where(p => p.Length > 0);
        return partes.ToArray();
    }
}
