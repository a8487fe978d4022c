/*
 * Orders leaves first by the ArtifactHash of their identity bytes and then by the identity bytes
 * themselves, compared lexicographically. The handle travels with the key but takes no part in
 * comparison, equality or hashing. Two keys with the same identity and different handles are
 * therefore equal.
 */
using CallaNix.Hashing;

namespace CallaNix.Merkle;

/// <summary>Clef totale de l'ordre des feuilles : condensat canonique de l'identité puis
/// comparaison octet à octet de l'identité.</summary>
public readonly struct LeafOrderKey<THandle> : IEquatable<LeafOrderKey<THandle>>,
    IComparable<LeafOrderKey<THandle>>
{
    public LeafOrderKey(ReadOnlyMemory<byte> identity, THandle handle)
        : this(ArtifactHash.Compute(identity.Span), identity, handle)
    {
    }

    /// <summary>
    /// Skips recomputing the hash. The caller must pass the ArtifactHash of identity, or this key's
    /// order and equality will differ from one built by the public constructor.
    /// </summary>
    internal LeafOrderKey(ReadOnlyMemory<byte> identityHash, ReadOnlyMemory<byte> identity, THandle handle)
    {
        IdentityHash = identityHash;
        Identity = identity;
        Handle = handle;
    }

    public ReadOnlyMemory<byte> IdentityHash { get; }
    public ReadOnlyMemory<byte> Identity { get; }
    public THandle Handle { get; }

    public int CompareTo(LeafOrderKey<THandle> other)
    {
        var byHash = IdentityHash.Span.SequenceCompareTo(other.IdentityHash.Span);
        return byHash != 0 ? byHash : Identity.Span.SequenceCompareTo(other.Identity.Span);
    }

    public bool Equals(LeafOrderKey<THandle> other) => CompareTo(other) == 0;
    public override bool Equals(object? obj) => obj is LeafOrderKey<THandle> other && Equals(other);
    /// <summary>
    /// Takes the first four bytes of the identity hash. Equal keys share them, because equality
    /// requires identical hashes.
    /// </summary>
    public override int GetHashCode() => BitConverter.ToInt32(IdentityHash.Span[..4]);

    public static bool operator ==(LeafOrderKey<THandle> left, LeafOrderKey<THandle> right) => left.Equals(right);
    public static bool operator !=(LeafOrderKey<THandle> left, LeafOrderKey<THandle> right) => !left.Equals(right);
    public static bool operator <(LeafOrderKey<THandle> left, LeafOrderKey<THandle> right) => left.CompareTo(right) < 0;
    public static bool operator >(LeafOrderKey<THandle> left, LeafOrderKey<THandle> right) => left.CompareTo(right) > 0;
    public static bool operator <=(LeafOrderKey<THandle> left, LeafOrderKey<THandle> right) => left.CompareTo(right) <= 0;
    public static bool operator >=(LeafOrderKey<THandle> left, LeafOrderKey<THandle> right) => left.CompareTo(right) >= 0;
}
