using System.Text.Json;

namespace CallaNix.Canonical;

/// <summary>
/// Entrée JSON vers valeurs canoniques.
///
/// <para>Le chemin de signature ne parse pas : il recompose des octets dont il
/// hache le résultat. Cette entrée existe pour le verificateur, qui relit un
/// manifeste figé, et pour les essais de round-trip. Elle n'accepte que ce que
/// l'écriture sait produire : un contrat de lecture plus large laisserait des
/// octets non signés exister sous un hash attendu.</para>
/// </summary>
public static class CanonicalJson
{
    /// <summary>Valeur canonique correspondant à un élément JSON.</summary>
    public static CanonicalValue FromElement(JsonElement element)
    {
        // Accepts only what the writer produces: integers fitting a long, no null, and objects
        // without repeated keys. A value such as 1.5, 1e3 or 2^63 throws.
        return element.ValueKind switch
        {
            JsonValueKind.Object => FromObject(element),
            JsonValueKind.Array => FromArray(element),
            JsonValueKind.String => new CanonicalString(element.GetString()!),
            JsonValueKind.True => new CanonicalBoolean(true),
            JsonValueKind.False => new CanonicalBoolean(false),
            JsonValueKind.Number => element.TryGetInt64(out long number)
                ? new CanonicalInteger(number)
                : throw new FormatException("Un nombre canonique est un entier sur 64 bits ; un flottant n'est pas relisible."),
            JsonValueKind.Null => throw new FormatException("Un document canonique ne contient jamais de nul : un champ non applicable est absent."),
            _ => throw new FormatException($"Type JSON inattendu : {element.ValueKind}."),
        };
    }

    /// <summary>Document entier, structure racine obligatoire (§ 19.3).</summary>
    public static CanonicalObject Parse(ReadOnlySpan<byte> utf8)
    {
        using JsonDocument document = JsonDocument.Parse(
            utf8.ToArray(),
            new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
            });
        // A root that is an array or a string throws here. A root null has already thrown in
        // FromElement.
        return FromElement(document.RootElement) as CanonicalObject
               ?? throw new FormatException("La racine d'un paquet est un objet.");
    }

    /// <summary>
    /// Members are kept in document order; their order is not checked here.
    /// </summary>
    private static CanonicalObject FromObject(JsonElement element)
    {
        CanonicalObject result = new CanonicalObject();
        foreach (JsonProperty property in element.EnumerateObject())
        {
            // A repeated key is refused instead of letting one value win. Otherwise two different
            // byte strings could read back as one object.
            if (result.Members.ContainsKey(property.Name))
                throw new FormatException($"Propriété « {property.Name} » dupliquée.");
            result.Set(property.Name, FromElement(property.Value));
        }
        return result;
    }

    private static CanonicalArray FromArray(JsonElement element)
    {
        CanonicalArray result = new CanonicalArray();
        foreach (JsonElement item in element.EnumerateArray())
            result.Add(FromElement(item));
        return result;
    }
}
