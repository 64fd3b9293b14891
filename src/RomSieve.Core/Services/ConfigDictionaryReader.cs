/*
 * Reads typed settings from a loosely typed dictionary whose values may be plain CLR objects or
 * System.Text.Json JsonElement nodes. Each TryGet method first resets its out value to a default.
 * It returns false when the key is missing or holds null. Otherwise it tries exact CLR types, then
 * matching JsonElement kinds, and finally parses the value's ToString text. Numeric parsing uses
 * the invariant culture, so results do not depend on the machine locale.
 */
using System.Globalization;
using System.Text.Json;

namespace RomSieve.Core.Services;

public static class ConfigDictionaryReader
{
    public static bool TryGetString(IReadOnlyDictionary<string, object?> data, string key, out string value)
    {
        value = string.Empty;
        object? raw;
        if (!data.TryGetValue(key, out raw) || raw is null) return false;
        if (raw is string s) { value = s; return true; }
        if (raw is JsonElement e && e.ValueKind == JsonValueKind.String) { value = e.GetString() ?? string.Empty; return true; }
        // Any other value, including numbers, booleans and JSON objects, is accepted as its text,
        // so this method fails only on a missing or null key.
        value = raw.ToString() ?? string.Empty;
        return true;
    }

    public static bool TryGetBool(IReadOnlyDictionary<string, object?> data, string key, out bool value)
    {
        value = false;
        object? raw;
        if (!data.TryGetValue(key, out raw) || raw is null) return false;
        if (raw is bool b) { value = b; return true; }
        if (raw is JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.True: value = true; return true;
                case JsonValueKind.False: value = false; return true;
            }
        }
        // This fallback handles JSON strings and plain text such as "True" or "false", which
        // bool.TryParse reads case-insensitively; a JSON number like 1 still fails.
        return bool.TryParse(raw.ToString(), out value);
    }

    public static bool TryGetInt(IReadOnlyDictionary<string, object?> data, string key, out int value)
    {
        value = 0;
        object? raw;
        if (!data.TryGetValue(key, out raw) || raw is null) return false;
        if (raw is int i) { value = i; return true; }
        if (raw is long l) { value = (int)l; return true; }
        if (raw is JsonElement e && e.ValueKind == JsonValueKind.Number)
        {
            int parsed;
            // A JSON number with a fraction or outside the Int32 range, such as 1.5, fails here
            // and then also fails the text parse below.
            if (e.TryGetInt32(out parsed)) { value = parsed; return true; }
        }
        // This is also reached for JSON strings, so a stored "42" still yields 42.
        return int.TryParse(raw.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    public static bool TryGetDouble(IReadOnlyDictionary<string, object?> data, string key, out double value)
    {
        value = 0;
        object? raw;
        if (!data.TryGetValue(key, out raw) || raw is null) return false;
        if (raw is double d) { value = d; return true; }
        if (raw is int i) { value = i; return true; }
        if (raw is long l) { value = l; return true; }
        if (raw is JsonElement e && e.ValueKind == JsonValueKind.Number)
        {
            double parsed;
            if (e.TryGetDouble(out parsed)) { value = parsed; return true; }
        }
        return double.TryParse(raw.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    public static bool TryGetStringList(IReadOnlyDictionary<string, object?> data, string key, out List<string> values)
    {
        values = new List<string>();
        object? raw;
        if (!data.TryGetValue(key, out raw) || raw is null) return false;
        // A bare string is an IEnumerable<char> and matches neither list check, so it falls
        // through to false. Blank entries are dropped, yet true is returned even if no entries
        // remain.
        if (raw is IEnumerable<string> enumerable)
        {
            values = enumerable.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            return true;
        }
        if (raw is IEnumerable<object?> objectEnumerable)
        {
            values = objectEnumerable.Select(o => o?.ToString() ?? string.Empty).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            return true;
        }
        if (raw is JsonElement element && element.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray())
            {
                var text = item.ValueKind == JsonValueKind.String ? item.GetString() : item.ToString();
                if (!string.IsNullOrWhiteSpace(text)) values.Add(text!);
            }
            return true;
        }
        return false;
    }

    public static bool TryGetIntList(IReadOnlyDictionary<string, object?> data, string key, out List<int> values)
    {
        values = new List<int>();
        object? raw;
        if (!data.TryGetValue(key, out raw) || raw is null) return false;
        if (raw is IEnumerable<int> enumerable) { values = enumerable.ToList(); return true; }
        if (raw is IEnumerable<object?> objectEnumerable)
        {
            foreach (var item in objectEnumerable)
                if (int.TryParse(item?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                    values.Add(parsed);
            // Items that do not parse are skipped silently; if none parse, the result is false.
            return values.Count > 0;
        }
        if (raw is JsonElement element && element.ValueKind == JsonValueKind.Array)
        {
            // Only integral JSON numbers are kept, so [1, "2", 3.5] yields just [1].
            foreach (var item in element.EnumerateArray())
                if (item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var parsed))
                    values.Add(parsed);
            return values.Count > 0;
        }
        return false;
    }
}
