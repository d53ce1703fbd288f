using System.Data;
using System.Globalization;
using RALDAZA.Common.Core;
using ErrorOr;
using static RALDAZA.Common.Data.DBMA;

namespace RALDAZA.Common.Data.Bulk;
/// <summary>
/// Shared helpers for the provider classes. Values are turned into SQL literal text here rather
/// than sent as parameters.
/// </summary>
internal abstract partial class BulkProviderBase : IBulkProvider
{
    // Protected method to extract column names from the DataTable
    protected static async Task<ErrorOr<List<string>>> GetColumnNamesAsync(IDbConnection connection, DataTable table, string tableName, bool isKey = false)
    {
        // Columns are taken from the DataTable in its own column order, and that order is kept in
        // the output.
        var columnNames = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
        // A table with no columns cannot produce a column list, so it fails early.
        if (columnNames.Count == 0)
            return Error.Failure("BulkMySql", "No columns exist in the DataTable.");

        // The column list is looked up through stored procedures keyed by the connection's current
        // database and the target table name. isKey chooses between key columns and all columns.
        var columnResult = await GetListAsync<string>(isKey ? "sp_columnkey" : "sp_columnname", new { DatabaseName = connection.Database, TableName = tableName });
        // If the result is an error, return the error
        if (columnResult.IsError) return columnResult.Errors;

        var dbColumnNames = columnResult.Value;
        // A delete needs at least one key column. A table with no key in the database is reported
        // as a failure.
        if (isKey && dbColumnNames.Count == 0)
            return Error.Failure("BulkMySql", $"{tableName}: No primary key is defined, cannot delete.");

        // Keep only columns that exist in the database
        var columnNamesInDB = columnNames.Where(r => dbColumnNames.Contains(r.ToLower())).ToList();

        // For key lookups the database's list replaces the filtered DataTable names, so every key
        // column reported by the database must also exist in the DataTable.
        if (isKey) columnNamesInDB = dbColumnNames; // Use the database column names for key columns
        return columnNamesInDB;
    }

    // Converts a column value to string with proper formatting based on its type
    protected static string ColValue(Type type, object value)
    {
        // Both null and DBNull become the SQL keyword NULL, without quotes.
        if (value == null || value == DBNull.Value) return "NULL";
        try
        {
            switch (Type.GetTypeCode(type))
            {
                // Booleans are written as 1 and 0 rather than true and false.
                case TypeCode.Boolean: return Convert.ToBoolean(value) ? "1" : "0";
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    // All integer types are widened to Int64 and written in invariant culture, so
                    // no group separators appear. Values that do not fit in Int64 end up in the
                    // catch block and are written as NULL.
                    return Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture);
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    // Invariant culture makes the decimal separator a dot whatever the machine
                    // locale, for example 3.5 rather than 3,5.
                    return Convert.ToDouble(value).ToString(CultureInfo.InvariantCulture);
                case TypeCode.DateTime:
                    // Dates are written without milliseconds or a time zone, so sub-second parts
                    // are dropped.
                    return $"'{Convert.ToDateTime(value):yyyy-MM-dd HH:mm:ss}'";
                default:
                    // Quotes are doubled so the literal ends only at its closing quote, whatever the server's sql_mode
                    var escapedVal = Convert.ToString(value)!.Replace("\\", "\\\\").Replace("'", "''");
                    return $"'{escapedVal}'";
            }
        }
        catch
        {
            // Any value that fails to convert is written as NULL instead of failing the whole
            // batch.
            return "NULL";
        }
    }
}
