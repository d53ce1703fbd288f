/*
 * Checks that GetDbConnection picks the provider from a bracketed tag at the start of a connection
 * string and removes the tag. It also checks that bulk inserts and raw queries work through a
 * connection the caller created and opened.
 */
using Microsoft.Data.SqlClient;
using MySqlConnector;
using System.Data;
using Xunit;
using static RALDAZA.Common.Data.Tests.Database;

namespace RALDAZA.Common.Data.Tests;

public class ConnectionTests
{
    [Fact]
    public async Task TheTagChoosesTheConnectionAndIsCutOff()
    {
        var mySql = Assert.IsType<MySqlConnection>(DBMA.GetDbConnection("[MYSQL]Server=db;Database=shop"));
        var sql = Assert.IsType<SqlConnection>(DBMA.GetDbConnection("[SQL]Server=db;Database=shop"));
        // A string with no tag falls back to SqlConnection, as the [SQL] tag does.
        var untagged = Assert.IsType<SqlConnection>(DBMA.GetDbConnection("Server=db;Database=shop"));

        Assert.Equal("Server=db;Database=shop", mySql.ConnectionString);
        Assert.Equal("Server=db;Database=shop", sql.ConnectionString);
        Assert.Equal("Server=db;Database=shop", untagged.ConnectionString);

        // PeopleTable sets the static default, and a DBMA built without arguments connects with
        // it.
        await PeopleTable("connection_default");
        using var db = new DBMA();
        Assert.Equal("raldaza_test", Assert.IsType<MySqlConnection>(db.Connection).Database);
    }

    [Fact]
    public async Task AnEntityListGoesThroughAnOpenedConnectionWithNullForANullProperty()
    {
        var table = await PeopleTable("connection_entities");
        using var connection = DBMA.GetDbConnection(ConnectionString);

        await connection.TryOpenAsync();
        // A second call on an already open connection must leave it open without failing.
        await connection.TryOpenAsync();
        Assert.Equal(ConnectionState.Open, connection.State);

        var people = new List<Person> { new() { Id = 1, Score = null }, new() { Id = 2, Score = 4 } };
        Ok(await DBMA.BulkInsertAsync(connection, people, table));

        // Only Id 1 had a null Score, so the null property must have been written as SQL NULL.
        Assert.Equal(new[] { 1 }, Ok(await DBMA.ExecRawListAsync<int>(connection, $"SELECT Id FROM `{table}` WHERE Score IS NULL")));
    }
}
