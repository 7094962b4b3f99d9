/*
 * Finds which desired WooCommerce fields differ from the remote copy and returns clones of the
 * desired values to send. Comparison recurses through objects and arrays and ignores properties
 * that exist only remotely. Price and stock values compare as decimals whatever their JSON type,
 * and the "standard" tax class equals an empty one.
 */
using System.Globalization;
using System.Text.Json;

namespace GALRALIX.Connector.Infrastructure.WooCommerce;

internal static class WooManagedFieldComparison
{
    public static Dictionary<string, JsonElement> ChangedFields(JsonElement desired, JsonElement actual)
    {
        var changed = new Dictionary<string, JsonElement>();
        foreach (var property in desired.EnumerateObject())
        {
            if (property.Name == "sku")
                continue; // chave natural imutável
            // A field missing remotely counts as changed; Clone keeps the value usable after its
            // source JsonDocument is disposed.
            if (!actual.TryGetProperty(property.Name, out var remote) || !Equivalent(property.Value, remote, property.Name))
                changed[property.Name] = property.Value.Clone();
        }
        return changed;
    }

    private static bool Equivalent(JsonElement desired, JsonElement actual, string field)
    {
        if (field is "regular_price" or "stock_quantity")
        {
            // For example, desired string "10.50" and remote number 10.5 both parse to 10.5, so
            // they are equal; a null or unparseable side counts as different.
            return decimal.TryParse(desired.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var left)
                   && decimal.TryParse(actual.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var right)
                   && left == right;
        }
        if (field == "tax_class")
            return NormalizeTaxClass(desired.ToString()) == NormalizeTaxClass(actual.ToString());
        if (desired.ValueKind != actual.ValueKind)
            return false;
        // Only desired keys are checked, so extra remote keys never count as drift; nested keys
        // pass their own names so field rules apply inside.
        if (desired.ValueKind == JsonValueKind.Object)
            return desired.EnumerateObject().All(x => actual.TryGetProperty(x.Name, out var y) && Equivalent(x.Value, y, x.Name));
        if (desired.ValueKind == JsonValueKind.Array)
        {
            var left = desired.EnumerateArray().ToArray();
            var right = actual.EnumerateArray().ToList();
            // meta_data pode conter campos de plugins externos ao conector; não corresponder
            // o contador total não prova drift, mas sim que esses campos estão presentes.
            if (field != "meta_data" && left.Length != right.Count) return false;
            foreach (var item in left)
            {
                // Each remote item can satisfy only one desired item, so [a,a] against [a,b]
                // fails; items use an empty field name, bypassing field rules.
                var index = right.FindIndex(value => Equivalent(item, value, ""));
                if (index < 0) return false;
                right.RemoveAt(index);
            }
            return true;
        }
        // Numbers compare by value, so 1.0 equals 1; true, false and null compare by raw text.
        return desired.ValueKind switch
        {
            JsonValueKind.String => desired.GetString() == actual.GetString(),
            JsonValueKind.Number => desired.GetDecimal() == actual.GetDecimal(),
            _ => desired.GetRawText() == actual.GetRawText(),
        };
    }

    // Normaliza a classe de IVA: "standard" e a string vazia representam a mesma classe.
    private static string NormalizeTaxClass(string value)
        => value == "standard" ? string.Empty : value;
}
