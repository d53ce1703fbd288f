using Dapper;
using System.Data;
using System.Data.Common;

namespace RALDAZA.Common.Data;

/// <summary>
/// תוסף חיבור: ניהול מצב
/// </summary>

public static class ConnectionExtensions
{
    /// <summary>
    /// מנסה לפתוח חיבור אם הוא לא פתוח.
    /// תומך גם בחיבורים סינכרוניים וגם באסינכרוניים לפי סוג החיבור.
    /// </summary>
    /// <param name="connection">חיבור למסד נתונים</param>
    public static async Task TryOpenAsync(this IDbConnection connection, CancellationToken cancellationToken = default)
    {
        // A null connection throws rather than returning, so callers that wrap this in try/catch
        // turn it into an error value.
        if (connection is null)
            throw new InvalidOperationException("Connection is null");

        // Calling this on an already open connection is a no-op, so it can run before every
        // command.
        if (connection.State == ConnectionState.Open) return;

        // Only DbConnection exposes OpenAsync with cancellation; other IDbConnection types fall
        // back to a blocking Open that ignores the token.
        if (connection is DbConnection dbConnection)
            await dbConnection.OpenAsync(cancellationToken);
        else
            connection.Open();
    }
    /// <summary>
    /// One row per column of tableName in the connection's current database, with COLUMN_NAME and
    /// DATA_TYPE. It is read through a clone of the connection, so a transaction open on the given
    /// connection does not stand in its way.
    /// </summary>
    public static async Task<DataTable> GetSchemaAsync(this IDbConnection connection, string tableName)
    {
        await using var schemaConnection = (DbConnection)((ICloneable)connection).Clone();
        await schemaConnection.OpenAsync();
        return await schemaConnection.GetSchemaAsync("Columns", new[] { null, connection.Database, tableName });
    }
    /// <summary>
    /// Builds one column per public property of T, in reflection order, and one row per item. An
    /// empty list gives a table with columns but no rows.
    /// </summary>
    public static DataTable ToDataTable<T>(this IEnumerable<T> list)
    {
        var props = typeof(T).GetProperties();
        var table = new DataTable();

        foreach (var prop in props)
        {
            // Nullable properties such as int? become columns of the underlying type, because
            // DataTable columns cannot be declared with a Nullable<T> type.
            var type = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            table.Columns.Add(prop.Name, type);
        }

        foreach (var item in list)
        {
            var row = new object[props.Length];
            for (int i = 0; i < props.Length; i++)
            {
                // Null property values are stored as DBNull, which is the null marker DataTable
                // rows expect.
                row[i] = props[i].GetValue(item) ?? DBNull.Value;
            }
            table.Rows.Add(row);
        }

        return table;
    }
}
