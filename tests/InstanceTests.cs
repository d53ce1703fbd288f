/*
 * Tests a DBMA instance that keeps its own connection and transaction. Work done between Begin and
 * RollBack or Commit, through the async and sync calls, is visible only to that instance until it
 * commits. Static calls on their own connections see just committed rows. A disposed instance
 * reopens with the static default connection string.
 */
using Xunit;
using static RALDAZA.Common.Data.Tests.Database;

namespace RALDAZA.Common.Data.Tests;

public class InstanceTests
{
    [Fact]
    public async Task RollBackUndoesAndCommitKeepsTheInstancesWork()
    {
        var table = await PeopleTable("instance_work");
        var count = $"SELECT COUNT(*) FROM `{table}`";
        using var db = new DBMA();

        await db.BeginAsync();
        // Raw and bulk inserts on the instance both join its transaction, so two rows are seen
        // before the rollback.
        Ok(await db.ExecRawAsync($"INSERT INTO `{table}` (Id, Name) VALUES (@Id, @Name)", new { Id = 1, Name = "Ann" }));
        Ok(await db.BulkInsertAsync(new List<Person> { new() { Id = 2, Name = "Ben" } }, table));
        Assert.Equal(2, Ok(await db.ExecRawDataTableAsync($"SELECT * FROM `{table}`")).Rows.Count);
        await db.RollBackAsync();
        Assert.Equal(0L, Ok(await DBMA.ExecRawScalarAsync<long>(count)));

        await db.BeginAsync();
        Ok(await db.BulkMergeAsync(new List<Person> { new() { Id = 3, Name = "Cid" } }, table));
        Assert.Equal(1L, Ok(await db.ExecRawScalarAsync<long>(count)));
        // The uncommitted row counts 1 through the instance but 0 through the static call.
        Assert.Equal(0L, Ok(await DBMA.ExecRawScalarAsync<long>(count)));
        await db.CommitAsync();
        Assert.Equal(1L, Ok(await DBMA.ExecRawScalarAsync<long>(count)));
    }

    [Fact]
    public async Task SyncRollBackUndoesAndCommitKeepsTheWorkThenCloseClosesTheConnection()
    {
        var table = await PeopleTable("instance_sync");
        var count = $"SELECT COUNT(*) FROM `{table}`";
        var insert = $"INSERT INTO `{table}` (Id, Name) VALUES (@Id, @Name)";
        using var db = new DBMA();

        db.Begin();
        Ok(await db.ExecRawAsync(insert, new { Id = 1, Name = "Ann" }));
        db.RollBack();
        Assert.Equal(0L, Ok(await DBMA.ExecRawScalarAsync<long>(count)));

        db.Begin();
        Ok(await db.ExecRawAsync(insert, new { Id = 2, Name = "Ben" }));
        db.Commit();
        Assert.Equal(1L, Ok(await DBMA.ExecRawScalarAsync<long>(count)));

        db.Close();
        // After Close, Connection is still set, but its state is Closed.
        Assert.Equal(System.Data.ConnectionState.Closed, db.Connection!.State);
    }

    [Fact]
    public async Task AfterDisposeTheConnectionIsRebuiltFromTheDefault()
    {
        await PeopleTable("instance_dispose");
        // The connection string points to no real server. After Dispose, OpenAsync must connect
        // with the static default instead.
        var db = new DBMA("[MYSQL]Server=not-the-default;Database=not_the_default");

        db.Dispose();
        await db.OpenAsync();

        Assert.Equal("raldaza_test", db.Connection!.Database);
        Assert.Equal(1, Ok(await db.ExecRawScalarAsync<int>("SELECT 1")));
        // Disposing again after the connection was reused.
        db.Dispose();
    }
}
