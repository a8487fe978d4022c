/*
 * Keeps the leaf hashes of one tree as a flat array of 32-byte slots and computes the root once,
 * in the constructor. The raw hierarchy hashes neighbouring pairs level by level and carries a
 * lone last node up unchanged. That result is then hashed together with a commitment to the kind
 * and the leaf count. Prove replays the same folding and records, for one position, the sibling or
 * promotion met at each level.
 */
using CallaNix.Hashing;

namespace CallaNix.Merkle;

/// <summary>Arbre du profil EVVARO. La racine engage l'arbre et le nombre exact de
/// feuilles avant la hiérarchie.</summary>
public sealed class MerkleTree
{
    private const int HASH_LENGTH = 32;

    private readonly byte[] _leafHashes;

    private MerkleTree(TreeKind kind, byte[] leafHashes)
    {
        Kind = kind;
        _leafHashes = leafHashes;
        // FromLeafHashes rejects lengths that are not a multiple of 32. FromOwnedLeafHashes does
        // not check, so its caller must supply whole slots.
        LeafCount = leafHashes.Length / HASH_LENGTH;
        Commitment = new RootCommitment(kind, LeafCount);
        Root = ComputeRoot(Commitment, leafHashes);
    }

    public TreeKind Kind { get; }
    public long LeafCount { get; }
    public RootCommitment Commitment { get; }
    public ReadOnlyMemory<byte> Root { get; }

    public ReadOnlyMemory<byte> LeafHashes => _leafHashes;

    public static MerkleTree FromLeafHashes(TreeKind kind, ReadOnlySpan<byte> leafHashes)
    {
        TreeKindNames.Of(kind);
        if (leafHashes.Length % HASH_LENGTH != 0)
        {
            throw new ArgumentException(
                $"La suite d'empreintes doit être un multiple de {HASH_LENGTH} octets ; reçu {leafHashes.Length}.",
                nameof(leafHashes));
        }
        // ToArray copies the caller's bytes, so later writes to their buffer cannot change the
        // tree or its computed root.
        return new MerkleTree(kind, leafHashes.ToArray());
    }

    /// <summary>Les empreintes appartiennent déjà à l'appelant ; on ne recopie pas.</summary>
    internal static MerkleTree FromOwnedLeafHashes(TreeKind kind, byte[] leafHashes) =>
        new(kind, leafHashes);

    public ReadOnlyMemory<byte> LeafHashAt(long position)
    {
        EnsurePosition(position);
        return new ReadOnlyMemory<byte>(_leafHashes, checked((int)(position * HASH_LENGTH)),
            HASH_LENGTH);
    }

    public InclusionProof Prove(long position, ReadOnlyMemory<byte> content, ReadOnlyMemory<byte> salt)
    {
        EnsurePosition(position);
        // Rehashes salt and content first, so a proof is only issued for data that reproduces the
        // stored leaf.
        var claim = MerkleTreeBuilder.HashLeaf(salt.Span, content.Span);
        if (!ArtifactHash.Equal(claim, LeafHashAt(position).Span))
        {
            throw new InvalidOperationException(
                "Le contenu et l'aléa fournis ne reproduisent pas l'empreinte de la feuille à cette "
                + "position. Une preuve produite sur ces bases ne se vérifierait pas ; elle est refusée "
                + "ici plutôt que là-bas.");
        }
        var steps = new List<ProofStep>();
        var level = (ReadOnlySpan<byte>)_leafHashes;
        var count = checked((int)LeafCount);
        var index = checked((int)position);
        // Each pass rebuilds one level as FoldToRawRoot does and records exactly one step for the
        // node at index. Take 5 leaves and position 2. Level 0 records leaf 3 on the right. Level
        // 1 (3 nodes, index 1) records node 0 on the left. Level 2 (2 nodes, index 0) records node
        // 1 on the right.
        while (count > 1)
        {
            var parentCount = (count + 1) / 2;
            var next = new byte[parentCount * HASH_LENGTH];
            for (var i = 0; i < count; i += 2)
            {
                var target = next.AsSpan((i / 2) * HASH_LENGTH, HASH_LENGTH);
                if (i + 1 < count)
                {
                    var left = Slot(level, i);
                    var right = Slot(level, i + 1);
                    if (i == index)
                    {
                        steps.Add(ProofStep.Sibling(right.ToArray(), false));
                    }
                    else if (i + 1 == index)
                    {
                        steps.Add(ProofStep.Sibling(left.ToArray(), true));
                    }
                    MerkleTreeBuilder.HashNode(left, right, target);
                }
                else
                {
                    if (i == index)
                    {
                        // A lone last node moves up unhashed. With 5 leaves and position 4, the
                        // path is therefore promotion, promotion, then node 0 on the left.
                        steps.Add(ProofStep.Promotion());
                    }
                    Slot(level, i).CopyTo(target);
                }
            }
            index /= 2;
            level = next;
            count = parentCount;
        }
        // Schema is fixed at 1. Root is the committed root, not the raw fold, so a matching check
        // must apply the commitment after the steps.
        return new InclusionProof(Kind, 1, LeafCount, position, content, salt, steps, Root);
    }

    internal static byte[] ComputeRoot(RootCommitment commitment, ReadOnlySpan<byte> leafHashes)
    {
        var commitmentBytes = commitment.ToBytes();
        // An empty tree's root depends on the commitment alone. Binding the count matters because
        // leaves a, b, c fold to HashNode(HashNode(a,b), c), the same raw root as the two leaves
        // HashNode(a,b) and c.
        return leafHashes.IsEmpty
            ? MerkleTreeBuilder.HashEmptyRoot(commitmentBytes)
            : MerkleTreeBuilder.HashRoot(commitmentBytes, FoldToRawRoot(leafHashes));
    }

    /// <summary>La hiérarchie nue à promotions fixes, avant le couplage engagement/racine.</summary>
    private static byte[] FoldToRawRoot(ReadOnlySpan<byte> leafHashes)
    {
        var level = leafHashes;
        var count = level.Length / HASH_LENGTH;
        while (count > 1)
        {
            var parentCount = (count + 1) / 2;
            var next = new byte[parentCount * HASH_LENGTH];
            for (var i = 0; i < count; i += 2)
            {
                var target = next.AsSpan((i / 2) * HASH_LENGTH, HASH_LENGTH);
                if (i + 1 < count)
                {
                    MerkleTreeBuilder.HashNode(Slot(level, i), Slot(level, i + 1), target);
                }
                else
                {
                    Slot(level, i).CopyTo(target);
                }
            }
            level = next;
            count = parentCount;
        }
        return level.ToArray();
    }

    private static ReadOnlySpan<byte> Slot(ReadOnlySpan<byte> level, int index) =>
        level.Slice(index * HASH_LENGTH, HASH_LENGTH);

    private void EnsurePosition(long position)
    {
        if (position < 0 || position >= LeafCount)
        {
            throw new ArgumentOutOfRangeException(nameof(position), position,
                $"L'arbre compte {LeafCount} feuille(s).");
        }
    }
}
