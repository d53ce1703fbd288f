/*
 * Tests the stored-procedure and raw-SQL helpers against procedures and rows the test creates
 * itself. Parameters are anonymous objects whose property names lack the procedures' p prefix, so
 * MinId feeds pMinId and the output named Total reads pTotal. The last test checks that failures
 * come back as error codes built from the method name and the procedure name or SQL text.
 */
using Xunit;
using static RALDAZA.Common.Data.Tests.Database;

namespace RALDAZA.Common.Data.Tests;

public class SqlTests
{
    [Fact]
    public async Task StoredProceduresReadTheRowsTheTestWrote()
    {
        var table = await PeopleTable("store_people");
        Ok(await DBMA.BulkInsertAsync(new List<Person> { new() { Id = 1, Name = "Ann" }, new() { Id = 2, Name = "Ben" }, new() { Id = 3, Name = "Cid" } }, table));
        // store_people_from returns the rows from a minimum Id and also sets an OUT count; the
        // other two procedures list and rename rows.
        Ok(await DBMA.ExecRawAsync($"""
            DROP PROCEDURE IF EXISTS store_people_from;
            CREATE PROCEDURE store_people_from(IN pMinId INT, OUT pTotal INT)
            BEGIN
              SELECT Id, Name FROM `{table}` WHERE Id >= pMinId ORDER BY Id;
              SELECT COUNT(*) INTO pTotal FROM `{table}` WHERE Id >= pMinId;
            END;
            DROP PROCEDURE IF EXISTS store_people_list;
            CREATE PROCEDURE store_people_list(IN pMinId INT) SELECT Id, Name FROM `{table}` WHERE Id >= pMinId ORDER BY Id;
            DROP PROCEDURE IF EXISTS store_people_rename;
            CREATE PROCEDURE store_people_rename(IN pId INT, IN pName VARCHAR(50)) UPDATE `{table}` SET Name = pName WHERE Id = pId;
            """));
        using var connection = DBMA.GetDbConnection(ConnectionString);

        // Renaming Id 2 to Bea means the later reads see Ann, Bea and Cid.
        Ok(await DBMA.ExecStoreAsync(ConnectionString, "store_people_rename", new { Id = 2, Name = "Bea" }));

        // MinId 2 selects Ids 2 and 3, so Total is 2.
        Assert.Equal(2L, Ok(await DBMA.ExecStoreAsync<long>("store_people_from", "Total", new { MinId = 2 })));
        var table2 = Ok(await DBMA.ExecStoreDataTableAsync<long>(ConnectionString, "store_people_from", "Total", new { MinId = 2 }));
        Assert.Equal((2L, "Bea"), (table2.Output, table2.Result.Rows[0]["Name"]));
        var list3 = Ok(await DBMA.GetListAsync<Person, long>(connection, "store_people_from", "Total", new { MinId = 1 }));
        Assert.Equal(3L, list3.Output);
        Assert.Equal(new[] { "Ann", "Bea", "Cid" }, list3.Result.Select(p => p.Name));
        // MinId 3 selects only Cid, so the single row is Cid and Total is 1.
        var one = Ok(await DBMA.GetOneAsync<Person, long>("store_people_from", "Total", new { MinId = 3 }));
        Assert.Equal((1L, "Cid"), (one.Output, one.Result.Name));

        Assert.Equal(2, Ok(await DBMA.ExecStoreDataTableAsync(connection, "store_people_list", new { MinId = 2 })).Rows.Count);
        Assert.Equal(3, Ok(await DBMA.GetListAsync<Person>("store_people_list", new { MinId = 1 })).Count);
        Assert.Equal("Bea", Ok(await DBMA.GetOneAsync<Person>(ConnectionString, "store_people_list", new { MinId = 2 })).Name);
        // The scalar is the first column of the first row, which for MinId 3 is Id 3.
        Assert.Equal(3, Ok(await DBMA.ExecStoreScalarAsync<int>(connection, "store_people_list", new { MinId = 3 })));
    }

    [Fact]
    public async Task RawSqlReadsBackWhatItWrote()
    {
        var table = await PeopleTable("raw_people");
        var insert = $"INSERT INTO `{table}` (Id, Name, Active) VALUES (@Id, @Name, @Active)";
        using var connection = DBMA.GetDbConnection(ConnectionString);

        Ok(await DBMA.ExecRawAsync(ConnectionString, insert, new { Id = 1, Name = "Ann", Active = true }));
        Ok(await DBMA.ExecRawAsync(connection, insert, new { Id = 2, Name = "Ben", Active = false }));

        Assert.Equal("Ben", Ok(await DBMA.ExecRawDataTableAsync($"SELECT Name FROM `{table}` WHERE Id = @Id", new { Id = 2 })).Rows[0]["Name"]);
        Assert.Equal(new[] { "Ann", "Ben" }, Ok(await DBMA.ExecRawListAsync<Person>(connection, $"SELECT * FROM `{table}` ORDER BY Id")).Select(p => p.Name));
        Assert.Equal(1, Ok(await DBMA.ExecRawOneAsync<Person>(ConnectionString, $"SELECT * FROM `{table}` WHERE Name = @Name", new { Name = "Ann" })).Id);
        // Only Ann was inserted with Active true, so the count is 1.
        Assert.Equal(1L, Ok(await DBMA.ExecRawScalarAsync<long>($"SELECT COUNT(*) FROM `{table}` WHERE Active = @Active", new { Active = true })));
    }

    [Fact]
    public async Task FailuresComeBackAsErrorsThatNameTheCall()
    {
        await PeopleTable("failures");
        using var db = new DBMA();

        // Each code names the method, then "Failure:", then the procedure name or SQL text.
        Assert.Equal("ExecStoreAsync Failure:no_such_procedure", (await DBMA.ExecStoreAsync("no_such_procedure")).FirstError.Code);
        // Calling GetOneAsync with an output parameter reports its name as GetOneWithOutputAsync.
        Assert.Equal("GetOneWithOutputAsync Failure:no_such_procedure",
            (await DBMA.GetOneAsync<Person, int>("no_such_procedure", "Total")).FirstError.Code);
        // For raw SQL a space comes before the statement text.
        Assert.Equal("ExecRawScalarAsync Failure: SELECT nothing FROM nowhere",
            (await DBMA.ExecRawScalarAsync<int>("SELECT nothing FROM nowhere")).FirstError.Code);
        // An instance call builds its error code in the same form as the static calls.
        Assert.Equal("GetListAsync Failure:no_such_procedure", (await db.GetListAsync<Person>("no_such_procedure")).FirstError.Code);
    }
}
