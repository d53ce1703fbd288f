/*
 * Integration tests of DBMA's bulk insert, merge and delete against the test database, each
 * starting from a table recreated by PeopleTable. A test writes through one overload and then
 * checks the result with ExecRawListAsync or a row count. Several tests check refusals: a column
 * missing from the target table, an empty or absent key column, and a duplicate key in a later
 * batch. Each refusal is expected to leave the table as it was. Ok fails a test on any unexpected
 * error value.
 */
using System.Data;
using System.Globalization;
using Xunit;
using static RALDAZA.Common.Data.Tests.Database;

namespace RALDAZA.Common.Data.Tests;

public class BulkTests
{
    /// <summary>
    /// Duplicate ids are kept as separate rows, which the failing-batch test needs.
    /// </summary>
    static DataTable IdTable(params int[] ids)
    {
        var table = new DataTable();
        table.Columns.Add("Id", typeof(int));
        foreach (var id in ids) table.Rows.Add(id);
        return table;
    }

    /// <summary>
    /// COUNT(*) is read as long. The table name is backquoted, the same way every query in these
    /// tests quotes it.
    /// </summary>
    static async Task<long> Count(string table) => Ok(await DBMA.ExecRawScalarAsync<long>($"SELECT COUNT(*) FROM `{table}`"));

    [Fact]
    public async Task EntityListAndDataTableAreReadBackAsWritten()
    {
        var table = await PeopleTable("bulk_insert_entities");
        // The 250 milliseconds fit DATETIME(3), so the read-back comparison also covers
        // milliseconds.
        var born = new DateTime(1990, 5, 17, 8, 30, 15, 250);
        // A quote, a backslash, a null Name and a null Score each check that awkward values
        // survive the bulk write.
        var people = new List<Person>
        {
            new() { Id = 1, Name = "O'Brien", Active = true, Born = born, Score = 7 },
            new() { Id = 2, Name = @"C:\temp", Active = false, Born = born.AddDays(1), Score = null },
            new() { Id = 3, Name = null, Active = true, Born = born.AddDays(2), Score = 9 },
        };

        // A batch size of 2 splits the three people into batches of 2 and 1, so a short final
        // batch is covered.
        Ok(await DBMA.BulkInsertAsync(people, table, batchSize: 2));

        var read = Ok(await DBMA.ExecRawListAsync<Person>($"SELECT * FROM `{table}` ORDER BY Id"));
        Assert.Equivalent(people, read, strict: true);

        var dataTable = new DataTable();
        dataTable.Columns.Add("Id", typeof(int));
        dataTable.Columns.Add("Name", typeof(string));
        dataTable.Columns.Add("Active", typeof(bool));
        dataTable.Columns.Add("Born", typeof(DateTime));
        // A string mixing a quote and a backslash checks escaping on the DataTable path as well.
        dataTable.Rows.Add(4, @"it's a \ and a '", true, born);
        // The DataTable has no Score column, so the table's NULL default fills it. For the NULL
        // Born, the expected Person leaves Born at its default.
        dataTable.Rows.Add(5, DBNull.Value, false, DBNull.Value);
        dataTable.Rows.Add(6, "plain", true, born);

        // This overload takes the connection string explicitly instead of using the static
        // default.
        Ok(await DBMA.BulkInsertAsync(ConnectionString, dataTable, table, batchSize: 2));

        var rows = Ok(await DBMA.ExecRawListAsync<Person>($"SELECT * FROM `{table}` WHERE Id > 3 ORDER BY Id"));
        Assert.Equivalent(new[]
        {
            new Person { Id = 4, Name = @"it's a \ and a '", Active = true, Born = born },
            new Person { Id = 5, Name = null, Active = false },
            new Person { Id = 6, Name = "plain", Active = true, Born = born },
        }, rows, strict: true);
    }

    public class Priced
    {
        public int Id { get; set; }
        public decimal Price { get; set; }
        public byte[]? Data { get; set; }
        public DateTime Made { get; set; }
    }

    [Fact]
    public async Task NumbersDatesAndBytesAreWrittenAsTheyAreUnderAnotherCulture()
    {
        // The test builds its own table instead of calling PeopleTable, so it must set the static
        // connection string itself.
        DBMA.ConnectionString = ConnectionString;
        Ok(await DBMA.ExecRawAsync("DROP TABLE IF EXISTS bulk_culture; " +
            "CREATE TABLE bulk_culture (Id INT PRIMARY KEY, Price DECIMAL(10,2) NOT NULL, Data BLOB NULL, Made DATETIME(3) NOT NULL)"));
        // Bytes 0 and 255 cover both ends of the byte range. Price 1234.5 is stored as 1234.50,
        // which compares equal as a decimal.
        var rows = new List<Priced> { new() { Id = 1, Price = 1234.5m, Data = new byte[] { 0, 1, 254, 255 }, Made = new DateTime(2026, 12, 14, 8, 30, 15, 250) } };

        // Its decimal separator is not a dot and its calendar is not the Gregorian one.
        CultureInfo.CurrentCulture = new CultureInfo("fa-IR");
        Ok(await DBMA.BulkInsertAsync(rows, "bulk_culture"));

        Assert.Equivalent(rows, Ok(await DBMA.ExecRawListAsync<Priced>("SELECT * FROM bulk_culture")), strict: true);
    }

    [Fact]
    public async Task MergeUpdatesAnExistingKeyAndInsertsANewOne()
    {
        var table = await PeopleTable("bulk_merge");
        Ok(await DBMA.BulkInsertAsync(new List<Person> { new() { Id = 1, Name = "Ann" }, new() { Id = 2, Name = "Ben" } }, table));

        var changes = new DataTable();
        changes.Columns.Add("Id", typeof(int));
        changes.Columns.Add("Name", typeof(string));
        changes.Rows.Add(2, "Bea");
        changes.Rows.Add(3, "Cid");
        // The existing rows are 1 Ann and 2 Ben. Merging 2 Bea and 3 Cid should update one row and
        // insert the other, giving Ann, Bea, Cid.
        Ok(await DBMA.BulkMergeAsync(changes, table));

        var names = Ok(await DBMA.ExecRawListAsync<string>($"SELECT Name FROM `{table}` ORDER BY Id"));
        Assert.Equal(new[] { "Ann", "Bea", "Cid" }, names);
    }

    [Fact]
    public async Task DeleteRemovesOnlyTheRowsWhoseKeysMatch()
    {
        var table = await PeopleTable("bulk_delete");
        Ok(await DBMA.BulkInsertAsync(new List<Person> { new() { Id = 1 }, new() { Id = 2 }, new() { Id = 3 } }, table));

        // With a batch size of 1, keys 1 and 3 go in two batches, and only Id 2 should remain.
        Ok(await DBMA.BulkDeleteAsync(IdTable(1, 3), table, new List<string> { "Id" }, batchSize: 1));

        Assert.Equal(new[] { 2 }, Ok(await DBMA.ExecRawListAsync<int>($"SELECT Id FROM `{table}`")));
    }

    [Fact]
    public async Task AColumnTheTableLacksIsRefusedAndNothingIsWritten()
    {
        var table = await PeopleTable("bulk_missing_column");
        var rows = IdTable(1, 2);
        // Adding the column after the rows exist gives them DBNull in Colour, so the refusal comes
        // from the column name alone.
        rows.Columns.Add("Colour", typeof(string));

        var result = await DBMA.BulkInsertAsync(rows, table);

        Assert.Equal(ErrorOr.ErrorType.Validation, result.FirstError.Type);
        Assert.Contains("Colour", result.FirstError.Description);
        // A count of zero shows that the check runs before any row is written.
        Assert.Equal(0, await Count(table));
    }

    [Fact]
    public async Task DeleteNeedsKeyColumnsThatTheDataTableHas()
    {
        var table = await PeopleTable("bulk_delete_keys");
        Ok(await DBMA.BulkInsertAsync(new List<Person> { new() { Id = 1 } }, table));

        // One call passes no key columns and the other names a key the DataTable lacks. Both must
        // be refused, and the row with Id 1 must survive.
        var noKeys = await DBMA.BulkDeleteAsync(IdTable(1), table, new List<string>());
        var missingKey = await DBMA.BulkDeleteAsync(IdTable(1), table, new List<string> { "Code" });

        Assert.Equal(ErrorOr.ErrorType.Validation, noKeys.FirstError.Type);
        Assert.Equal(ErrorOr.ErrorType.Validation, missingKey.FirstError.Type);
        Assert.Equal(1, await Count(table));
    }

    [Fact]
    public async Task AFailingBatchRollsBackTheEarlierBatches()
    {
        var table = await PeopleTable("bulk_failing_batch");

        // The third single-row batch repeats key 1 and fails. A count of zero then shows the first
        // two batches were rolled back with it. The error code is expected to include the table
        // name.
        var result = await DBMA.BulkInsertAsync(IdTable(1, 2, 1), table, batchSize: 1);

        Assert.True(result.IsError);
        Assert.Contains($"@tableName: {table} ", result.FirstError.Code);
        Assert.Equal(0, await Count(table));
    }
}
