using System.Buffers;
using System.Security.Cryptography;

namespace CallaNix.Hashing;

/// <summary>
/// SHA-256, seul algorithme des merkle-roots.
///
/// Un produit de signature n'est vérifiable que si sa construction l'est par
/// n'importe quel tiers.
/// </summary>
public static class ArtifactHash
{
    public const string Algorithm = "SHA-256";

    /// <summary>Longueur du hash, en octets.</summary>
    public const int Size = 32;

    /// <summary>
    /// Inputs up to this many bytes in total are joined on the stack. Longer ones use a pooled
    /// array.
    /// </summary>
    private const int StackThreshold = 512;

    /// <summary>Empreinte d'un tampon.</summary>
    public static byte[] Compute(ReadOnlySpan<byte> data) => SHA256.HashData(data);

    /// <summary>
    /// Empreinte de la concaténation de trois tampons, sans allocation de la
    /// concaténation pour les tampons courts.
    /// </summary>
    public static void Compute(
        ReadOnlySpan<byte> first,
        ReadOnlySpan<byte> second,
        ReadOnlySpan<byte> third,
        Span<byte> destination)
    {
        // Only a span of exactly 32 bytes is accepted; shorter and longer ones are rejected alike.
        if (destination.Length != Size)
            throw new ArgumentException($"La destination fait {Size} octets.", nameof(destination));

        int total = first.Length + second.Length + third.Length;
        byte[]? rented = null;
        // Pooled arrays may be longer than requested, and the stack buffer is always 512 bytes.
        // The slice below keeps the hash to exactly the joined input.
        Span<byte> buffer = total <= StackThreshold
            ? stackalloc byte[StackThreshold]
            : (rented = ArrayPool<byte>.Shared.Rent(total));
        buffer = buffer[..total];
        try
        {
            // The digest equals SHA-256 of first, second and third joined with no separator.
            first.CopyTo(buffer);
            second.CopyTo(buffer[first.Length..]);
            third.CopyTo(buffer[(first.Length + second.Length)..]);
            SHA256.HashData(buffer, destination);
        }
        finally
        {
            // Only a pooled array goes back to the pool; the stack buffer needs no release.
            if (rented is not null)
                ArrayPool<byte>.Shared.Return(rented);
        }
    }

    /// <summary>Empreinte de la concaténation de trois tampons, en tableau neuf.</summary>
    public static byte[] Compute(ReadOnlySpan<byte> first, ReadOnlySpan<byte> second, ReadOnlySpan<byte> third)
    {
        byte[] hash = new byte[Size];
        Compute(first, second, third, hash);
        return hash;
    }

    /// <summary>Comparaison en temps constant.</summary>
    public static bool Equal(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right) =>
        left.Length == right.Length && CryptographicOperations.FixedTimeEquals(left, right);
}
