/*
 * Writes DataTable rows into a MySQL table in batches of parameterized statements: a plain INSERT,
 * an INSERT with ON DUPLICATE KEY UPDATE for merge, and DELETE ... WHERE (keys) IN (...) for
 * delete. Each public method first requires a MySqlConnection. It then either wraps the work in
 * its own transaction, committing on success and rolling back on a returned error, or runs inside
 * the caller's MySqlTransaction without committing. The private workers open the connection,
 * validate columns and step through the rows by batchSize. For each batch they build a new command
 * whose placeholders and bound values come from AddBatchParameters, which converts cells through
 * ParameterValue.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RALDAZA.Common.Core;
using ErrorOr;
using MySqlConnector;

namespace RALDAZA.Common.Data.Bulk;

internal class MySqlBulkProvider : BulkProviderBase
{
    private static async Task<ErrorOr<Success>> InternalBulkInsertAsync(MySqlConnection connection, DataTable table,
        string tableName, int batchSize = 1000, 
        MySqlTransaction? transaction = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // Opened here as well as by the public caller, so the worker can also run on its own.
            await connection.TryOpenAsync(cancellationToken);

            // Checks every DataTable column against the database schema before anything is
            // written. Only the row count of listData is used below; values are bound as
            // parameters instead.
            var columnsResult = await GetColumnNamesAndValues(connection, table, tableName);
            if (columnsResult.IsError)
                return columnsResult.Errors;

            var (colNames, listData) = columnsResult.Value;

            // columns keeps the plain names, which look up DataTable cells. colNames gets
            // backtick-quoted names for the SQL text.
            var columns = colNames;
            colNames = colNames.ConvertAll(c => $"`{c}`");

            // With 2500 rows and batchSize 1000, i takes 0, 1000 and 2000, and the last batch
            // holds 500 rows. An empty table runs no batch and returns Success. batchSize must be
            // above zero for i to advance.
            for (int i = 0; i < listData.Count; i += batchSize)
            {
                // A new command per batch keeps each parameter collection to one batch's rows.
                var cmd = new MySqlCommand { Connection = connection };
                await using (cmd)
                {
                    var vals = AddBatchParameters(cmd, table, columns, i, batchSize);
                    // Values travel as parameters, but the table and column names are placed in
                    // the text inside backticks.
                    cmd.CommandText = $"INSERT INTO `{tableName}`({string.Join(",", colNames)}) " +
                                      $"VALUES {string.Join(",", vals)} ";
                    cmd.Transaction = transaction;
                    cmd.CommandType = CommandType.Text;
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                }
            }

            return Result.Success;
        }
        catch (Exception ex)
        {
            // Any exception, including one from a batch after earlier batches ran, becomes an
            // error. The public caller then rolls back its own transaction; a caller-supplied
            // transaction is left to the caller.
            return ex.ToError($"BulkInsertAsync Failure: @tableName: {tableName} @batchSize: {batchSize} @transaction: {transaction != null}");
        }
    }

    public override async Task<ErrorOr<Success>> BulkInsertAsync(IDbConnection connection, DataTable table,
        string tableName, int batchSize = 1000, IDbTransaction? transaction = null,
        CancellationToken cancellationToken = default)
    {
        // Only a MySqlConnection proceeds; any other connection type gets a Failure at the end.
        if (connection is MySqlConnection mySqlCnn)
        {
            if (transaction == null)
            {
                // The connection must be open before BeginTransactionAsync.
                await mySqlCnn.TryOpenAsync(cancellationToken);
                // await using disposes the transaction when the method leaves, whether it
                // committed or rolled back.
                await using var mySqlTrans =
                    await mySqlCnn.BeginTransactionAsync(cancellationToken);

                var result = await InternalBulkInsertAsync(mySqlCnn, table, tableName, batchSize, mySqlTrans, cancellationToken);
                if (result.IsError)
                {
                    await mySqlTrans.RollbackAsync(cancellationToken);
                    return result.Errors;
                }

                await mySqlTrans.CommitAsync(cancellationToken);

                return Result.Success;
            }

            // A MySqlTransaction from the caller is used as is, with no commit or rollback here.
            // Any other transaction type is a mismatch.
            if (transaction is MySqlTransaction mySqlTransaction)
            {
                return await InternalBulkInsertAsync(mySqlCnn, table, tableName, batchSize, mySqlTransaction, cancellationToken);
            }

            return Error.Failure("BulkInsertAsync Failure", "Transaction and Connection type mismatched");
        }

        return Error.Failure("BulkInsertAsync Failure", "Connection type is not supported");
    }

    private static async Task<ErrorOr<Success>> InternalBulkMergeAsync(MySqlConnection connection, DataTable table,
        string tableName, int batchSize = 1000, MySqlTransaction? transaction = null,
        CancellationToken cancellationToken = default)
    {
        try
        {

            await connection.TryOpenAsync(cancellationToken);

            var columnsResult =
                await GetColumnNamesAndValues(connection, table, tableName);
            if (columnsResult.IsError)
                return columnsResult.Errors;

            var (colNames, listData) = columnsResult.Value;

            var columns = colNames;
            colNames = colNames.ConvertAll(c => $"`{c}`");

            for (int i = 0; i < listData.Count; i += batchSize)
            {
                var cmd = new MySqlCommand { Connection = connection };
                await using (cmd)
                {
                    var vals = AddBatchParameters(cmd, table, columns, i, batchSize);
                    var mergeData = new StringBuilder($"INSERT INTO `{tableName}`({string.Join(",", colNames)}) " +
                                                      $"VALUES {string.Join(",", vals)} ");


                    // Every column, key columns included, is reassigned from the incoming row. For
                    // columns Id and Name this gives "`Id`=VALUES(`Id`),`Name`=VALUES(`Name`)".
                    // Which rows count as duplicates depends on the table's primary and unique
                    // keys.
                    var mergeCols = colNames.Select(c => $"{c}=VALUES({c})");

                    mergeData.Append($"ON DUPLICATE KEY UPDATE {string.Join(",", mergeCols)};");

                    cmd.CommandText = mergeData.ToString();
                    cmd.Transaction = transaction;
                    cmd.CommandType = CommandType.Text;
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                }
            }

            return Result.Success;
        }
        catch (Exception ex)
        {
            return ex.ToError($"BulkMergeAsync Failure: @tableName: {tableName} @batchSize: {batchSize} @transaction: {transaction != null}");
        }
    }

    public override async Task<ErrorOr<Success>> BulkMergeAsync(IDbConnection connection, DataTable table,
        string tableName, int batchSize = 1000, IDbTransaction? transaction = null,
        CancellationToken cancellationToken = default)
    {
        if (connection is MySqlConnection mySqlCnn)
        {
            if (transaction == null)
            {
                await mySqlCnn.TryOpenAsync(cancellationToken);
                await using var mySqlTrans =
                    await mySqlCnn.BeginTransactionAsync(cancellationToken);

                var result = await InternalBulkMergeAsync(mySqlCnn, table, tableName, batchSize, mySqlTrans, cancellationToken);
                if (result.IsError)
                {
                    await mySqlTrans.RollbackAsync(cancellationToken);
                    return result.Errors;
                }

                await mySqlTrans.CommitAsync(cancellationToken);

                return Result.Success;
            }

            if (transaction is MySqlTransaction mySqlTransaction)
            {
                return await InternalBulkMergeAsync(mySqlCnn, table, tableName, batchSize, mySqlTransaction, cancellationToken);
            }

            return Error.Failure("BulkMergeAsync Failure", "Transaction and Connection type mismatched");
        }

        return Error.Failure("BulkMergeAsync Failure", "Connection type is not supported");
    }


    /// <summary>
    /// Unlike insert and merge, this checks key names only against the DataTable, not the database
    /// schema. Only the key columns are bound.
    /// </summary>
    private static async Task<ErrorOr<Success>> InternalBulkDeleteMySqlAsync(
    MySqlConnection connection,
    DataTable table,
    string tableName,
    List<string> keyColumns,
    int batchSize = 1000,
    MySqlTransaction? transaction = null,
    CancellationToken cancellationToken = default)
    {
        try
        {
            await connection.TryOpenAsync(cancellationToken);

            //  Validate key columns exist in DataTable
            if (keyColumns == null || keyColumns.Count == 0)
                return Error.Validation("BulkDeleteAsync Validation", "Primary key columns must be provided.");

            var colNames = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            // List.Contains is case-sensitive, so every key name must match a DataTable column
            // name exactly.
            if (!keyColumns.All(colNames.Contains))
                return Error.Validation("BulkDeleteAsync Validation", "Some provided key columns do not exist in DataTable.");

            // keyNames keeps the plain names for cell lookup. ConvertAll returns a new list, so
            // the caller's list is not changed when keyColumns is reassigned.
            var keyNames = keyColumns;

            //  Wrap key columns in backticks
            keyColumns = keyColumns.ConvertAll(c => $"`{c}`");

            //  Execute batched deletes
            for (int i = 0; i < table.Rows.Count; i += batchSize)
            {
                await using var cmd = new MySqlCommand { Connection = connection };
                var batch = AddBatchParameters(cmd, table, keyNames, i, batchSize);
                // For keys Id and Code and two rows this becomes "DELETE FROM `t` WHERE
                // (`Id`,`Code`) IN ((@p0_0,@p0_1),(@p1_0,@p1_1))".
                cmd.CommandText = $"DELETE FROM `{tableName}` WHERE ({string.Join(",", keyColumns)}) IN ({string.Join(",", batch)})";
                if (transaction != null) cmd.Transaction = transaction;
                cmd.CommandType = CommandType.Text;

                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }

            return Result.Success;
        }
        catch (Exception ex)
        {
            return ex.ToError($"BulkDeleteAsync Failure: @tableName: {tableName} @batchSize: {batchSize} @transaction: {transaction != null}");
        }
    }

    /// <summary>
    /// Same transaction handling as BulkInsertAsync, running InternalBulkDeleteMySqlAsync.
    /// </summary>
    public override async Task<ErrorOr<Success>> BulkDeleteAsync(IDbConnection connection, DataTable table, string tableName, List<string> keyColumns, int batchSize = 1000, IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
    {
        if (connection is MySqlConnection mySqlCnn)
        {
            if (transaction == null)
            {
                await mySqlCnn.TryOpenAsync(cancellationToken);
                await using var mySqlTrans =
                    await mySqlCnn.BeginTransactionAsync(cancellationToken);

                var result = await InternalBulkDeleteMySqlAsync(mySqlCnn, table, tableName, keyColumns, batchSize, mySqlTrans, cancellationToken);
                if (result.IsError)
                {
                    await mySqlTrans.RollbackAsync(cancellationToken);
                    return result.Errors;
                }

                await mySqlTrans.CommitAsync(cancellationToken);

                return Result.Success;
            }

            if (transaction is MySqlTransaction mySqlTransaction)
            {
                return await InternalBulkDeleteMySqlAsync(mySqlCnn, table, tableName, keyColumns, batchSize, mySqlTransaction, cancellationToken);
            }

            return Error.Failure("BulkDeleteAsync Failure", "Transaction and Connection type mismatched");
        }

        return Error.Failure("BulkDeleteAsync Failure", "Connection type is not supported");

    }

    private static List<string> AddBatchParameters(MySqlCommand cmd, DataTable table, List<string> columns, int start, int count)
    {
        var rows = new List<string>();
        var end = Math.Min(start + count, table.Rows.Count);
        for (int r = start; r < end; r++)
        {
            var row = table.Rows[r];
            var names = new List<string>(columns.Count);
            for (int c = 0; c < columns.Count; c++)
            {
                var name = $"@p{r}_{c}";
                // The cell's .NET type comes from the DataTable column, which decides the
                // conversion in ParameterValue.
                cmd.Parameters.AddWithValue(name, ParameterValue(table.Columns[columns[c]].DataType, row[columns[c]]));
                names.Add(name);
            }
            rows.Add($"({string.Join(",", names)})");
        }
        return rows;
    }

    /// <summary>
    /// Turns a cell into the value bound for MySQL. DBNull stays NULL, bool becomes 1 or 0,
    /// DateTime becomes a millisecond-precision Gregorian string, a byte array is sent as it is
    /// and everything else as its invariant-culture string form, so 3.5 never goes as "3,5".
    /// </summary>
    private static object ParameterValue(Type dataType, object rowValue)
    {
        if (rowValue == DBNull.Value)
            return DBNull.Value;
        if (dataType == typeof(bool))
            return (bool)rowValue ? 1 : 0;
        if (dataType == typeof(DateTime))
            return ((DateTime)rowValue).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        if (rowValue is byte[])
            return rowValue;
        return Convert.ToString(rowValue, CultureInfo.InvariantCulture) ?? string.Empty;
    }
}
