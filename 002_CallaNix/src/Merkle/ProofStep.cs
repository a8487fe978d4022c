/*
 * Represents one level of an inclusion path: either a 32-byte sibling hash with the side it sits
 * on, or a promotion where the node moves up unchanged. ToCanonical writes the member names that
 * InclusionProof.FromCanonical reads back.
 */
using CallaNix.Canonical;

namespace CallaNix.Merkle;

/// <summary>Une étape du chemin depuis une feuille jusqu'à la racine : nœud frère ou promotion
/// sans combinaison.</summary>
public sealed class ProofStep
{
    private const int HASH_LENGTH = 32;

    private ProofStep(ReadOnlyMemory<byte> sibling, bool siblingOnLeft, bool promoted)
    {
        SiblingHash = sibling;
        SiblingOnLeft = siblingOnLeft;
        IsPromotion = promoted;
    }

    public ReadOnlyMemory<byte> SiblingHash { get; }
    public bool SiblingOnLeft { get; }
    public bool IsPromotion { get; }

    public static ProofStep Sibling(ReadOnlyMemory<byte> sibling, bool siblingOnLeft)
    {
        // Only sibling steps are length-checked. A promotion carries empty memory and
        // SiblingOnLeft false.
        if (sibling.Length != HASH_LENGTH)
        {
            throw new ArgumentException(
                $"Un nœud frère fait {HASH_LENGTH} octets.", nameof(sibling));
        }
        return new ProofStep(sibling, siblingOnLeft, false);
    }

    public static ProofStep Promotion() => new(ReadOnlyMemory<byte>.Empty, false, true);

    public CanonicalObject ToCanonical()
    {
        var obj = new CanonicalObject();
        if (IsPromotion)
        {
            // A promotion is written as the single member promoted, with no side or sibling.
            return obj.Set("promoted", true);
        }
        return obj.Set("side", SiblingOnLeft ? "left" : "right").SetHex("sibling", SiblingHash);
    }
}
