/*
 * Shared base for the bulk providers. GetColumnNamesAndValues checks a DataTable against the
 * database table's schema and renders each row as a parenthesized value list. Insert and merge are
 * left to each provider, and delete fails unless a provider overrides it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ErrorOr;

namespace RALDAZA.Common.Data.Bulk;

internal abstract partial class BulkProviderBase :IBulkProvider
{
    /// <summary>
    /// Returns the DataTable's column names in DataTable order plus one string per row. If any
    /// DataTable column is absent from the schema, it returns a Validation error and renders no
    /// rows. Extra database columns are allowed.
    /// </summary>
    protected static async Task<ErrorOr<(List<string> colNames, List<string> listData)>> GetColumnNamesAndValues(
        IDbConnection connection,
        DataTable table,
        string tableName)
    {
        //Validate table columns are matched with database columns
        var tblSchema = await connection.GetSchemaAsync(tableName);
        // A column name seen twice in the schema rows makes ToDictionary throw.
        Dictionary<string, string> tblCols = tblSchema.Rows
            .OfType<DataRow>()
            .Select(x => new
            {
                ColName = x["COLUMN_NAME"].ToString(),
                ColType = x["DATA_TYPE"].ToString()
            })
            .ToDictionary(x => x.ColName, x => x.ColType);

        // The lookup uses the dictionary's default comparer, so it is case-sensitive: DataTable
        // column Id does not match database column ID.
        var missingCols = table.Columns.OfType<DataColumn>().Where(x => !tblCols.Keys.Contains(x.ColumnName))
            .ToList();

        if (missingCols.Count > 0)
            return Error.Validation("BulkInsertAsync Validation", $"Database table is missing this columns: {string.Join(",", missingCols.Select(x => x.ColumnName))}");


        List<string> listCols = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();

        List<string> listData = new List<string>();
        foreach (DataRow row in table.Rows)
        {
            // For columns Id and Name, a row becomes "(" + ColValue(Id) + "," + ColValue(Name) +
            // ")".
            List<string> listValue = listCols.Select(col => ColValue(table.Columns[col].DataType, row[col])).ToList();
            listData.Add($"({string.Join(",", listValue)})");
        }

        return (listCols, listData);
    }

    public abstract Task<ErrorOr<Success>> BulkInsertAsync(IDbConnection connection, DataTable table, string tableName, int batchSize = 1000,
        IDbTransaction? transaction = null, 
        CancellationToken cancellationToken = default);


    public abstract Task<ErrorOr<Success>> BulkMergeAsync(IDbConnection  connection, DataTable table, string tableName, int batchSize = 1000, IDbTransaction? transaction = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a Failure without touching the connection or transaction.
    /// </summary>
    public virtual Task<ErrorOr<Success>> BulkDeleteAsync(IDbConnection connection, DataTable table, string tableName, List<string> keyColumns, int batchSize = 1000,
        IDbTransaction? transaction = null,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult<ErrorOr<Success>>(Error.Failure("BulkDeleteAsync Failure", "Bulk delete is not supported"));
    }
}
