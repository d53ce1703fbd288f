using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RALDAZA.Common.Core;
using ErrorOr;
using Microsoft.Data.SqlClient;

namespace RALDAZA.Common.Data.Bulk;

/// <summary>
/// Inserts DataTable rows into SQL Server through a SqlDataAdapter, which runs one parameterized
/// INSERT per row and sends batchSize of them a round trip.
/// </summary>
internal class SqlBulkProvider : BulkProviderBase, IBulkProvider
{
    private static async Task<ErrorOr<Success>> InternalBulkInsertAsync(SqlConnection connection, DataTable table, 
        string tableName, int batchSize = 1000,
        SqlTransaction? transaction = null, CancellationToken cancellationToken = default)
    {
        try
        {
            await connection.TryOpenAsync(cancellationToken);

            //Modify column naming to allow insertion of SQL reserved words
            var columns = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            // Brackets let column names that are reserved words be used.
            var colNames = columns.ConvertAll(c => $"[{c}]");

            // Parameter names are built from the plain names, so column Id gives the parameter
            // "@Id".
            var cmd = new SqlCommand($"INSERT INTO [{tableName}]({string.Join(",", colNames)}) " +
                                     $"VALUES ({string.Join(",", columns.Select(c => $"@{c}"))})", connection);
            await using (cmd)
            {

                cmd.Transaction = transaction;
                cmd.CommandType = CommandType.Text;

                //Create sql parameters
                foreach (var col in columns)
                {
                    // Every column is bound as NVarChar, so the server converts each value to the
                    // column's real type. The source column lets the adapter fill it from each row.
                    cmd.Parameters.Add($"@{col}", SqlDbType.NVarChar, 0, col);
                }

                // The adapter sends batchSize rows a round trip; batching needs a command that
                // writes nothing back to the row.
                cmd.UpdatedRowSource = UpdateRowSource.None;
                var adapter = new SqlDataAdapter
                {
                    InsertCommand = cmd,
                    UpdateBatchSize = batchSize
                };

                // The adapter sends only rows whose state is Added. Rows in any other state are
                // skipped and so make the count differ from Rows.Count.
                var updatedRows = adapter.Update(table);
                //Check number of rows affected
                var isProcessed = !table.GetErrors().Any() && updatedRows == table.Rows.Count;

                if (isProcessed)
                    return Result.Success;

                // Row errors set by the adapter stay on the DataTable after this returns.
                return Error.Failure(
                    $"UpdateRow Insert Failure: @tableName: {tableName} RowError: {string.Join(",", table.GetErrors().Select(x => x.RowError))}", 
                    $"Updated {updatedRows} rows out of {table.Rows.Count}");
            }
        }
        catch (Exception ex)
        {
            return ex.ToError($"BulkInsertAsync Failure: @tableName: {tableName} @batchSize: {batchSize} @transaction: {transaction != null}");
        }
    }

    /// <summary>
    /// Accepts only a SqlConnection. With no transaction given it creates and commits its own; a
    /// caller's transaction is left to the caller.
    /// </summary>
    public override async Task<ErrorOr<Success>> BulkInsertAsync(IDbConnection connection, DataTable table, string tableName, int batchSize = 1000, IDbTransaction? transaction = null,
        CancellationToken cancellationToken = default)
    {
        if (connection is SqlConnection sqlCnn)
        {
            if (transaction == null)
            {
                await sqlCnn.TryOpenAsync(cancellationToken);
                await using var sqlTrans =
                    (SqlTransaction)await sqlCnn.BeginTransactionAsync(cancellationToken);

                var result = await InternalBulkInsertAsync(sqlCnn, table, tableName, batchSize, sqlTrans, cancellationToken);
                if (result.IsError)
                {
                    await sqlTrans.RollbackAsync(cancellationToken);
                    return result.Errors;
                }

                await sqlTrans.CommitAsync(cancellationToken);

                return Result.Success;
            }

            if (transaction is SqlTransaction sqlTransaction)
            {
                return await InternalBulkInsertAsync(sqlCnn, table, tableName, batchSize, sqlTransaction, cancellationToken);
            }

            return Error.Failure("BulkInsertAsync Failure", "Transaction and Connection type mismatched");
        }

        return Error.Failure("BulkInsertAsync Failure", "Connection type is not supported");
    }

    /// <summary>
    /// Reads the table's primary key and, when the DataTable holds every key column, runs per row
    /// an UPDATE of the row with that key, then the INSERT of InternalBulkInsertAsync if no row
    /// was updated. Without a primary key, or when a key column is missing, it runs the INSERT alone.
    /// </summary>
    private async Task<ErrorOr<Success>> InternalBulkMergeAsync(SqlConnection connection, DataTable table, string tableName, 
        int batchSize = 1000, SqlTransaction? transaction = null, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            await connection.TryOpenAsync(cancellationToken);

            //Modify column naming to allow insertion of SQL reserved words
            var columns = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            var colNames = columns.ConvertAll(c => $"[{c}]");

            // The key is read on the same transaction, as SqlClient refuses a command without it.
            var keys = new List<string>();
            var keyCmd = new SqlCommand("SELECT k.COLUMN_NAME FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS t " +
                                        "JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE k ON k.CONSTRAINT_SCHEMA = t.CONSTRAINT_SCHEMA AND k.CONSTRAINT_NAME = t.CONSTRAINT_NAME " +
                                        "WHERE t.CONSTRAINT_TYPE = 'PRIMARY KEY' AND t.TABLE_NAME = @tableName", connection, transaction);
            await using (keyCmd)
            {
                keyCmd.Parameters.AddWithValue("@tableName", tableName);
                await using var reader = await keyCmd.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                    keys.Add(reader.GetString(0));
            }

            var sql = $"INSERT INTO [{tableName}]({string.Join(",", colNames)}) " +
                      $"VALUES ({string.Join(",", columns.Select(c => $"@{c}"))})";
            if (keys.Count > 0 && keys.All(table.Columns.Contains))
            {
                var keyColumns = columns.Where(c => keys.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();
                // An identity key cannot be set, so only the other columns are; a DataTable of key
                // columns alone sets its keys.
                var setColumns = columns.Except(keyColumns).ToList();
                if (setColumns.Count == 0)
                    setColumns = keyColumns;
                // Either statement affects one row, so the count check below still holds.
                sql = $"UPDATE [{tableName}] SET {string.Join(",", setColumns.Select(c => $"[{c}]=@{c}"))} " +
                      $"WHERE {string.Join(" AND ", keyColumns.Select(c => $"[{c}]=@{c}"))}; IF @@ROWCOUNT = 0 {sql}";
            }

            var cmd = new SqlCommand(sql, connection);

            await using (cmd)
            {
                cmd.Transaction = transaction;
                cmd.CommandType = CommandType.Text;


                //Create sql parameters
                foreach (var col in columns)
                {
                    cmd.Parameters.Add($"@{col}", SqlDbType.NVarChar, 0, col);
                }

                cmd.UpdatedRowSource = UpdateRowSource.None;
                var adapter = new SqlDataAdapter
                {
                    InsertCommand = cmd,
                    UpdateBatchSize = batchSize
                };

                var updatedRows = adapter.Update(table);
                //Check number of rows affected
                var isProcessed = !table.GetErrors().Any() && updatedRows == table.Rows.Count;

                if (isProcessed)
                    return Result.Success;

                return Error.Failure(
                    $"UpdateRow Insert Failure: @tableName: {tableName} RowError: {string.Join(",", table.GetErrors().Select(x => x.RowError))}", 
                    $"Updated {updatedRows} rows out of {table.Rows.Count}");
            }
        }
        catch (Exception ex)
        {
            return ex.ToError($"BulkMergeAsync Failure: @tableName: {tableName} @batchSize: {batchSize} @transaction: {transaction != null}");
        }
    }

    /// <summary>
    /// Uses the same transaction rules as BulkInsertAsync.
    /// </summary>
    public override async Task<ErrorOr<Success>> BulkMergeAsync(IDbConnection connection, DataTable table, string tableName, int batchSize = 1000, IDbTransaction? transaction = null,
        CancellationToken cancellationToken = default)
    {
        if (connection is SqlConnection sqlCnn)
        {
            if (transaction == null)
            {
                await sqlCnn.TryOpenAsync(cancellationToken);
                await using var sqlTrans =
                    (SqlTransaction)await sqlCnn.BeginTransactionAsync(cancellationToken);

                var result = await InternalBulkMergeAsync(sqlCnn, table, tableName, batchSize, sqlTrans, cancellationToken);
                if (result.IsError)
                {
                    await sqlTrans.RollbackAsync(cancellationToken);
                    return result.Errors;
                }

                await sqlTrans.CommitAsync(cancellationToken);

                return Result.Success;
            }

            if (transaction is SqlTransaction sqlTransaction)
            {
                return await InternalBulkMergeAsync(sqlCnn, table, tableName, batchSize, sqlTransaction, cancellationToken);
            }

            return Error.Failure("BulkMergeAsync Failure", "Transaction and Connection type mismatched");
        }

        return Error.Failure("BulkMergeAsync Failure", "Connection type is not supported");
    }
}
