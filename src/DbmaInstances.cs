using RALDAZA.Common.Core;
using ErrorOr;
using System.Collections.Generic;
using System.Data;
using static RALDAZA.Common.Data.ConnectionExtensions;
using static RALDAZA.Common.Core.ErrorOrExtensions;

namespace RALDAZA.Common.Data
{
    /// <summary>
    /// מתודות עזר ל-DBMA הפועלות מעל חיבור קיים (Connection / Transaction)
    /// </summary>
    public static class DbmaInstances
    {
        /// <summary>
        /// הפעלת SP ללא החזרה
        /// </summary>
        /// <param name="dbma">DBMA</param>
        /// <param name="storeName">שם הפונקציה</param>
        /// <param name="parameters">פרמטרים</param>
        /// <param name="cancellationToken">ביטול</param>
        public static async Task<ErrorOr<Success>> ExecStoreAsync(this DBMA dbma, string storeName, object? parameters = null, CancellationToken cancellationToken = default)
        {
            // Every method in this class follows the same pattern: open the connection if needed,
            // run the call on the instance's own connection and transaction, and turn any thrown
            // exception into an ErrorOr error, so callers never see an exception from these
            // methods.
            try
            {
                // Opening happens inside the try block, so a failure to open is reported as an
                // error value with the procedure name, not thrown.
                await dbma.EnsureConnectionOpenAsync(cancellationToken);

                // Passing the instance transaction makes the procedure run inside it when one is
                // active. The result from the internal call is returned as is, including its own
                // error values.
                return await DBMA.InternalExecStoreAsync(dbma.Connection, storeName, parameters, dbma.Transaction, cancellationToken);
            }
            catch (Exception ex)
            {
                // The message carries the procedure name, so failures from different procedures
                // can be told apart in logs.
                return ex.ToError($"Instance.ExecStoreAsync Failure: {storeName}");
            }
        }

        /// <summary>
        /// הפעלת SP עם פרמטרים ופלט
        /// </summary>
        /// <param name="dbma">DBMA</param>
        /// <param name="storeName">שם הפונקציה</param>
        /// <param name="outVarName">שם שדה פלט</param>
        /// <param name="parameters">פרמטרים</param>
        /// <param name="cancellationToken">ביטול</param>
        public static async Task<ErrorOr<TOut>> ExecStoreAsync<TOut>(this DBMA dbma, string storeName, string outVarName, object? parameters = null, CancellationToken cancellationToken = default)
        {
            try
            {
                // Same open-then-run order as the other methods. The output variable name has to
                // match the procedure's output parameter for the internal call to read it back.
                await dbma.EnsureConnectionOpenAsync(cancellationToken);

                return await DBMA.InternalExecStoreAsync<TOut>(dbma.Connection, storeName, outVarName, parameters, dbma.Transaction, cancellationToken);
            }
            catch (Exception ex)
            {
                // The label says WithOutput even though the method name is an overload, so log
                // entries separate the two ExecStoreAsync forms.
                return ex.ToError($"Instance.ExecStoreWithOutputAsync Failure: {storeName}");
            }
        }

        /// <summary>
        /// הפעלת SP עם חזרת טבלה
        /// </summary>
        /// <param name="dbma">DBMA</param>
        /// <param name="storeName">שם הפונקציה</param>
        /// <param name="parameters">פרמטרים</param>
        /// <param name="cancellationToken">ביטול</param>
        public static async Task<ErrorOr<DataTable>> ExecStoreDataTableAsync(this DBMA dbma, string storeName, object? parameters = null, CancellationToken cancellationToken = default)
        {
            try
            {
                // The connection must be open before the internal call reads the result set into a
                // DataTable.
                await dbma.EnsureConnectionOpenAsync(cancellationToken);

                return await DBMA.InternalExecStoreDataTableAsync(dbma.Connection, storeName, parameters, dbma.Transaction, cancellationToken);
            }
            catch (Exception ex)
            {
                // Errors from reading the table and from running the procedure share this one
                // message.
                return ex.ToError($"Instance.ExecStoreDataTableAsync Failure: {storeName}");
            }
        }

        /// <summary>
        /// הפעלת SP עם פרמטרים + פלט + טבלה
        /// </summary>
        /// <param name="dbma">DBMA</param>
        /// <param name="storeName">שם הפונקציה</param>
        /// <param name="outVarName">שם שדה פלט</param>
        /// <param name="parameters">פרמטרים</param>
        /// <param name="cancellationToken">ביטול</param>
        /// <returns>DataTable + TOut</returns>
        public static async Task<ErrorOr<ResultWithOutput<DataTable, TOut>>> ExecStoreDataTableAsync<TOut>(this DBMA dbma, string storeName, string outVarName, object? parameters = null, CancellationToken cancellationToken = default)
        {
            try
            {
                // The table and the output value come back together in one ResultWithOutput, so a
                // caller never gets one without the other.
                await dbma.EnsureConnectionOpenAsync(cancellationToken);

                return await DBMA.InternalExecStoreDataTableAsync<TOut>(dbma.Connection, storeName, outVarName, parameters, dbma.Transaction, cancellationToken);
            }
            catch (Exception ex)
            {
                // The label says WithOutput to separate it in logs from the overload that returns
                // only a table.
                return ex.ToError($"Instance.ExecStoreDataTableWithOutputAsync Failure: {storeName}");
            }
        }

        /// <summary>
        /// קבלת רשימה
        /// </summary>
        /// <typeparam name="T">טיפוס</typeparam>
        /// <param name="dbma">DBMA</param>
        /// <param name="storeName">שם הפונקציה</param>
        /// <param name="parameters">פרמטרים</param>
        /// <param name="cancellationToken">ביטול</param>
        public static async Task<ErrorOr<List<T>>> GetListAsync<T>(this DBMA dbma, string storeName, object? parameters = null, CancellationToken cancellationToken = default) where T : class
        {
            try
            {
                // T is restricted to reference types, so each row maps to an object of T.
                await dbma.EnsureConnectionOpenAsync(cancellationToken);

                return await DBMA.InternalGetListAsync<T>(dbma.Connection, storeName, parameters, dbma.Transaction, cancellationToken);
            }
            catch (Exception ex)
            {
                // An empty result set is whatever the internal call returns; this wrapper only
                // adds the error label.
                return ex.ToError($"Instance.GetListAsync Failure: {storeName}");
            }
        }

        /// <summary>
        /// רשימה עם שדות פלט שונים
        /// </summary>
        /// <typeparam name="TResult">טיפוס תוצאה</typeparam>
        /// <typeparam name="TOut">טיפוס פלט</typeparam>
        /// <param name="dbma">DBMA</param>
        /// <param name="storeName">שם הפונקציה</param>
        /// <param name="outVarName">שם שדה פלט</param>
        /// <param name="parameters">פרמטרים</param>
        /// <param name="cancellationToken">ביטול</param>
        public static async Task<ErrorOr<ResultWithOutput<List<TResult>, TOut>>> GetListAsync<TResult, TOut>(this DBMA dbma, string storeName, string outVarName, object? parameters = null, CancellationToken cancellationToken = default) where TResult : class
        {
            try
            {
                // The list and the output variable come from the same procedure call and the same
                // transaction.
                await dbma.EnsureConnectionOpenAsync(cancellationToken);

                return await DBMA.InternalGetListAsync<TResult, TOut>(dbma.Connection, storeName, outVarName, parameters, dbma.Transaction, cancellationToken);
            }
            catch (Exception ex)
            {
                // The label says WithOutput to separate it in logs from the single-type
                // GetListAsync.
                return ex.ToError($"Instance.GetListWithOutputAsync Failure: {storeName}");
            }
        }

        /// <summary>
        /// קבלת שדה יחיד
        /// </summary>
        /// <typeparam name="T">טיפוס ערך</typeparam>
        /// <param name="dbma">DBMA</param>
        /// <param name="storeName">שם הפונקציה</param>
        /// <param name="parameters">פרמטרים</param>
        /// <param name="cancellationToken">ביטול</param>
        public static async Task<ErrorOr<T>> GetOneAsync<T>(this DBMA dbma, string storeName, object? parameters = null, CancellationToken cancellationToken = default) where T : class
        {
            try
            {
                // T is restricted to reference types. What happens when no row comes back depends
                // on the internal call, not on this wrapper.
                await dbma.EnsureConnectionOpenAsync(cancellationToken);

                return await DBMA.InternalGetOneAsync<T>(dbma.Connection, storeName, parameters, dbma.Transaction, cancellationToken);
            }
            catch (Exception ex)
            {
                // The procedure name is included so a missing or failing procedure can be
                // identified from the error alone.
                return ex.ToError($"Instance.GetOneAsync Failure: {storeName}");
            }
        }

        /// <summary>
        /// שדה יחיד עם שדות פלט שונים
        /// </summary>
        /// <typeparam name="TResult">טיפוס תוצאה</typeparam>
        /// <typeparam name="TOut">טיפוס פלט</typeparam>
        /// <param name="dbma">DBMA</param>
        /// <param name="storeName">שם הפונקציה</param>
        /// <param name="outVarName">שם שדה פלט</param>
        /// <param name="parameters">פרמטרים</param>
        /// <param name="cancellationToken">ביטול</param>
        public static async Task<ErrorOr<ResultWithOutput<TResult, TOut>>> GetOneAsync<TResult, TOut>(this DBMA dbma, string storeName, string outVarName, object? parameters = null, CancellationToken cancellationToken = default) where TResult : class
        {
            try
            {
                // The single row and the output variable are read in one call, inside the instance
                // transaction if one is set.
                await dbma.EnsureConnectionOpenAsync(cancellationToken);

                return await DBMA.InternalGetOneAsync<TResult, TOut>(dbma.Connection, storeName, outVarName, parameters, dbma.Transaction, cancellationToken);
            }
            catch (Exception ex)
            {
                // The label says WithOutput to separate this overload in logs.
                return ex.ToError($"Instance.GetOneWithOutputAsync Failure: {storeName}");
            }
        }

        /// <summary>
        /// קבלת ערך יחיד ממוטבת
        /// </summary>
        /// <typeparam name="T">טיפוס ערך</typeparam>
        /// <param name="dbma">DBMA</param>
        /// <param name="storeName">שם הפונקציה</param>
        /// <param name="parameters">פרמטרים</param>
        /// <param name="cancellationToken">ביטול</param>
        public static async Task<ErrorOr<T>> ExecStoreScalarAsync<T>(this DBMA dbma, string storeName, object? parameters = null, CancellationToken cancellationToken = default)
        {
            try
            {
                // Unlike GetOneAsync, T has no class constraint here, so value types such as int
                // or decimal can be returned.
                await dbma.EnsureConnectionOpenAsync(cancellationToken);

                return await DBMA.InternalExecStoreScalarAsync<T>(dbma.Connection, storeName, parameters, dbma.Transaction, cancellationToken);
            }
            catch (Exception ex)
            {
                return ex.ToError($"Instance.ExecStoreScalarAsync Failure: {storeName}");
            }
        }

        /// <summary>
        /// Bulk Merge ישיר מטבלה
        /// </summary>
        /// <param name="dbma">DBMA</param>
        /// <param name="table">טבלת נתונים</param>
        /// <param name="destinationTableName">שם טבלה יעד</param>
        /// <param name="batchSize">גודל באץ'</param>
        /// <param name="cancellationToken">ביטול</param>
        public static async Task<ErrorOr<Success>> BulkMergeAsync(this DBMA dbma, DataTable table, string destinationTableName, int batchSize = 1000, CancellationToken cancellationToken = default)
        {
            try
            {
                // Bulk operations run on the instance connection and transaction, so a merge can
                // be committed or rolled back together with other calls on the same instance.
                await dbma.EnsureConnectionOpenAsync(cancellationToken);

                return await DBMA.InternalBulkMergeAsync(dbma.Connection, table, destinationTableName, batchSize, dbma.Transaction, cancellationToken);
            }
            catch (Exception ex)
            {
                // No table name goes into this message, so the destination can only be found from
                // the inner error.
                return ex.ToError("Instance.BulkMergeAsync Failure");
            }
        }

        /// <summary>
        /// Bulk Merge מרשימת אובייקטים
        /// </summary>
        /// <typeparam name="T"> טיפוס </typeparam>
        /// <param name="dbma">DBMA</param>
        /// <param name="entities">רשימת נתונים</param>
        /// <param name="destinationTableName">שם טבלה יעד</param>
        /// <param name="batchSize">גודל באץ'</param>
        /// <param name="cancellationToken">ביטול</param>
        public static async Task<ErrorOr<Success>> BulkMergeAsync<T>(this DBMA dbma, IEnumerable<T> entities, string destinationTableName, int batchSize = 1000, CancellationToken cancellationToken = default)
        {
            try
            {
                // The list is converted to a DataTable inside the try block, so a failure while
                // reading properties becomes an error value too.
                await dbma.EnsureConnectionOpenAsync(cancellationToken);

                // Table columns come from T's property names, so those names decide which database
                // columns are matched.
                return await DBMA.InternalBulkMergeAsync(dbma.Connection, entities.ToDataTable(), destinationTableName, batchSize, dbma.Transaction, cancellationToken);
            }
            catch (Exception ex)
            {
                return ex.ToError("Instance.BulkMergeAsync Failure");
            }
        }

        /// <summary>
        /// BulkInsert ישיר מטבלה
        /// </summary>
        /// <param name="dbma">DBMA</param>
        /// <param name="table">טבלת נתונים</param>
        /// <param name="destinationTableName">שם טבלה יעד</param>
        /// <param name="batchSize">גודל באץ'</param>
        /// <param name="cancellationToken">ביטול</param>
        public static async Task<ErrorOr<Success>> BulkInsertAsync(this DBMA dbma, DataTable table, string destinationTableName, int batchSize = 1000, CancellationToken cancellationToken = default)
        {
            try
            {
                // batchSize is passed through unchanged; how it splits the rows is up to the
                // provider.
                await dbma.EnsureConnectionOpenAsync(cancellationToken);

                return await DBMA.InternalBulkInsertAsync(dbma.Connection, table, destinationTableName, batchSize, dbma.Transaction, cancellationToken);
            }
            catch (Exception ex)
            {
                return ex.ToError("Instance.BulkInsertAsync Failure");
            }
        }

        /// <summary>
        /// BulkInsert מרשימת אובייקטים
        /// </summary>
        /// <typeparam name="T"> טיפוס </typeparam>
        /// <param name="dbma">DBMA</param>
        /// <param name="entities">רשימת נתונים</param>
        /// <param name="destinationTableName">שם טבלה יעד</param>
        /// <param name="batchSize">גודל באץ'</param>
        /// <param name="cancellationToken">ביטול</param>
        public static async Task<ErrorOr<Success>> BulkInsertAsync<T>(this DBMA dbma, IEnumerable<T> entities, string destinationTableName, int batchSize = 1000, CancellationToken cancellationToken = default)
        {
            try
            {
                await dbma.EnsureConnectionOpenAsync(cancellationToken);

                // An empty list still yields a table with columns but no rows, which is then
                // passed to the provider.
                return await DBMA.InternalBulkInsertAsync(dbma.Connection, entities.ToDataTable(), destinationTableName, batchSize, dbma.Transaction, cancellationToken);
            }
            catch (Exception ex)
            {
                return ex.ToError("Instance.BulkInsertAsync Failure");
            }
        }

        /// <summary>
        /// BulkDelete ישיר מטבלה
        /// </summary>
        /// <param name="dbma">DBMA</param>
        /// <param name="table">טבלת נתונים</param>
        /// <param name="destinationTableName">שם טבלה יעד</param>
        /// <param name="keyColumns">עמודות מזהות</param>
        /// <param name="batchSize">גודל באץ'</param>
        /// <param name="cancellationToken">ביטול</param>
        public static async Task<ErrorOr<Success>> BulkDeleteAsync(this DBMA dbma, DataTable table, string destinationTableName, List<string>? keyColumns, int batchSize = 1000, CancellationToken cancellationToken = default)
        {
            try
            {
                await dbma.EnsureConnectionOpenAsync(cancellationToken);

                // keyColumns may be null; the provider decides how rows are matched in that case.
                return await DBMA.InternalBulkDeleteAsync(dbma.Connection, table, destinationTableName, keyColumns, batchSize, dbma.Transaction, cancellationToken);
            }
            catch (Exception ex)
            {
                return ex.ToError("Instance.BulkDeleteAsync Failure");
            }
        }

        /// <summary>
        /// BulkDelete מרשימת אובייקטים
        /// </summary>
        /// <typeparam name="T"> טיפוס </typeparam>
        /// <param name="dbma">DBMA</param>
        /// <param name="entities">רשימת נתונים</param>
        /// <param name="destinationTableName">שם טבלה יעד</param>
        /// <param name="keyColumns">עמודות מזהות</param>
        /// <param name="batchSize">גודל באץ'</param>
        /// <param name="cancellationToken">ביטול</param>
        public static async Task<ErrorOr<Success>> BulkDeleteAsync<T>(this DBMA dbma, IEnumerable<T> entities, string destinationTableName, List<string>? keyColumns, int batchSize = 1000, CancellationToken cancellationToken = default)
        {
            try
            {
                await dbma.EnsureConnectionOpenAsync(cancellationToken);

                // Table columns come from T's property names, and keyColumns is passed through
                // unchanged.
                return await DBMA.InternalBulkDeleteAsync(dbma.Connection, entities.ToDataTable(), destinationTableName, keyColumns, batchSize, dbma.Transaction, cancellationToken);
            }
            catch (Exception ex)
            {
                return ex.ToError("Instance.BulkDeleteAsync Failure");
            }
        }

        /// <summary>
        /// ביצוע פקודת SQL גולמית (INSERT / UPDATE / DELETE)
        /// </summary>
        /// <param name="dbma">DBMA</param>
        /// <param name="sql">שאילתת SQL</param>
        /// <param name="param">פרמטרים בצורת אובייקט או Dictionary</param>
        /// <param name="cancellationToken">טוקן ביטול</param>
        public static async Task<ErrorOr<Success>> ExecRawAsync(this DBMA dbma, string sql, object? param = null, CancellationToken cancellationToken = default)
        {
            try
            {
                // The SQL text is sent as given; values should travel in param rather than being
                // written into the string.
                await dbma.EnsureConnectionOpenAsync(cancellationToken);

                // Only success or failure is reported; the affected row count is not returned.
                return await DBMA.InternalExecRawAsync(dbma.Connection, sql, param, dbma.Transaction, cancellationToken);
            }
            catch (Exception ex)
            {
                return ex.ToError("Instance.ExecRawAsync Failure");
            }
        }

        /// <summary>
        /// ביצוע פקודת SELECT או מקבילה, והחזרת DataTable
        /// </summary>
        /// <param name="sql">שאילתת SQL</param>
        /// <param name="param">פרמטרים</param>
        /// <param name="cancellationToken">טוקן ביטול</param>
        public static async Task<ErrorOr<DataTable>> ExecRawDataTableAsync(this DBMA dbma, string sql, object? param = null, CancellationToken cancellationToken = default)
        {
            try
            {
                // The whole result set is loaded into memory as one DataTable.
                await dbma.EnsureConnectionOpenAsync(cancellationToken);

                return await DBMA.InternalExecRawDataTableAsync(dbma.Connection, sql, param, dbma.Transaction, cancellationToken);
            }
            catch (Exception ex)
            {
                return ex.ToError("Instance.ExecRawDataTableAsync Failure");
            }
        }

        /// <summary>
        /// ביצוע SELECT מרובה שורות והחזרת List<T>
        /// </summary>
        /// <typeparam name="T">סוג האובייקט לתוצאות</typeparam>
        /// <param name="sql">שאילתת SQL</param>
        /// <param name="param">פרמטרים</param>
        /// <param name="cancellationToken">טוקן ביטול</param>
        public static async Task<ErrorOr<List<T>>> ExecRawListAsync<T>(this DBMA dbma, string sql, object? param = null, CancellationToken cancellationToken = default)
        {
            try
            {
                // Unlike the stored-procedure list method, T has no class constraint here, so a
                // list of scalar values can be read.
                await dbma.EnsureConnectionOpenAsync(cancellationToken);

                return await DBMA.InternalExecRawListAsync<T>(dbma.Connection, sql, param, dbma.Transaction, cancellationToken);
            }
            catch (Exception ex)
            {
                return ex.ToError("Instance.ExecRawListAsync Failure");
            }
        }

        /// <summary>
        /// ביצוע SELECT מוגבל לשורה אחת והחזרת אובייקט
        /// </summary>
        /// <typeparam name="T">סוג האובייקט לתוצאות</typeparam>
        /// <param name="sql">שאילתת SQL</param>
        /// <param name="param">פרמטרים</param>
        /// <param name="cancellationToken">טוקן ביטול</param>
        public static async Task<ErrorOr<T>> ExecRawOneAsync<T>(this DBMA dbma, string sql, object? param = null, CancellationToken cancellationToken = default) where T : class
        {
            try
            {
                await dbma.EnsureConnectionOpenAsync(cancellationToken);

                // The SQL is expected to return a single row; this wrapper adds nothing beyond
                // opening the connection and catching errors.
                return await DBMA.InternalExecRawOneAsync<T>(dbma.Connection, sql, param, dbma.Transaction, cancellationToken);
            }
            catch (Exception ex)
            {
                return ex.ToError("Instance.ExecRawOneAsync Failure");
            }
        }

        /// <summary>
        /// ביצוע SELECT שמחזיר ערך יחיד (Scalar)
        /// </summary>
        /// <typeparam name="T">סוג ערך מחזרי</typeparam>
        /// <param name="sql">שאילתת SQL</param>
        /// <param name="param">פרמטרים</param>
        /// <param name="cancellationToken">טוקן ביטול</param>
        public static async Task<ErrorOr<T>> ExecRawScalarAsync<T>(this DBMA dbma, string sql, object? param = null, CancellationToken cancellationToken = default)
        {
            try
            {
                await dbma.EnsureConnectionOpenAsync(cancellationToken);

                // T has no class constraint, so value-type scalars are allowed.
                return await DBMA.InternalExecRawScalarAsync<T>(dbma.Connection, sql, param, dbma.Transaction, cancellationToken);
            }
            catch (Exception ex)
            {
                return ex.ToError("Instance.ExecRawScalarAsync Failure");
            }
        }
    }
}
