/*
 * Test helper that runs a query on a SQLite file over a fresh connection and returns each row as
 * an object array, with database nulls mapped to null. Row also asserts that exactly one row came
 * back.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BazaarAssistant.Tests;

internal static class Sql
{
    public static object?[] Row(string database, string sql) => Assert.Single(Rows(database, sql));

    public static List<object?[]> Rows(string database, string sql)
    {
        using var connection = new SqliteConnection("Data Source=" + database);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<object?[]>();
        while (reader.Read()) rows.Add(Enumerable.Range(0, reader.FieldCount).Select(column => reader.IsDBNull(column) ? null : reader.GetValue(column)).ToArray());
        return rows;
    }
}
