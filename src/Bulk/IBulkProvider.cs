using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using ErrorOr;

namespace RALDAZA.Common.Data.Bulk;

/// <summary>
/// Each implementation accepts only its own connection and transaction types and reports a mismatch
/// as an error value, not an exception.
/// </summary>
internal interface IBulkProvider
{
    /// <summary>
    /// Bulk Insert using IBulkProvider
    /// </summary>
    /// <param name="connection">Database connection</param>
    /// <param name="table">DataTable to be copied to insert</param>
    /// <param name="tableName">Database table name</param>
    /// <param name="batchSize">Rows are copied to destination DB in batch size</param>
    /// <param name="transaction">Database transaction. If null, transaction is handled internally</param>
    /// <param name="cancellationToken">Cancel this action. Default is invoked if not supplied</param>
    /// <returns>Success if the operation is successful or Errors if not</returns>
    Task<ErrorOr<Success>> BulkInsertAsync(IDbConnection connection, DataTable table, string tableName, int batchSize = 1000,
        IDbTransaction? transaction = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Perform Insert/Update depending on the row data
    /// Inserts a new row if row data does not exist else update 
    /// </summary>
    /// <param name="connection">Database connection</param>
    /// <param name="table">DataTable to be copied to insert</param>
    /// <param name="tableName">Database table name</param>
    /// <param name="batchSize">Rows are copied to destination DB in batch size</param>
    /// <param name="transaction">Database transaction. If null, transaction is handled internally</param>
    /// <param name="cancellationToken">Cancel this action. Default is invoked if not supplied</param>
    /// <returns>Success if the operation is successful or Errors if not</returns>
    Task<ErrorOr<Success>> BulkMergeAsync(IDbConnection connection, DataTable table, string tableName, int batchSize = 1000,
        IDbTransaction? transaction = null,
        CancellationToken cancellationToken = default);


    /// <summary>
    /// Bulk delete rows from a database table.
    /// </summary>
    /// <param name="connection">Database connection</param>
    /// <param name="table">DataTable containing key columns</param>
    /// <param name="tableName">Target database table name</param>
    /// <param name="keyColumns">List of primary key or unique columns</param>
    /// <param name="batchSize">Rows deleted per batch</param>
    /// <param name="transaction">Optional transaction</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Success or Errors</returns>
    Task<ErrorOr<Success>> BulkDeleteAsync(
    IDbConnection connection,
    DataTable table,
    string tableName,
    List<string> keyColumns,
    int batchSize = 1000,
    IDbTransaction? transaction = null,
    CancellationToken cancellationToken = default);
}
