using CallaNix.Canonical;

namespace CallaNix.Merkle;

/// <summary>
/// Engagement canonique d'un arbre de Merkle, haché avec sa racine brute :
/// <c>H(RootPrefix || engagement || racine brute)</c>.
/// </summary>
/// <remarks>
/// Il porte l'arbre désigné, le nombre de feuilles, l'algorithme et les octets
/// de domaine : une preuve ne peut pas être rejouée contre un autre arbre ou
/// un autre nombre de feuilles.
/// </remarks>
public sealed record RootCommitment(TreeKind Tree, long LeafCount)
{
    /// <summary>Version du schéma de l'engagement — distincte de celle d'un objet d'API.</summary>
    public const int SchemaVersion = 1;

    /// <summary>
    /// Every field feeds each root, so changing a name, a value or the domain bytes changes all
    /// roots. Proofs with another SchemaVersion are refused by MerkleVerifier.
    /// </summary>
    public CanonicalObject ToCanonical() => new CanonicalObject()
        .Set("domain", MerkleDomains.ToCanonical())
        .Set("hash", "SHA-256")
        .Set("leafCount", LeafCount)
        .Set("schema", (long)SchemaVersion)
        .Set("tree", TreeKindNames.Of(Tree));

    public byte[] ToBytes() => ToCanonical().ToBytes();
}
