/*
 * Holds the shared setup for the database tests. Person matches the people table, and PeopleTable
 * drops and recreates that table under a given name. Ok unwraps a result or fails the test with
 * the error's code and description.
 */
using ErrorOr;
using Xunit;

namespace RALDAZA.Common.Data.Tests;

/// <summary>
/// Each property type matches a column: TINYINT(1) maps to bool, and the nullable columns map to
/// nullable types.
/// </summary>
public class Person
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public bool Active { get; set; }
    public DateTime Born { get; set; }
    public int? Score { get; set; }
}

/// <summary>
/// The MariaDB that scripts/start-mariadb.sh starts, and a people table made fresh for each test.
/// </summary>
public static class Database
{
    public static readonly string ConnectionString =
        Environment.GetEnvironmentVariable("RALDAZA_CONNECTION_STRING")
        ?? "[MYSQL]Server=127.0.0.1;Port=3307;User ID=raldaza;Password=raldaza;Database=raldaza_test";

    public static async Task<string> PeopleTable(string name)
    {
        // Setting the static default here lets static overloads called without a connection reach
        // this database.
        DBMA.ConnectionString = ConnectionString;
        Ok(await DBMA.ExecRawAsync($"DROP TABLE IF EXISTS `{name}`; CREATE TABLE `{name}` (Id INT PRIMARY KEY, " +
            "Name VARCHAR(50) NULL, Active TINYINT(1) NOT NULL DEFAULT 0, Born DATETIME(3) NULL, Score INT NULL)"));
        return name;
    }

    public static T Ok<T>(ErrorOr<T> result)
    {
        Assert.False(result.IsError, result.IsError ? result.FirstError.Code + " " + result.FirstError.Description : "");
        return result.Value;
    }
}
