/*
 * Stand-in for Microsoft.Data.SqlClient (no SQL Server and no Windows here). Only the members the
 * program calls: SqlConnection, SqlCommand with its parameters, SqlDataReader, SqlException,
 * SqlConnectionStringBuilder and SqlConnectionEncryptOption. The statements go to Instancia, a
 * plain SQL Server stand-in that keeps its databases in a folder on this machine.
 */
using System.Data.Common;

namespace Microsoft.Data.SqlClient;

public enum SqlConnectionEncryptOption { Optional, Mandatory, Strict }

public sealed class SqlConnectionStringBuilder
{
    public string DataSource { get; set; } = "";
    public string InitialCatalog { get; set; } = "";
    public int ConnectTimeout { get; set; } = 15;
    public SqlConnectionEncryptOption Encrypt { get; set; }
    public bool TrustServerCertificate { get; set; }
    public string ApplicationName { get; set; } = "";
    public bool Pooling { get; set; } = true;
    public bool IntegratedSecurity { get; set; }
    public string UserID { get; set; } = "";
    public string Password { get; set; } = "";

    public SqlConnectionStringBuilder() { }

    public SqlConnectionStringBuilder(string cadena)
    {
        foreach (var parte in cadena.Split(';'))
        {
            int igual = parte.IndexOf('=');
            if (igual < 0) continue;
            string valor = parte[(igual + 1)..].Trim();
            switch (parte[..igual].Trim().ToLowerInvariant())
            {
                case "data source": DataSource = valor; break;
                case "initial catalog": InitialCatalog = valor; break;
                case "integrated security": IntegratedSecurity = valor.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                case "user id": UserID = valor; break;
                case "password": Password = valor; break;
            }
        }
    }

    // Values with ';' are not expected here: the stand-in reads the string back with a plain split.
    public string ConnectionString =>
        $"Data Source={DataSource};Initial Catalog={InitialCatalog};Connect Timeout={ConnectTimeout};"
        + $"Encrypt={Encrypt};Trust Server Certificate={TrustServerCertificate};Application Name={ApplicationName};"
        + $"Pooling={Pooling};Integrated Security={IntegratedSecurity};User ID={UserID};Password={Password}";
}

public sealed class SqlException : DbException
{
    internal SqlException(int numero, string mensaje) : base(mensaje) => Number = numero;

    public int Number { get; }
}

public sealed class SqlConnection : IDisposable, IAsyncDisposable
{
    private readonly SqlConnectionStringBuilder _datos;

    public SqlConnection(string cadena) => _datos = new SqlConnectionStringBuilder(cadena);

    internal Sesion? Sesion { get; private set; }

    public string ServerVersion => Instancia.Version;

    public Task OpenAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Sesion = Instancia.Entrar(_datos);
        return Task.CompletedTask;
    }

    public void Dispose() => Sesion = null;

    public ValueTask DisposeAsync()
    {
        Dispose();
        return default;
    }
}

public sealed class SqlParameterCollection
{
    internal Dictionary<string, object?> Valores { get; } = new(StringComparer.OrdinalIgnoreCase);

    public void AddWithValue(string nombre, object? valor) => Valores[nombre.StartsWith("@") ? nombre : "@" + nombre] = valor;
}

public sealed class SqlCommand : IDisposable, IAsyncDisposable
{
    private readonly string _sql;
    private readonly SqlConnection _conexion;

    public SqlCommand(string sql, SqlConnection conexion)
    {
        _sql = sql;
        _conexion = conexion;
    }

    public int CommandTimeout { get; set; } = 30;

    public SqlParameterCollection Parameters { get; } = new();

    private Sesion Sesion => _conexion.Sesion ?? throw new InvalidOperationException("La conexión no está abierta.");

    public Task<SqlDataReader> ExecuteReaderAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(new SqlDataReader(Sesion.Ejecutar(_sql, Parameters.Valores)));
    }

    public Task<int> ExecuteNonQueryAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Sesion.Ejecutar(_sql, Parameters.Valores);
        return Task.FromResult(-1);
    }

    public void Dispose() { }

    public ValueTask DisposeAsync() => default;
}

public sealed class SqlDataReader : IDisposable, IAsyncDisposable
{
    private readonly Tabla _tabla;
    private int _fila = -1;

    internal SqlDataReader(Tabla tabla) => _tabla = tabla;

    public int FieldCount => _tabla.Columnas.Length;

    public Task<bool> ReadAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(++_fila < _tabla.Filas.Count);
    }

    public string GetName(int i) => _tabla.Columnas[i];
    public object GetValue(int i) => _tabla.Filas[_fila][i] ?? DBNull.Value;
    public bool IsDBNull(int i) => _tabla.Filas[_fila][i] is null;
    public string GetString(int i) => (string)GetValue(i);
    public long GetInt64(int i) => Convert.ToInt64(GetValue(i));

    public void Dispose() { }

    public ValueTask DisposeAsync() => default;
}

/// <summary>Result of one statement: column names and rows.</summary>
internal sealed class Tabla
{
    public Tabla(params string[] columnas) => Columnas = columnas;

    public string[] Columnas { get; }
    public List<object?[]> Filas { get; } = new();

    public static readonly Tabla Vacia = new();
}
