/*
 * Runs stored procedures, raw SQL and bulk insert, merge and delete against SQL Server or MySQL
 * through Dapper and bulk providers, returning ErrorOr values. Nearly every public operation comes
 * in three overloads: one uses the static ConnectionString, one takes a connection string, and one
 * takes an existing IDbConnection. The first two build a connection with GetDbConnection and
 * dispose it when the call ends, while the third leaves the caller's connection undisposed. Each
 * overload forwards to an internal method that calls TryOpenAsync and then runs the command with
 * an optional transaction; the procedure and raw-SQL internals also turn exceptions into errors.
 * Procedure calls rename the caller's properties with a "p" prefix through ToPrefixedParameters,
 * and raw SQL passes parameters unchanged. An instance also holds its own Connection and
 * Transaction, which the caller opens, begins, commits or rolls back, and disposes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RALDAZA.Common.Core;
using RALDAZA.Common.Data.Bulk;
using Dapper;
using ErrorOr;
using Microsoft.Data.SqlClient;
using MySqlConnector;


namespace RALDAZA.Common.Data;


/// <summary>
/// Database Management Assistant
/// </summary>
public sealed class DBMA : IDisposable
{
    /// <summary>
    /// Prepended to each property name by ToPrefixedParameters and to each output parameter name,
    /// so a property Id is sent as pId and outVarName "Total" is read back from pTotal; the
    /// procedure's parameter names must carry this prefix to match.
    /// </summary>
    private const string PrefixVariable = "p";


    #region --Bulk--
    /// <summary>
    /// Gets a bulk provider for the connection, calls TryOpenAsync and runs the provider's insert.
    /// Without a caller transaction it begins its own, rolls back when the provider returns an
    /// error and commits otherwise, so inserts made in that transaction are undone on failure. An
    /// exception from the provider skips both calls, and the using declaration then disposes the
    /// uncommitted transaction. The public overloads always pass their own batchSize (default
    /// 1000), so the default of 100 applies only to callers that omit it.
    /// </summary>
    internal static async Task<ErrorOr<Success>> InternalBulkInsertAsync(IDbConnection connection, DataTable table, string tableName, int batchSize = 100,
        IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
    {
        var provider = BulkProviderFactory.GetProvider(connection);
        await connection.TryOpenAsync(cancellationToken);
        if (transaction == null)
        {
            // BeginTransaction comes after TryOpenAsync because an ADO.NET connection must be open
            // before a transaction can start on it.
            using var trans = connection.BeginTransaction();
            var result = await provider.BulkInsertAsync(connection, table, tableName, batchSize, trans, cancellationToken);
            if (result.IsError)
            {
                trans.Rollback();
                return result;
            }
            trans.Commit();
            return result;
        }
        // The caller owns this transaction, so the result is handed back untouched, error or not,
        // and commit or rollback is left to the caller.
        return await provider.BulkInsertAsync(connection, table, tableName, batchSize, transaction, cancellationToken);
    }

    /// <summary>
    /// Reuse connection, bulk insert rows, but not close connection
    /// </summary>
    public static async Task<ErrorOr<Success>> BulkInsertAsync(IDbConnection connection, DataTable table, string tableName, int batchSize = 1000,
        CancellationToken cancellationToken = default)
    {
        // Passes a null transaction, so the insert runs in a transaction begun and ended inside
        // InternalBulkInsertAsync; the caller's connection is not disposed here.
        return await InternalBulkInsertAsync(connection, table, tableName, batchSize, null, cancellationToken);
    }

    /// <summary>
    /// Create connection via connectionstring, bulk insert rows, then close connection
    /// </summary>
    public static async Task<ErrorOr<Success>> BulkInsertAsync(string connectionString, DataTable table, string tableName, int batchSize = 1000,
        CancellationToken cancellationToken = default)
    {
        // The using declaration disposes the new connection once the awaited insert finishes,
        // whether it succeeded, returned an error or threw.
        using var connection = GetDbConnection(connectionString);
        return await InternalBulkInsertAsync(connection, table, tableName, batchSize, null, cancellationToken);
    }

    /// <summary>
    /// Create connection via default connectionstring, bulk insert rows, then close connection
    /// </summary>
    public static async Task<ErrorOr<Success>> BulkInsertAsync(DataTable table, string tableName, int batchSize = 1000,
        CancellationToken cancellationToken = default)
    {
        // Needs the static ConnectionString to be set first; GetDbConnection calls StartsWith on
        // it, so a null value throws NullReferenceException before any work begins.
        using var connection = GetDbConnection(ConnectionString);
        return await InternalBulkInsertAsync(connection, table, tableName, batchSize, null, cancellationToken);
    }

    /// <summary>
    /// ConnectionExtensions.ToDataTable builds the table from the entities before the internal call
    /// starts, so the conversion runs before TryOpenAsync.
    /// </summary>
    public static async Task<ErrorOr<Success>> BulkInsertAsync<T>(IDbConnection connection, IEnumerable<T> entities, string tableName, int batchSize = 1000,
        CancellationToken cancellationToken = default)
    {
        return await InternalBulkInsertAsync(connection, ConnectionExtensions.ToDataTable(entities), tableName, batchSize, null, cancellationToken);
    }

    /// <summary>
    /// GetDbConnection runs first; the entities are converted only when the arguments of the
    /// internal call are evaluated.
    /// </summary>
    public static async Task<ErrorOr<Success>> BulkInsertAsync<T>(string connectionString, IEnumerable<T> entities, string tableName, int batchSize = 1000,
        CancellationToken cancellationToken = default)
    {
        using var connection = GetDbConnection(connectionString);
        return await InternalBulkInsertAsync(connection, ConnectionExtensions.ToDataTable(entities), tableName, batchSize, null, cancellationToken);
    }

    /// <summary>
    /// Same as the overload above, but the connection comes from the static ConnectionString.
    /// </summary>
    public static async Task<ErrorOr<Success>> BulkInsertAsync<T>(IEnumerable<T> entities, string tableName, int batchSize = 1000,
        CancellationToken cancellationToken = default)
    {
        using var connection = GetDbConnection(ConnectionString);
        return await InternalBulkInsertAsync(connection, ConnectionExtensions.ToDataTable(entities), tableName, batchSize, null, cancellationToken);
    }


    /// <summary>
    /// Follows the same transaction pattern as InternalBulkInsertAsync, with the provider's merge
    /// in place of the insert. A transaction begun here is committed only when the merge result is
    /// not an error, and one passed in by the caller is neither committed nor rolled back.
    /// </summary>
    internal static async Task<ErrorOr<Success>> InternalBulkMergeAsync(IDbConnection connection, DataTable table, string tableName, int batchSize = 100,
        IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
    {
        var provider = BulkProviderFactory.GetProvider(connection);
        await connection.TryOpenAsync(cancellationToken);
        if (transaction == null)
        {
            // Opened before this line by TryOpenAsync; the transaction lives only for this method
            // and is disposed at the end of the block.
            using var trans = connection.BeginTransaction();
            var result = await provider.BulkMergeAsync(connection, table, tableName, batchSize, trans, cancellationToken);
            if (result.IsError)
            {
                trans.Rollback();
                return result;
            }
            trans.Commit();
            return result;
        }
        // The caller's transaction is used as given; ending it is the caller's job.
        return await provider.BulkMergeAsync(connection, table, tableName, batchSize, transaction, cancellationToken);
    }

    /// <summary>
    /// Reuse connection, bulk merge rows, but not close connection
    /// </summary>
    public static async Task<ErrorOr<Success>> BulkMergeAsync(IDbConnection connection, DataTable table, string tableName, int batchSize = 1000,
        CancellationToken cancellationToken = default)
    {
        // Reuses the caller's connection and always lets the internal method begin and end its own
        // transaction.
        return await InternalBulkMergeAsync(connection, table, tableName, batchSize, null, cancellationToken);
    }

    /// <summary>
    /// Create connection via connectionstring, bulk merge rows, then close connection
    /// </summary>
    public static async Task<ErrorOr<Success>> BulkMergeAsync(string connectionString, DataTable table, string tableName, int batchSize = 1000,
        CancellationToken cancellationToken = default)
    {
        // The connection built here is disposed when the awaited merge completes.
        using var connection = GetDbConnection(connectionString);
        return await InternalBulkMergeAsync(connection, table, tableName, batchSize, null, cancellationToken);
    }

    /// <summary>
    /// Create connection via default connectionstring, bulk merge rows, then close connection
    /// </summary>
    public static async Task<ErrorOr<Success>> BulkMergeAsync(DataTable table, string tableName, int batchSize = 1000,
        CancellationToken cancellationToken = default)
    {
        // Uses the static ConnectionString, which must already hold a value.
        using var connection = GetDbConnection(ConnectionString);
        return await InternalBulkMergeAsync(connection, table, tableName, batchSize, null, cancellationToken);
    }

    /// <summary>
    /// The entities are turned into a DataTable by ConnectionExtensions.ToDataTable before being
    /// merged on the caller's connection.
    /// </summary>
    public static async Task<ErrorOr<Success>> BulkMergeAsync<T>(IDbConnection connection, IEnumerable<T> entities, string tableName, int batchSize = 1000,
        CancellationToken cancellationToken = default)
    {
        return await InternalBulkMergeAsync(connection, ConnectionExtensions.ToDataTable(entities), tableName, batchSize, null, cancellationToken);
    }

    /// <summary>
    /// Builds and later disposes its own connection from the given string, converting the entities
    /// as the internal call's argument.
    /// </summary>
    public static async Task<ErrorOr<Success>> BulkMergeAsync<T>(string connectionString, IEnumerable<T> entities, string tableName, int batchSize = 1000,
        CancellationToken cancellationToken = default)
    {
        using var connection = GetDbConnection(connectionString);
        return await InternalBulkMergeAsync(connection, ConnectionExtensions.ToDataTable(entities), tableName, batchSize, null, cancellationToken);
    }

    /// <summary>
    /// Combines the default ConnectionString with the entity-to-DataTable conversion.
    /// </summary>
    public static async Task<ErrorOr<Success>> BulkMergeAsync<T>(IEnumerable<T> entities, string tableName, int batchSize = 1000,
        CancellationToken cancellationToken = default)
    {
        using var connection = GetDbConnection(ConnectionString);
        return await InternalBulkMergeAsync(connection, ConnectionExtensions.ToDataTable(entities), tableName, batchSize, null, cancellationToken);
    }


    /// <summary>
    /// keyColumns is handed straight to the provider's delete along with the rows, and this method
    /// does not inspect it. The transaction handling matches insert and merge: a transaction begun
    /// here is committed only when the provider's result is not an error.
    /// </summary>
    internal static async Task<ErrorOr<Success>> InternalBulkDeleteAsync(IDbConnection connection, DataTable table, string tableName, List<string> keyColumns,
        int batchSize = 100, IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
    {
        var provider = BulkProviderFactory.GetProvider(connection);
        await connection.TryOpenAsync(cancellationToken);
        if (transaction == null)
        {
            // Started after TryOpenAsync so that the connection is open when the transaction
            // begins.
            using var trans = connection.BeginTransaction();
            var result = await provider.BulkDeleteAsync(connection, table, tableName, keyColumns, batchSize, trans, cancellationToken);
            if (result.IsError)
            {
                trans.Rollback();
                return result;
            }
            trans.Commit();
            return result;
        }
        // Deletes under the caller's transaction without committing or rolling back.
        return await provider.BulkDeleteAsync(connection, table, tableName, keyColumns, batchSize, transaction, cancellationToken);
    }

    /// <summary>
    /// Reuse connection, bulk delete rows by key columns, but not close connection
    /// </summary>
    public static async Task<ErrorOr<Success>> BulkDeleteAsync(IDbConnection connection, DataTable table, string tableName, List<string> keyColumns,
        int batchSize = 1000, CancellationToken cancellationToken = default)
    {
        // The same keyColumns list is forwarded unchanged; the caller's connection stays
        // undisposed.
        return await InternalBulkDeleteAsync(connection, table, tableName, keyColumns, batchSize, null, cancellationToken);
    }

    /// <summary>
    /// Create connection via connectionstring, bulk delete rows by key columns, then close connection
    /// </summary>
    public static async Task<ErrorOr<Success>> BulkDeleteAsync(string connectionString, DataTable table, string tableName, List<string> keyColumns,
        int batchSize = 1000, CancellationToken cancellationToken = default)
    {
        // The connection created from connectionString is disposed after the delete completes.
        using var connection = GetDbConnection(connectionString);
        return await InternalBulkDeleteAsync(connection, table, tableName, keyColumns, batchSize, null, cancellationToken);
    }

    /// <summary>
    /// Create connection via default connectionstring, bulk delete rows by key columns, then close connection
    /// </summary>
    public static async Task<ErrorOr<Success>> BulkDeleteAsync(DataTable table, string tableName, List<string> keyColumns,
        int batchSize = 1000, CancellationToken cancellationToken = default)
    {
        // Depends on the static ConnectionString being set before the call.
        using var connection = GetDbConnection(ConnectionString);
        return await InternalBulkDeleteAsync(connection, table, tableName, keyColumns, batchSize, null, cancellationToken);
    }

    /// <summary>
    /// The entity list is converted with ConnectionExtensions.ToDataTable, and keyColumns must then
    /// name columns produced by that conversion.
    /// </summary>
    public static async Task<ErrorOr<Success>> BulkDeleteAsync<T>(IDbConnection connection, IEnumerable<T> entities, string tableName, List<string> keyColumns,
        int batchSize = 1000, CancellationToken cancellationToken = default)
    {
        return await InternalBulkDeleteAsync(connection, ConnectionExtensions.ToDataTable(entities), tableName, keyColumns, batchSize, null, cancellationToken);
    }

    /// <summary>
    /// Creates its own connection, converts the entities and deletes by keyColumns.
    /// </summary>
    public static async Task<ErrorOr<Success>> BulkDeleteAsync<T>(string connectionString, IEnumerable<T> entities, string tableName, List<string> keyColumns,
        int batchSize = 1000, CancellationToken cancellationToken = default)
    {
        using var connection = GetDbConnection(connectionString);
        return await InternalBulkDeleteAsync(connection, ConnectionExtensions.ToDataTable(entities), tableName, keyColumns, batchSize, null, cancellationToken);
    }

    /// <summary>
    /// Uses the default ConnectionString for the connection and converts the entities the same way
    /// as the other generic overloads.
    /// </summary>
    public static async Task<ErrorOr<Success>> BulkDeleteAsync<T>(IEnumerable<T> entities, string tableName, List<string> keyColumns,
        int batchSize = 1000, CancellationToken cancellationToken = default)
    {
        using var connection = GetDbConnection(ConnectionString);
        return await InternalBulkDeleteAsync(connection, ConnectionExtensions.ToDataTable(entities), tableName, keyColumns, batchSize, null, cancellationToken);
    }
    #endregion



    #region --Connection / Transaction--
    /// <summary>
    /// Default connectionstring, prefix "[SQL]" or "[MYSQL]" selects the provider
    /// </summary>
    public static string ConnectionString { get; set; } = null!;

    /// <summary>
    /// Set by the constructors; Open, OpenAsync and EnsureConnectionOpenAsync rebuild it when it is
    /// null, and Dispose sets it to null.
    /// </summary>
    public IDbConnection? Connection { get; private set; }

    /// <summary>
    /// Set by Begin and BeginAsync and cleared by commit, rollback or Dispose; each call to Begin
    /// or BeginAsync assigns a new transaction.
    /// </summary>
    public IDbTransaction? Transaction { get; private set; }


    /// <summary>
    /// Reads the static ConnectionString once at construction, so later changes do not touch this
    /// instance's connection; a new connection starts closed and is opened by Open, OpenAsync or a
    /// Begin call.
    /// </summary>
    public DBMA()
    {
        Connection = GetDbConnection(ConnectionString);
    }

    /// <summary>
    /// The given string may carry a "[SQL]" or "[MYSQL]" tag, which GetDbConnection uses to pick
    /// the client.
    /// </summary>
    public DBMA(string connectionString)
    {
        Connection = GetDbConnection(connectionString);
    }

    /// <summary>
    /// Stores the caller's connection as is; Dispose later closes and disposes it, so the instance
    /// takes ownership.
    /// </summary>
    public DBMA(IDbConnection connection)
    {
        Connection = connection;
    }


    /// <summary>
    /// "[SQL]..." creates a SQL Server connection, "[MYSQL]..." a MySQL connection, anything else SQL Server
    /// </summary>
    public static IDbConnection GetDbConnection(string connectionString)
    {
        // Matching ignores case, so "[MySql]Server=db;" gives a MySqlConnection for "Server=db;".
        // The order of the checks does not matter because a "[MYSQL]" string never starts with
        // "[SQL]".
        if (connectionString.StartsWith("[SQL]", StringComparison.OrdinalIgnoreCase))
        {
            // Strips the five-character tag, so "[SQL]Server=.;Database=X" becomes
            // "Server=.;Database=X".
            return new SqlConnection(connectionString.Substring("[SQL]".Length));
        }
        if (connectionString.StartsWith("[MYSQL]", StringComparison.OrdinalIgnoreCase))
        {
            return new MySqlConnection(connectionString.Substring("[MYSQL]".Length));
        }
        // An untagged string goes whole to SqlConnection, so a MySQL string without the tag is
        // handed to the SQL Server client.
        return new SqlConnection(connectionString);
    }


    /// <summary>
    /// Turns an object's properties into Dapper parameters whose names carry the prefix; the
    /// procedure helpers use it, and the raw-SQL helpers pass their parameters as given.
    /// </summary>
    private static DynamicParameters ToPrefixedParameters(object? obj, string prefix = PrefixVariable)
    {
        var dynParams = new DynamicParameters();
        // A null argument gives an empty parameter set, which suits procedures that take no
        // arguments.
        if (obj == null)
            return dynParams;

        // GetProperties reads the public properties of the runtime type, so new { Id = 7, Name =
        // "a" } yields pId = 7 and pName = "a"; fields are not read, and the argument is treated
        // as a plain object.
        foreach (var property in obj.GetType().GetProperties())
        {
            dynParams.Add(prefix + property.Name, property.GetValue(obj));
        }
        return dynParams;
    }


    /// <summary>
    /// Makes sure Connection exists and is open before work that needs it, building it from
    /// ConnectionString when it is missing.
    /// </summary>
    public async Task EnsureConnectionOpenAsync(CancellationToken cancellationToken = default)
    {
        // A null Connection, as after Dispose, is rebuilt from the static ConnectionString; a
        // null, empty or blank ConnectionString throws InvalidOperationException instead.
        if (Connection == null)
        {
            if (string.IsNullOrWhiteSpace(ConnectionString))
                throw new InvalidOperationException("No active connection. Please set Connection or ConnectionString first.");
            Connection = GetDbConnection(ConnectionString);
        }

        // Any state other than Open leads to an open call; an open connection is left alone.
        if (Connection.State != ConnectionState.Open)
        {
            // A DbConnection gets the asynchronous open with the token, while other IDbConnection
            // types only offer the blocking Open.
            if (Connection is DbConnection dbConnection)
                await dbConnection.OpenAsync(cancellationToken);
            else
                Connection.Open();
        }
    }

    /// <summary>
    /// Works only with a DbConnection: a null Connection or another IDbConnection type throws
    /// InvalidOperationException, and unlike Open this method does not rebuild a null Connection
    /// from ConnectionString.
    /// </summary>
    public async Task BeginAsync(IsolationLevel isolation = IsolationLevel.ReadCommitted, CancellationToken cancellationToken = default)
    {
        if (Connection is DbConnection conn)
        {
            if (conn.State != ConnectionState.Open)
                await conn.OpenAsync(cancellationToken);
            // The new transaction is stored in Transaction, where CommitAsync, RollBackAsync,
            // Commit, RollBack or Dispose end it; the isolation level defaults to ReadCommitted.
            Transaction = await conn.BeginTransactionAsync(isolation, cancellationToken);
        }
        else
        {
            throw new InvalidOperationException("Async operations require a DbConnection or an already-open IDbConnection");
        }
    }

    /// <summary>
    /// Synchronous counterpart that accepts any IDbConnection, opening it first if needed, but
    /// throws on a null Connection rather than rebuilding it.
    /// </summary>
    public void Begin(IsolationLevel isolation = IsolationLevel.ReadCommitted)
    {
        if (Connection == null)
            throw new InvalidOperationException("Connection is null.");
        if (Connection.State != ConnectionState.Open)
            Connection.Open();
        Transaction = Connection.BeginTransaction(isolation);
    }

    /// <summary>
    /// Acts only when Transaction is a DbTransaction; with no transaction, or one of another
    /// IDbTransaction type, nothing happens and Transaction keeps its value.
    /// </summary>
    public async Task CommitAsync(CancellationToken cancellationToken = default)
    {
        if (Transaction is DbTransaction trans)
        {
            // If the commit throws, disposal and clearing are skipped and Transaction still refers
            // to it, so RollBackAsync or Dispose can still release it.
            await trans.CommitAsync(cancellationToken);
            await trans.DisposeAsync();
            // Clearing the reference after disposal lets a later Begin or BeginAsync start a new
            // transaction on the same connection.
            Transaction = null;
        }
    }

    /// <summary>
    /// Accepts any IDbTransaction and does nothing when none is held; if Commit throws, the
    /// reference stays in place for RollBack or Dispose.
    /// </summary>
    public void Commit()
    {
        Transaction?.Commit();
        Transaction?.Dispose();
        Transaction = null;
    }

    /// <summary>
    /// Mirrors CommitAsync: only a DbTransaction is rolled back, disposed and cleared, and any
    /// other value is left untouched.
    /// </summary>
    public async Task RollBackAsync(CancellationToken cancellationToken = default)
    {
        if (Transaction is DbTransaction trans)
        {
            await trans.RollbackAsync(cancellationToken);
            await trans.DisposeAsync();
            Transaction = null;
        }
    }

    /// <summary>
    /// Rolls back, disposes and clears any held IDbTransaction; with none held the null-conditional
    /// calls do nothing.
    /// </summary>
    public void RollBack()
    {
        Transaction?.Rollback();
        Transaction?.Dispose();
        Transaction = null;
    }

    /// <summary>
    /// Not async: the rebuild and the blank-string check run on the caller's thread and throw
    /// directly, while the DbConnection's OpenAsync task is returned as is, so its failure appears
    /// when the caller awaits it.
    /// </summary>
    public Task OpenAsync(CancellationToken cancellationToken = default)
    {
        if (Connection == null)
        {
            if (string.IsNullOrWhiteSpace(ConnectionString))
                throw new InvalidOperationException("No active connection. Please set Connection or ConnectionString first.");
            Connection = GetDbConnection(ConnectionString);
        }

        // An already open connection returns a completed task without touching the provider.
        if (Connection.State == ConnectionState.Open)
            return Task.CompletedTask;

        if (Connection is DbConnection dbConnection)
            return dbConnection.OpenAsync(cancellationToken);

        // Other IDbConnection types block here, and the method still returns a completed task.
        Connection.Open();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Blocking version of OpenAsync with the same rebuild rule for a null Connection.
    /// </summary>
    public void Open()
    {
        if (Connection == null)
        {
            if (string.IsNullOrWhiteSpace(ConnectionString))
                throw new InvalidOperationException("No active connection. Please set Connection or ConnectionString first.");
            Connection = GetDbConnection(ConnectionString);
        }

        if (Connection.State != ConnectionState.Open)
            Connection.Open();
    }

    /// <summary>
    /// Only a DbConnection that is not already closed gets the asynchronous close; other
    /// IDbConnection types stay open, and Close handles them instead.
    /// </summary>
    public Task CloseAsync()
    {
        if (Connection is DbConnection dbConnection && dbConnection.State != ConnectionState.Closed)
            return dbConnection.CloseAsync();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The instance keeps the closed Connection, so Open or OpenAsync can reopen it later.
    /// </summary>
    public void Close()
    {
        if (Connection != null && Connection.State != ConnectionState.Closed)
            Connection.Close();
    }

    /// <summary>
    /// Ends the transaction first and then closes and disposes the connection, since the
    /// transaction runs on that connection. Clearing both references makes a second Dispose do
    /// nothing, and a later Open builds a new connection from ConnectionString. A connection passed
    /// to the constructor is disposed here too.
    /// </summary>
    public void Dispose()
    {
        Transaction?.Dispose();
        Transaction = null;
        if (Connection != null && Connection.State != ConnectionState.Closed)
            Connection.Close();
        Connection?.Dispose();
        Connection = null;
    }
    #endregion




    #region --ExecStore Async--
    /// <summary>
    /// Runs storeName as a stored procedure with prefixed parameters and discards the affected-row
    /// count. Any exception, including one from TryOpenAsync, is caught and turned into an error
    /// through ToError, with a message naming the procedure, so nothing is thrown to the caller.
    /// </summary>
    internal static async Task<ErrorOr<Success>> InternalExecStoreAsync(IDbConnection connection, string storeName, object? parameters = null,
        IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
    {
        try
        {
            await connection.TryOpenAsync(cancellationToken);
            await connection.ExecuteAsync(storeName, ToPrefixedParameters(parameters), transaction, commandType: CommandType.StoredProcedure);
            return Result.Success;
        }
        catch (Exception ex)
        {
            return ex.ToError("ExecStoreAsync Failure:" + storeName);
        }
    }


    /// <summary>
    /// Adds an output parameter and reads it back with Get&lt;TOut&gt; once the procedure has run.
    /// A value that cannot be returned as TOut makes Get throw inside the try, so it comes back as
    /// an error like any other failure.
    /// </summary>
    internal static async Task<ErrorOr<TOut>> InternalExecStoreAsync<TOut>(IDbConnection connection, string storeName, string outVarName, object? parameters = null,
        IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var dynParams = ToPrefixedParameters(parameters);
            // Names the output parameter from the prefix, so outVarName "NewId" becomes pNewId;
            // DbType.Object leaves the value's type open.
            dynParams.Add(PrefixVariable + outVarName, dbType: DbType.Object, direction: ParameterDirection.Output);
            await connection.TryOpenAsync(cancellationToken);
            await connection.ExecuteAsync(storeName, dynParams, transaction, commandType: CommandType.StoredProcedure);
            // Read only after ExecuteAsync has completed, when the provider has filled in the
            // output value.
            return dynParams.Get<TOut>(PrefixVariable + outVarName);
        }
        catch (Exception ex)
        {
            return ex.ToError("ExecStoreWithOutputAsync Failure:" + storeName);
        }

    }


    /// <summary>
    /// Create connection via connectionstring, invoke store dalegate, then close connection
    /// <br /><br />
    /// </summary>
    /// <returns>Success(empty struct) or Error</returns>
    public static async Task<ErrorOr<Success>> ExecStoreAsync(string storeName, object? parameters = null, CancellationToken cancellationToken = default)
    {
        // Two string arguments bind to the overload that takes a connection string, because C#
        // prefers string over object for the second argument; to reach this overload, pass
        // parameters as an object that is not a string.
        using var connection = GetDbConnection(ConnectionString);
        return await InternalExecStoreAsync(connection, storeName, parameters, null, cancellationToken);
    }


    /// <summary>
    /// Create connection via connectionstring, invoke store dalegate, then close connection
    /// <br /><br />
    /// </summary>
    /// <param name="connectionString">override default connection</param>
    /// <returns>Success(empty struct) or Error</returns>
    public static async Task<ErrorOr<Success>> ExecStoreAsync(string connectionString, string storeName, object? parameters = null, CancellationToken cancellationToken = default)
    {
        // connectionString may carry the "[SQL]" or "[MYSQL]" tag, and the connection built from
        // it is disposed after the call.
        using var connection = GetDbConnection(connectionString);
        return await InternalExecStoreAsync(connection, storeName, parameters, null, cancellationToken);
    }

    /// <summary>
    /// Reuse connection, invoke store, but not close connection
    /// <br /><br />
    /// </summary>
    /// <returns>Success(empty struct) or Error</returns>
    public static async Task<ErrorOr<Success>> ExecStoreAsync(IDbConnection connection, string storeName, object? parameters = null, CancellationToken cancellationToken = default)
    {
        // Reuses the caller's connection and never disposes it; TryOpenAsync is still called
        // inside.
        return await InternalExecStoreAsync(connection, storeName, parameters, null, cancellationToken);
    }

    /// <summary>
    /// Create connection via connectionstring and invoke store, then close connection
    /// <br /><br />
    /// </summary>
    /// <param name="connectionString">override default connection</param>
    /// <param name="outVarName">output parameter name, without the "p" prefix</param>
    /// <returns>TOut or Error</returns>
    public static async Task<ErrorOr<TOut>> ExecStoreAsync<TOut>(string connectionString, string storeName, string outVarName, object? parameters = null,
        CancellationToken cancellationToken = default)
    {
        // With three string arguments C# picks this overload over the (storeName, outVarName,
        // parameters) one, so the first string is read as the connection string.
        using var connection = GetDbConnection(connectionString);
        return await InternalExecStoreAsync<TOut>(connection, storeName, outVarName, parameters, null, cancellationToken);
    }

    /// <summary>
    /// Create connection via connectionstring and invoke store, then close connection
    /// <br /><br />
    /// </summary>
    /// <param name="outVarName">output parameter name, without the "p" prefix</param>
    /// <returns>TOut or Error</returns>
    public static async Task<ErrorOr<TOut>> ExecStoreAsync<TOut>(string storeName, string outVarName, object? parameters = null, CancellationToken cancellationToken = default)
    {
        // Uses the static ConnectionString; outVarName is given without the prefix, which
        // InternalExecStoreAsync adds.
        using var connection = GetDbConnection(ConnectionString);
        return await InternalExecStoreAsync<TOut>(connection, storeName, outVarName, parameters, null, cancellationToken);
    }


    /// <summary>
    /// Reuse connection and invoke store delaget, but not close connection
    /// <br /><br />
    /// </summary>
    /// <returns>TOut or Error</returns>
    public static async Task<ErrorOr<TOut>> ExecStoreAsync<TOut>(IDbConnection connection, string storeName, string outVarName, object? parameters = null, CancellationToken cancellationToken = default)
    {
        // Output parameter variant on the caller's connection, with a null transaction.
        return await InternalExecStoreAsync<TOut>(connection, storeName, outVarName, parameters, null, cancellationToken);
    }
    #endregion



    #region --ExecStoreDataTable--
    /// <summary>
    /// Loads the procedure's result into a DataTable with DataTable.Load, which reads the first
    /// result set. Columns come from the reader's schema, so an empty result gives a table that has
    /// columns but no rows.
    /// </summary>
    internal static async Task<ErrorOr<DataTable>> InternalExecStoreDataTableAsync(IDbConnection connection, string storeName,
        object? param = null, IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
    {
        try
        {
            await connection.TryOpenAsync(cancellationToken);
            // The reader is disposed when the try block ends, after the table has been filled.
            using var reader = await connection.ExecuteReaderAsync(storeName, ToPrefixedParameters(param), transaction, commandType: CommandType.StoredProcedure);
            var dt = new DataTable();
            dt.Load(reader);
            return dt;
        }
        catch (Exception ex)
        {
            return ex.ToError("ExecStoreDataTableAsync Failure:" + storeName);
        }

    }


    /// <summary>
    /// Combines the DataTable load with an output parameter and returns both as a ResultWithOutput;
    /// any failure, including reading the output value, comes back as an error that names the
    /// procedure.
    /// </summary>
    internal static async Task<ErrorOr<ResultWithOutput<DataTable, TOut>>> InternalExecStoreDataTableAsync<TOut>(IDbConnection connection, string storeName,
        string outVarName, object? parameters = null, IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var dynParams = ToPrefixedParameters(parameters);
            // Output parameter named with the prefix, for example outVarName "Count" becomes
            // pCount.
            dynParams.Add(PrefixVariable + outVarName, dbType: DbType.Object, direction: ParameterDirection.Output);
            await connection.TryOpenAsync(cancellationToken);
            using var reader = await connection.ExecuteReaderAsync(storeName, dynParams, transaction, commandType: CommandType.StoredProcedure);
            var dt = new DataTable();
            dt.Load(reader);
            // The output value is read after Load and while the reader is still open, since the
            // using declaration disposes the reader only at the end of the try block.
            var res = dynParams.Get<TOut>(PrefixVariable + outVarName);
            return new ResultWithOutput<DataTable, TOut>(dt, res);
        }
        catch (Exception ex)
        {
            return ex.ToError("ExecStoreDataTableWithOutputAsync Failure:" + storeName);
        }

    }


    /// <summary>
    /// Create connection via connectionstring, invoke store dalegate, then close connection
    /// <br /><br />
    /// </summary>
    /// <returns>DataTable or Error</returns>
    public static async Task<ErrorOr<DataTable>> ExecStoreDataTableAsync(string storeName, object? parameters = null,
        CancellationToken cancellationToken = default)
    {
        // Uses the static ConnectionString; with two string arguments C# binds the
        // connection-string overload below instead.
        using var connection = GetDbConnection(ConnectionString);
        return await InternalExecStoreDataTableAsync(connection, storeName, parameters, null, cancellationToken);
    }


    /// <summary>
    /// Create connection via connectionstring, invoke store dalegate, then close connection
    /// <br /><br />
    /// </summary>
    /// <param name="connectionString">override default connection</param>
    /// <returns>DataTable or Error</returns>
    public static async Task<ErrorOr<DataTable>> ExecStoreDataTableAsync(string connectionString, string storeName, object? parameters = null,
        CancellationToken cancellationToken = default)
    {
        // The connection created here is disposed after the table has been loaded.
        using var connection = GetDbConnection(connectionString);
        return await InternalExecStoreDataTableAsync(connection, storeName, parameters, null, cancellationToken);
    }

    /// <summary>
    /// Reuse connection, invoke store, but not close connection
    /// <br /><br />
    /// </summary>
    /// <returns>DataTable or Error</returns>
    public static async Task<ErrorOr<DataTable>> ExecStoreDataTableAsync(IDbConnection connection, string storeName, object? parameters = null,
        CancellationToken cancellationToken = default)
    {
        // Reuses the caller's connection and leaves it undisposed.
        return await InternalExecStoreDataTableAsync(connection, storeName, parameters, null, cancellationToken);
    }

    /// <summary>
    /// Create connection via connectionstring and invoke store, then close connection
    /// <br /><br />
    /// </summary>
    /// <param name="connectionString">override default connection</param>
    /// <param name="outVarName">output parameter name, without the "p" prefix</param>
    /// <returns>ResultWithOutput&lt;DataTable, TOut&gt; or Error</returns>
    public static async Task<ErrorOr<ResultWithOutput<DataTable, TOut>>> ExecStoreDataTableAsync<TOut>(string connectionString, string storeName, string outVarName, object? parameters = null,
        CancellationToken cancellationToken = default)
    {
        // With three string arguments this overload wins over the one without a connection string,
        // so the first string is read as the connection string.
        using var connection = GetDbConnection(connectionString);
        return await InternalExecStoreDataTableAsync<TOut>(connection, storeName, outVarName, parameters, null, cancellationToken);
    }

    /// <summary>
    /// Create connection via connectionstring and invoke store, then close connection
    /// <br /><br />
    /// </summary>
    /// <param name="outVarName">output parameter name, without the "p" prefix</param>
    /// <returns>ResultWithOutput&lt;DataTable, TOut&gt; or Error</returns>
    public static async Task<ErrorOr<ResultWithOutput<DataTable, TOut>>> ExecStoreDataTableAsync<TOut>(string storeName, string outVarName, object? parameters = null,
        CancellationToken cancellationToken = default)
    {
        // Uses the static ConnectionString; the "p" prefix is added to outVarName inside
        // InternalExecStoreDataTableAsync.
        using var connection = GetDbConnection(ConnectionString);
        return await InternalExecStoreDataTableAsync<TOut>(connection, storeName, outVarName, parameters, null, cancellationToken);
    }


    /// <summary>
    /// Reuse connection, invoke store, but not close connection
    /// <br /><br />
    /// </summary>
    /// <returns>ResultWithOutput&lt;DataTable, TOut&gt; or Error</returns>
    public static async Task<ErrorOr<ResultWithOutput<DataTable, TOut>>> ExecStoreDataTableAsync<TOut>(IDbConnection connection, string storeName, string outVarName, object? parameters = null,
        CancellationToken cancellationToken = default)
    {
        // Output variant of the DataTable call on the caller's connection.
        return await InternalExecStoreDataTableAsync<TOut>(connection, storeName, outVarName, parameters, null, cancellationToken);
    }
    #endregion



    #region --GetList--
    /// <summary>
    /// Dapper's QueryAsync buffers rows by default, so the returned sequence is fully read before
    /// ToList copies it; an empty result gives an empty list, not an error.
    /// </summary>
    internal static async Task<ErrorOr<List<T>>> InternalGetListAsync<T>(IDbConnection connection, string storeName, object? parameters = null,
        IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
    {
        try
        {
            await connection.TryOpenAsync(cancellationToken);
            var result = await connection.QueryAsync<T>(storeName, ToPrefixedParameters(parameters), transaction, commandType: CommandType.StoredProcedure);
            return result.ToList();
        }
        catch (Exception ex)
        {
            return ex.ToError("GetListAsync Failure:" + storeName);
        }
    }

    /// <summary>
    /// Returns the mapped rows together with the output value; any failure, including reading the
    /// output value, becomes an error naming the procedure.
    /// </summary>
    internal static async Task<ErrorOr<ResultWithOutput<List<TResult>, TOut>>> InternalGetListAsync<TResult, TOut>(IDbConnection connection, string storeName,
        string outVarName, object? parameters = null, IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var dynParams = ToPrefixedParameters(parameters);
            dynParams.Add(PrefixVariable + outVarName, dbType: DbType.Object, direction: ParameterDirection.Output);
            await connection.TryOpenAsync(cancellationToken);
            var result = await connection.QueryAsync<TResult>(storeName, dynParams, transaction, commandType: CommandType.StoredProcedure);
            // Read after QueryAsync returns, when the rows have already been read because of
            // buffering.
            var res = dynParams.Get<TOut>(PrefixVariable + outVarName);
            return new ResultWithOutput<List<TResult>, TOut>(result.ToList(), res);
        }
        catch (Exception ex)
        {
            return ex.ToError("GetListWithOutputAsync Failure:" + storeName);
        }
    }


    /// <summary>
    /// Create connection via connectionstring, invoke store dalegate, then close connection
    /// <br /><br />
    /// </summary>
    /// <returns>List&lt;T&gt; or Error</returns>
    public static async Task<ErrorOr<List<T>>> GetListAsync<T>(string storeName, object? parameters = null, CancellationToken cancellationToken = default)
    {
        // Two string arguments bind to the connection-string overload below, because string
        // matches its storeName parameter better than object.
        using var connection = GetDbConnection(ConnectionString);
        return await InternalGetListAsync<T>(connection, storeName, parameters, null, cancellationToken);
    }


    /// <summary>
    /// Create connection via connectionstring, invoke store dalegate, then close connection
    /// <br /><br />
    /// </summary>
    /// <param name="connectionString">override default connection</param>
    /// <returns>List&lt;T&gt; or Error</returns>
    public static async Task<ErrorOr<List<T>>> GetListAsync<T>(string connectionString, string storeName, object? parameters = null,
        CancellationToken cancellationToken = default)
    {
        // connectionString may carry the provider tag, and its connection is disposed after the
        // list is built.
        using var connection = GetDbConnection(connectionString);
        return await InternalGetListAsync<T>(connection, storeName, parameters, null, cancellationToken);
    }

    /// <summary>
    /// Reuse connection, invoke store, but not close connection
    /// <br /><br />
    /// </summary>
    /// <returns>List&lt;T&gt; or Error</returns>
    public static async Task<ErrorOr<List<T>>> GetListAsync<T>(IDbConnection connection, string storeName, object? parameters = null, CancellationToken cancellationToken = default)
        where T : class
    {
        // Reuses the caller's connection; T is limited to reference types here.
        return await InternalGetListAsync<T>(connection, storeName, parameters, null, cancellationToken);
    }

    /// <summary>
    /// Create connection via connectionstring and invoke store, then close connection
    /// <br /><br />
    /// </summary>
    /// <param name="connectionString">override default connection</param>
    /// <param name="outVarName">output parameter name, without the "p" prefix</param>
    /// <returns>ResultWithOutput&lt;List&lt;TResult&gt;, TOut&gt; or Error</returns>
    public static async Task<ErrorOr<ResultWithOutput<List<TResult>, TOut>>> GetListAsync<TResult, TOut>(string connectionString, string storeName,
        string outVarName, object? parameters = null, CancellationToken cancellationToken = default)
    {
        // Three string arguments resolve to this overload, so the first string is taken as the
        // connection string.
        using var connection = GetDbConnection(connectionString);
        return await InternalGetListAsync<TResult, TOut>(connection, storeName, outVarName, parameters, null, cancellationToken);
    }

    /// <summary>
    /// Create connection via connectionstring and invoke store, then close connection
    /// <br /><br />
    /// </summary>
    /// <param name="outVarName">output parameter name, without the "p" prefix</param>
    /// <returns>ResultWithOutput&lt;List&lt;TResult&gt;, TOut&gt; or Error</returns>
    public static async Task<ErrorOr<ResultWithOutput<List<TResult>, TOut>>> GetListAsync<TResult, TOut>(string storeName,
        string outVarName, object? parameters = null, CancellationToken cancellationToken = default)
    {
        // Uses the static ConnectionString; the prefix for outVarName is added inside
        // InternalGetListAsync.
        using var connection = GetDbConnection(ConnectionString);
        return await InternalGetListAsync<TResult, TOut>(connection, storeName, outVarName, parameters, null, cancellationToken);
    }


    /// <summary>
    /// Reuse connection, invoke store, but not close connection
    /// <br /><br />
    /// </summary>
    /// <returns>ResultWithOutput&lt;List&lt;TResult&gt;, TOut&gt; or Error</returns>
    public static async Task<ErrorOr<ResultWithOutput<List<TResult>, TOut>>> GetListAsync<TResult, TOut>(IDbConnection connection, string storeName,
        string outVarName, object? parameters = null, CancellationToken cancellationToken = default)
    {
        // Output variant of the list query on the caller's connection.
        return await InternalGetListAsync<TResult, TOut>(connection, storeName, outVarName, parameters, null, cancellationToken);
    }
    #endregion



    #region --GetOne--
    /// <summary>
    /// QueryFirstOrDefaultAsync maps only the first row and gives null for T when there is none,
    /// and that value is what goes into the ErrorOr result.
    /// </summary>
    internal static async Task<ErrorOr<T>> InternalGetOneAsync<T>(IDbConnection connection, string storeName, object? parameters = null,
        IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
        where T : class
    {
        try
        {
            await connection.TryOpenAsync(cancellationToken);
            return await connection.QueryFirstOrDefaultAsync<T>(storeName, ToPrefixedParameters(parameters),
                transaction, commandType: CommandType.StoredProcedure);
        }
        catch (Exception ex)
        {
            return ex.ToError("GetOneAsync Failure:" + storeName);
        }

    }

    /// <summary>
    /// Reads the first row, or null when there is none, and the output value, and pairs them in a
    /// ResultWithOutput; any failure becomes an error naming the procedure.
    /// </summary>
    internal static async Task<ErrorOr<ResultWithOutput<TResult, TOut>>> InternalGetOneAsync<TResult, TOut>(IDbConnection connection, string storeName,
        string outVarName, object? parameters = null, IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
        where TResult : class
    {
        try
        {
            var dynParams = ToPrefixedParameters(parameters);
            dynParams.Add(PrefixVariable + outVarName, dbType: DbType.Object, direction: ParameterDirection.Output);
            await connection.TryOpenAsync(cancellationToken);
            var result = await connection.QueryFirstOrDefaultAsync<TResult>(storeName, dynParams, transaction, commandType: CommandType.StoredProcedure);
            // Read after QueryFirstOrDefaultAsync has returned, once the procedure has run.
            var res = dynParams.Get<TOut>(PrefixVariable + outVarName);
            return new ResultWithOutput<TResult, TOut>(result, res);

        }
        catch (Exception ex)
        {
            return ex.ToError("GetOneWithOutputAsync Failure:" + storeName);
        }
    }


    /// <summary>
    /// Create connection via connectionstring, invoke store dalegate, then close connection
    /// <br /><br />
    /// </summary>
    /// <param name="connectionString">override default connection</param>
    /// <returns>T or Error</returns>
    public static async Task<ErrorOr<T>> GetOneAsync<T>(string connectionString, string storeName, object? parameters = null,
       CancellationToken cancellationToken = default)
        where T : class
    {
        // The connection created from connectionString is disposed after the row is read.
        using var connection = GetDbConnection(connectionString);
        return await InternalGetOneAsync<T>(connection, storeName, parameters, null, cancellationToken);
    }


    /// <summary>
    /// Create connection via connectionstring, invoke store dalegate, then close connection
    /// <br /><br />
    /// </summary>
    /// <returns>T or Error</returns>
    public static async Task<ErrorOr<T>> GetOneAsync<T>(string storeName, object? param = null, CancellationToken cancellationToken = default)
        where T : class
    {
        // Two string arguments choose the connection-string overload above, so the parameters must
        // be a non-string object to reach this one.
        using var connection = GetDbConnection(ConnectionString);
        return await InternalGetOneAsync<T>(connection, storeName, param, null, cancellationToken);
    }

    /// <summary>
    /// Reuse connection, invoke store, but not close connection
    /// <br /><br />
    /// </summary>
    /// <returns>T or Error</returns>
    public static async Task<ErrorOr<T>> GetOneAsync<T>(IDbConnection connection, string storeName, object? param = null, CancellationToken cancellationToken = default)
        where T : class
    {
        // Reuses the caller's connection and leaves it undisposed.
        return await InternalGetOneAsync<T>(connection, storeName, param, null, cancellationToken);
    }

    /// <summary>
    /// Create connection via connectionstring and invoke store, then close connection
    /// <br /><br />
    /// </summary>
    /// <param name="connectionString">override default connection</param>
    /// <param name="outVarName">output parameter name, without the "p" prefix</param>
    /// <returns>ResultWithOutput&lt;TResult, TOut&gt; or Error</returns>
    public static async Task<ErrorOr<ResultWithOutput<TResult, TOut>>> GetOneAsync<TResult, TOut>(string connectionString, string storeName,
        string outVarName, object? parameters = null, CancellationToken cancellationToken = default)
       where TResult : class
    {
        // With three string arguments this overload is chosen, reading the first as the connection
        // string.
        using var connection = GetDbConnection(connectionString);
        return await InternalGetOneAsync<TResult, TOut>(connection, storeName, outVarName, parameters, null, cancellationToken);
    }

    /// <summary>
    /// Create connection via connectionstring and invoke store, then close connection
    /// <br /><br />
    /// </summary>
    /// <param name="outVarName">output parameter name, without the "p" prefix</param>
    /// <returns>ResultWithOutput&lt;TResult, TOut&gt; or Error</returns>
    public static async Task<ErrorOr<ResultWithOutput<TResult, TOut>>> GetOneAsync<TResult, TOut>(string storeName,
        string outVarName, object? parameters = null, CancellationToken cancellationToken = default)
        where TResult : class
    {
        // Uses the static ConnectionString; outVarName is prefixed inside InternalGetOneAsync.
        using var connection = GetDbConnection(ConnectionString);
        return await InternalGetOneAsync<TResult, TOut>(connection, storeName, outVarName, parameters, null, cancellationToken);
    }


    /// <summary>
    /// Reuse connection, invoke store, but not close connection
    /// <br /><br />
    /// </summary>
    /// <returns>ResultWithOutput&lt;TResult, TOut&gt; or Error</returns>
    public static async Task<ErrorOr<ResultWithOutput<TResult, TOut>>> GetOneAsync<TResult, TOut>(IDbConnection connection, string storeName,
        string outVarName, object? parameters = null, CancellationToken cancellationToken = default)
        where TResult : class
    {
        // Output variant on the caller's connection.
        return await InternalGetOneAsync<TResult, TOut>(connection, storeName, outVarName, parameters, null, cancellationToken);
    }
    #endregion


    #region --ExecScalar--
    /// <summary>
    /// ExecuteScalarAsync converts the first column of the first row to T and gives default(T) when
    /// there is no row; the null-forgiving operator only silences the compiler's nullability
    /// warning.
    /// </summary>
    internal static async Task<ErrorOr<T>> InternalExecStoreScalarAsync<T>(IDbConnection connection, string storeName, object? parameters = null,
        IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
    {
        try
        {
            await connection.TryOpenAsync(cancellationToken);
            var result = await connection.ExecuteScalarAsync<T>(storeName, ToPrefixedParameters(parameters), transaction, commandType: CommandType.StoredProcedure);
            return result!;
        }
        catch (Exception ex)
        {
            return ex.ToError("ExecStoreScalarAsync Failure:" + storeName);
        }
    }


    /// <summary>
    /// Create connection via connectionstring, invoke store dalegate, then close connection
    /// <br /><br />
    /// </summary>
    public static async Task<ErrorOr<T>> ExecStoreScalarAsync<T>(string storeName, object? param = null,
        CancellationToken cancellationToken = default)
    {
        // Two string arguments bind to the connection-string overload below instead of this one.
        using var connection = GetDbConnection(ConnectionString);
        return await InternalExecStoreScalarAsync<T>(connection, storeName, param, null, cancellationToken);
    }


    /// <summary>
    /// Create connection via connectionstring, invoke store dalegate, then close connection
    /// <br /><br />
    /// </summary>
    /// <param name="connectionString">override default connection</param>
    public static async Task<ErrorOr<T>> ExecStoreScalarAsync<T>(string connectionString, string storeName, object? param = null,
        CancellationToken cancellationToken = default)
    {
        // The connection is built from the given string and disposed after the scalar is read.
        using var connection = GetDbConnection(connectionString);
        return await InternalExecStoreScalarAsync<T>(connection, storeName, param, null, cancellationToken);
    }

    /// <summary>
    /// Reuse connection, invoke store, but not close connection
    /// <br /><br />
    /// </summary>
    public static async Task<ErrorOr<T>> ExecStoreScalarAsync<T>(IDbConnection connection, string storeName, object? param = null, CancellationToken cancellationToken = default)
    {
        // Reuses the caller's connection and leaves it undisposed.
        return await InternalExecStoreScalarAsync<T>(connection, storeName, param, null, cancellationToken);
    }
    #endregion



    #region --   ExecRawAsync / ExecRawDataTableAsync / ExecRawListAsync / ExecRawOneAsync / ExecRawScalarAsync --

    /// <summary>
    /// No command type is given, so Dapper sends sql as text. param goes to Dapper unchanged, with
    /// no "p" prefix, so its names must match the placeholders in sql.
    /// </summary>
    internal static async Task<ErrorOr<Success>> InternalExecRawAsync(IDbConnection connection, string sql, object? param = null,
        IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
    {
        try
        {
            await connection.TryOpenAsync(cancellationToken);
            await connection.ExecuteAsync(sql, param, transaction);
            return Result.Success;
        }
        catch (Exception ex)
        {
            // The error message embeds the full SQL text.
            return ex.ToError($"ExecRawAsync Failure: {sql}");
        }
    }

    /// <summary>
    /// Runs text SQL and loads the first result set into a DataTable; an empty result gives a table
    /// with columns and no rows.
    /// </summary>
    internal static async Task<ErrorOr<DataTable>> InternalExecRawDataTableAsync(IDbConnection connection, string sql, object? param = null,
        IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
    {
        try
        {
            await connection.TryOpenAsync(cancellationToken);
            using var reader = await connection.ExecuteReaderAsync(sql, param, transaction);
            var dt = new DataTable();
            dt.Load(reader);
            return dt;
        }
        catch (Exception ex)
        {
            return ex.ToError($"ExecRawDataTableAsync Failure: {sql}");
        }
    }

    /// <summary>
    /// Maps rows to T with buffered QueryAsync and copies them to a List; no rows gives an empty
    /// list.
    /// </summary>
    internal static async Task<ErrorOr<List<T>>> InternalExecRawListAsync<T>(IDbConnection connection, string sql, object? param = null,
        IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
    {
        try
        {
            await connection.TryOpenAsync(cancellationToken);
            var result = await connection.QueryAsync<T>(sql, param, transaction);
            return result.ToList();
        }
        catch (Exception ex)
        {
            return ex.ToError($"ExecRawListAsync Failure: {sql}");
        }
    }

    /// <summary>
    /// Maps the first row, or gives null for T when there is none; exceptions become errors that
    /// carry the SQL text.
    /// </summary>
    internal static async Task<ErrorOr<T>> InternalExecRawOneAsync<T>(IDbConnection connection, string sql, object? param = null,
        IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
        where T : class
    {
        try
        {
            await connection.TryOpenAsync(cancellationToken);
            return await connection.QueryFirstOrDefaultAsync<T>(sql, param, transaction);
        }
        catch (Exception ex)
        {
            return ex.ToError($"ExecRawOneAsync Failure: {sql}");
        }
    }


    /// <summary>
    /// Reads the first column of the first row, or default(T) when there is no row; exceptions
    /// become errors that quote the SQL.
    /// </summary>
    internal static async Task<ErrorOr<T>> InternalExecRawScalarAsync<T>(IDbConnection connection, string sql, object? param = null,
        IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
    {
        try
        {
            await connection.TryOpenAsync(cancellationToken);
            var result = await connection.ExecuteScalarAsync<T>(sql, param, transaction);
            return result!;
        }
        catch (Exception ex)
        {
            return ex.ToError($"ExecRawScalarAsync Failure: {sql}");
        }
    }


    /// <summary>
    /// Two string arguments bind to the connection-string overload below, so the second string is
    /// taken as the SQL and the first as the connection string.
    /// </summary>
    public static async Task<ErrorOr<Success>> ExecRawAsync(string sql, object? param = null, CancellationToken cancellationToken = default)
    {
        using var connection = GetDbConnection(ConnectionString);
        return await InternalExecRawAsync(connection, sql, param, null, cancellationToken);
    }

    public static async Task<ErrorOr<Success>> ExecRawAsync(string connectionString, string sql, object? param = null,
        CancellationToken cancellationToken = default)
    {
        // The connection is disposed once the statement has run.
        using var connection = GetDbConnection(connectionString);
        return await InternalExecRawAsync(connection, sql, param, null, cancellationToken);
    }

    public static async Task<ErrorOr<Success>> ExecRawAsync(IDbConnection connection, string sql, object? param = null,
        CancellationToken cancellationToken = default)
    {
        // The caller's connection is reused and not disposed.
        return await InternalExecRawAsync(connection, sql, param, null, cancellationToken);
    }


    public static async Task<ErrorOr<DataTable>> ExecRawDataTableAsync(string sql, object? param = null, CancellationToken cancellationToken = default)
    {
        // Uses the static ConnectionString; the same two-string binding rule sends (a, b) to the
        // overload below.
        using var connection = GetDbConnection(ConnectionString);
        return await InternalExecRawDataTableAsync(connection, sql, param, null, cancellationToken);
    }

    public static async Task<ErrorOr<DataTable>> ExecRawDataTableAsync(string connectionString, string sql, object? param = null,
        CancellationToken cancellationToken = default)
    {
        // Builds a connection from the string and disposes it after loading the table.
        using var connection = GetDbConnection(connectionString);
        return await InternalExecRawDataTableAsync(connection, sql, param, null, cancellationToken);
    }

    public static async Task<ErrorOr<DataTable>> ExecRawDataTableAsync(IDbConnection connection, string sql, object? param = null,
        CancellationToken cancellationToken = default)
    {
        // Loads the table over the caller's connection, which stays undisposed.
        return await InternalExecRawDataTableAsync(connection, sql, param, null, cancellationToken);
    }


    public static async Task<ErrorOr<List<T>>> ExecRawListAsync<T>(string sql, object? param = null, CancellationToken cancellationToken = default)
    {
        // Two string arguments bind to the connection-string overload below instead.
        using var connection = GetDbConnection(ConnectionString);
        return await InternalExecRawListAsync<T>(connection, sql, param, null, cancellationToken);
    }

    public static async Task<ErrorOr<List<T>>> ExecRawListAsync<T>(string connectionString, string sql, object? param = null,
        CancellationToken cancellationToken = default)
    {
        // The connection is disposed after the list is built.
        using var connection = GetDbConnection(connectionString);
        return await InternalExecRawListAsync<T>(connection, sql, param, null, cancellationToken);
    }

    public static async Task<ErrorOr<List<T>>> ExecRawListAsync<T>(IDbConnection connection, string sql, object? param = null,
        CancellationToken cancellationToken = default)
    {
        // The caller's connection is reused and not disposed.
        return await InternalExecRawListAsync<T>(connection, sql, param, null, cancellationToken);
    }


    public static async Task<ErrorOr<T>> ExecRawOneAsync<T>(string sql, object? param = null, CancellationToken cancellationToken = default)
        where T : class
    {
        // Two string arguments select the connection-string overload below.
        using var connection = GetDbConnection(ConnectionString);
        return await InternalExecRawOneAsync<T>(connection, sql, param, null, cancellationToken);
    }

    public static async Task<ErrorOr<T>> ExecRawOneAsync<T>(string connectionString, string sql, object? param = null,
        CancellationToken cancellationToken = default)
        where T : class
    {
        // The connection is disposed after the first row is read.
        using var connection = GetDbConnection(connectionString);
        return await InternalExecRawOneAsync<T>(connection, sql, param, null, cancellationToken);
    }

    public static async Task<ErrorOr<T>> ExecRawOneAsync<T>(IDbConnection connection, string sql, object? param = null,
        CancellationToken cancellationToken = default)
        where T : class
    {
        // The caller's connection is reused and not disposed.
        return await InternalExecRawOneAsync<T>(connection, sql, param, null, cancellationToken);
    }


    public static async Task<ErrorOr<T>> ExecRawScalarAsync<T>(string sql, object? param = null, CancellationToken cancellationToken = default)
    {
        // Two string arguments select the connection-string overload below.
        using var connection = GetDbConnection(ConnectionString);
        return await InternalExecRawScalarAsync<T>(connection, sql, param, null, cancellationToken);
    }

    public static async Task<ErrorOr<T>> ExecRawScalarAsync<T>(string connectionString, string sql, object? param = null,
        CancellationToken cancellationToken = default)
    {
        // The connection is disposed after the scalar is read.
        using var connection = GetDbConnection(connectionString);
        return await InternalExecRawScalarAsync<T>(connection, sql, param, null, cancellationToken);
    }

    public static async Task<ErrorOr<T>> ExecRawScalarAsync<T>(IDbConnection connection, string sql, object? param = null,
        CancellationToken cancellationToken = default)
    {
        // Reads the scalar over the caller's connection, which stays undisposed.
        return await InternalExecRawScalarAsync<T>(connection, sql, param, null, cancellationToken);
    }

    #endregion

}
