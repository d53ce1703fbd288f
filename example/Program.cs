/*
 * Walks through DBMA end to end against the database named by an environment variable, or a
 * built-in tagged connection string if it is unset. It recreates a products table, bulk inserts
 * three rows and bulk merges one changed and one new row. It then reads the rows back in Id order
 * and prints them. Last, it shows a DataTable with a column the table lacks coming back as an
 * error value instead of an exception.
 */
using System.Data;
using ErrorOr;
using RALDAZA.Common.Data;

DBMA.ConnectionString = Environment.GetEnvironmentVariable("RALDAZA_CONNECTION_STRING")
    ?? "[MYSQL]Server=127.0.0.1;Port=3307;User ID=raldaza;Password=raldaza;Database=raldaza_test";

Check(await DBMA.ExecRawAsync("DROP TABLE IF EXISTS example_products; " +
    "CREATE TABLE example_products (Id INT PRIMARY KEY, Name VARCHAR(50) NOT NULL, Price DECIMAL(10,2) NOT NULL)"));

Check(await DBMA.BulkInsertAsync(new List<Product> { new(1, "Pen", 1.50m), new(2, "Book", 12.00m), new(3, "Lamp", 30.00m) },
    "example_products"));

// Book gets a new price, Desk is new.
Check(await DBMA.BulkMergeAsync(new List<Product> { new(2, "Book", 9.90m), new(4, "Desk", 120.00m) }, "example_products"));

// After the merge this prints four rows: 1 Pen 1.50, 2 Book 9.90, 3 Lamp 30.00 and 4 Desk 120.00.
var products = Check(await DBMA.ExecRawListAsync<Product>("SELECT Id, Name, Price FROM example_products ORDER BY Id"));
foreach (var product in products)
    Console.WriteLine($"{product.Id} {product.Name} {product.Price}");

// The table has no Colour column, so nothing is written and a validation error comes back.
var withColour = new DataTable();
withColour.Columns.Add("Id", typeof(int));
withColour.Columns.Add("Colour", typeof(string));
withColour.Rows.Add(5, "red");
// This result is not passed to Check, because Check would throw on the expected error.
var refused = await DBMA.BulkInsertAsync(withColour, "example_products");
Console.WriteLine($"{refused.FirstError.Type}: {refused.FirstError.Description}");

// Unwraps a result and turns any error into an exception carrying its code and description, so one
// failing step ends the whole run.
static T Check<T>(ErrorOr<T> result)
{
    if (result.IsError)
        throw new InvalidOperationException($"{result.FirstError.Code}: {result.FirstError.Description}");
    return result.Value;
}

record Product(int Id, string Name, decimal Price);
