using CallaNix.Canonical;

namespace CallaNix.Manifest;

/// <summary>
/// Identité stable d'un item (§ 5.3.1 kernel v1.1, forme canonique).
///
/// L'identité cherche à rester stable entre la décision du délégant dans le
/// lot d'origine et la rematérialisation subséquente d'un périmètre ajusté :
/// elle ne dépend jamais d'un ordre d'insertion ni d'une identité physique
/// portée par le rendu, qui changent d'un lot à l'autre.
/// </summary>
/// <remarks>
/// La liste des champs est close (cinq). Étendre exige une version de schéma.
/// </remarks>
public sealed record StableIdentity(
    string ObjectType,
    string ObjectId,
    string CriterionKey,
    string? Subject = null,
    string? Group = null)
{
    /// <summary>
    /// A null Subject or Group is passed to Set as null. Keys follow alphabetical order.
    /// </summary>
    public CanonicalObject ToCanonical() => new CanonicalObject()
        .Set("criterion", CriterionKey)
        .Set("group", Group)
        .Set("object", ObjectId)
        .Set("subject", Subject)
        .Set("type", ObjectType);

    /// <summary>
    /// These bytes are the ordering key in ManifestWriter.Compose. Renaming a key or changing a
    /// value can reorder both lists and change their hashes.
    /// </summary>
    public byte[] ToBytes() => ToCanonical().ToBytes();
}
