using System.Data;
using RALDAZA.Common.Data.Bulk;

namespace RALDAZA.Common.Data;

internal static class BulkProviderFactory
{
    /// <summary>
    /// Picks the bulk implementation from the connection's runtime type: MySqlConnector or
    /// Microsoft.Data.SqlClient. Any other connection type throws NotSupportedException instead of
    /// returning an error value.
    /// </summary>
    internal static IBulkProvider GetProvider(IDbConnection connection)
    {
        return connection switch
        {
            MySqlConnector.MySqlConnection => new MySqlBulkProvider(),
            Microsoft.Data.SqlClient.SqlConnection => new SqlBulkProvider(),
            _ => throw new NotSupportedException("Provider not supported")
        };
    }
}
