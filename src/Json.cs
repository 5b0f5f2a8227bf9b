using System.Globalization;
using System.Text.Json;

namespace NasDesk;

/// <summary>Tolerant reads of DSM replies: an absent member is Undefined, "" or null, and numbers may come as text.</summary>
public static class Json
{
    public static JsonElement Child(JsonElement element, string key) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var value) ? value : default;

    /// <summary>A string member, or a number's digits; "" otherwise.</summary>
    public static string Text(JsonElement element, string key)
    {
        var value = Child(element, key);
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString()!,
            JsonValueKind.Number => value.GetRawText(),
            _ => "",
        };
    }

    /// <summary>A finite number, given as a JSON number or as numeric text; null otherwise.</summary>
    public static double? Number(JsonElement element, string key)
    {
        var value = Child(element, key);
        double number;
        if (value.ValueKind == JsonValueKind.Number)
            number = value.GetDouble();
        else if (value.ValueKind != JsonValueKind.String ||
                 !double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            return null;
        return double.IsFinite(number) ? number : null;
    }


    public static IEnumerable<JsonElement> Array(JsonElement element, string key)
    {
        var value = Child(element, key);
        return value.ValueKind == JsonValueKind.Array ? value.EnumerateArray() : [];
    }

    /// <summary>The "total" row of a utilization reply's network list.</summary>
    public static Network? NetworkTotal(JsonElement utilization) => Array(utilization, "network")
        .Where(row => Text(row, "device") == "total")
        .Select(row => new Network("total", Number(row, "rx"), Number(row, "tx")))
        .FirstOrDefault();
}
