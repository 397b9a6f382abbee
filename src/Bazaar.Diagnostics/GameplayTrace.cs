/*
 * Appends each message and its state as one JSON line to a file named after the UTC second in
 * which the trace was created. Plain turns arbitrary objects into scalars, string-keyed
 * dictionaries and lists that the caller's serializer can write. Objects are walked through their
 * public instance properties and fields by Members, and anything nested deeper than twelve levels
 * becomes null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Bazaar.Diagnostics;

public sealed class GameplayTrace(string directory, string platform, Func<object, string> serialize)
{
    private const int MaxDepth = 12;
    private readonly string _file = Path.Combine(directory, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".jsonl");

    public void Record(object message, object state)
    {
        // Creating the directory on every call recreates it if it was removed; if it already
        // exists, nothing happens.
        Directory.CreateDirectory(directory);
        // The trailing newline gives one record per line, as long as serialize emits no newlines
        // of its own.
        File.AppendAllText(_file, serialize(new Dictionary<string, object?>
        {
            ["RecordedAtUtc"] = DateTimeOffset.UtcNow, ["Platform"] = platform, ["Message"] = Plain(message, 0), ["State"] = Plain(state, 0)
        }) + "\n");
    }

    /// <summary>
    /// Scalars are matched before the depth check, so at MaxDepth only containers and objects
    /// become null; string is matched before IEnumerable, so a string is not split into characters.
    /// </summary>
    private static object? Plain(object? value, int depth) => value switch
    {
        null or string or decimal or DateTime or DateTimeOffset or Guid => value,
        Enum => value.ToString(),
        _ when value.GetType().IsPrimitive => value,
        _ when depth >= MaxDepth => null,
        IDictionary<string, object?> map => map.ToDictionary(entry => entry.Key, entry => Plain(entry.Value, depth + 1)),
        IEnumerable items => items.Cast<object?>().Select(item => Plain(item, depth + 1)).ToList(),
        _ => Members(value, depth + 1)
    };

    private static Dictionary<string, object?> Members(object value, int depth)
    {
        var type = value.GetType();
        var members = new Dictionary<string, object?> { ["$type"] = type.Name };
        // Indexers are skipped, because GetValue without index arguments would throw.
        foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(property => property.CanRead && property.GetIndexParameters().Length == 0))
            members[property.Name] = Plain(property.GetValue(value), depth);
        foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
            members[field.Name] = Plain(field.GetValue(value), depth);
        return members;
    }
}
