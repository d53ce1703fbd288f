using Xunit;
using static RALDAZA.Common.Data.Tests.Database;

namespace RALDAZA.Common.Data.Tests;

public class BulkInsertTests
{
    [Fact]
    public async Task EntityListIsReadBackAsWritten()
    {
        var table = await PeopleTable("bulk_insert_entities");
        var born = new DateTime(1990, 5, 17, 8, 30, 15, 250);
        var people = new List<Person>
        {
            new() { Id = 1, Name = "O'Brien", Active = true, Born = born, Score = 7 },
            new() { Id = 2, Name = @"C:\temp", Active = false, Born = born.AddDays(1), Score = null },
            new() { Id = 3, Name = null, Active = true, Born = born.AddDays(2), Score = 9 },
        };

        Ok(await DBMA.BulkInsertAsync(people, table, batchSize: 2));

        var read = Ok(await DBMA.ExecRawListAsync<Person>($"SELECT * FROM `{table}` ORDER BY Id"));
        Assert.Equivalent(people, read, strict: true);
    }
}
