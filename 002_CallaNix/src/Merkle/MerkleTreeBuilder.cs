using CallaNix.Hashing;

namespace CallaNix.Merkle;

/// <summary>
/// Construction des deux arbres : l'ordre stable, puis la condensation des
/// feuilles en tranches.
/// </summary>
public sealed class MerkleTreeBuilder
{
    /// <summary>Taille d'un aléa de feuille — 256 bits.</summary>
    public const int SaltLength = 32;

    /// <summary>
    /// Taille maximale d'une tranche pour l'<b>aléa par feuille</b> (impératif
    /// HOSTED-MERKLE-SLICE-5K) : un lot de 100 000 items passe en 20 tranches.
    /// </summary>
    /// <remarks>
    /// Ce plafond borne <b>la constitution d'un aléa</b>, et non la construction
    /// de l'arbre : celle-ci reçoit d'un coup les hachés de toutes les feuilles.
    /// </remarks>
    public const int MaxSliceSize = 5_000;

    private readonly ILeafSaltProvider _salts;
    private readonly int _sliceSize;

    /// <summary>
    /// sliceSize only bounds how many salts a single provider call must return. It must lie between
    /// 1 and MaxSliceSize.
    /// </summary>
    public MerkleTreeBuilder(ILeafSaltProvider salts, int sliceSize = MaxSliceSize)
    {
        ArgumentNullException.ThrowIfNull(salts);
        ArgumentOutOfRangeException.ThrowIfLessThan(sliceSize, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(sliceSize, MaxSliceSize);

        _salts = salts;
        _sliceSize = sliceSize;
    }

    /// <summary>
    /// Ordonne les items : ordinal des octets sur l'identité stable UTF-8.
    /// </summary>
    /// <exception cref="DuplicateIdentityException">
    /// Deux items portent la même identité stable.
    /// </exception>
    public static IReadOnlyList<OrderedLeaf<THandle>> Order<THandle>(
        IEnumerable<THandle> items, Func<THandle, ReadOnlyMemory<byte>> identityOf)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(identityOf);

        // On trie des clés, pas des résultats : comparer deux ReadOnlyMemory
        // comparerait leurs références, jamais leurs octets.
        var keys = new List<LeafOrderKey<THandle>>();

        foreach (var handle in items)
            keys.Add(new LeafOrderKey<THandle>(identityOf(handle), handle));

        // Leaves are ordered by LeafOrderKey's comparison. Equal identities therefore end up side
        // by side, which is why the loop below compares only neighbours. An empty input yields an
        // empty array.
        keys.Sort();

        var ordered = new OrderedLeaf<THandle>[keys.Count];

        for (var i = 0; i < keys.Count; i++)
        {
            // A comparison of 0 between neighbours means a duplicate identity, and the whole batch
            // is refused rather than one item being kept.
            if (i > 0 && keys[i - 1].CompareTo(keys[i]) == 0)
                throw new DuplicateIdentityException(keys[i].Identity);

            // A position is the sorted index, so positions run 0 to n-1 with no gap, whatever
            // order the items arrived in.
            ordered[i] = new OrderedLeaf<THandle>(i, keys[i].Handle, keys[i].Identity);
        }

        return ordered;
    }

    /// <summary>
    /// Condense les items ordonnés en haschant chaque feuille avec son propre aléa.
    /// </summary>
    /// <param name="ordered">Items déjà passés par <see cref="Order{THandle}"/> : l'ordre est donné, il n'est pas refait ici.</param>
    /// <param name="decisionContentOf">
    /// Octets d'une décision telle que l'attestation l'a canonisée — fournie par l'appelant,
    /// parce que la canonicalisation n'appartient pas à ce bloc.
    /// </param>
    /// <remarks>
    /// Les feuilles vont par tranches, parce que le <b>nombre d'aléas</b> dérivés
    /// par appel ne dépasse jamais la taille d'une tranche. Mais ce plafond n'est
    /// pas celui du calcul suivant : <see cref="MerkleTree.FromOwnedLeafHashes"/>
    /// reçoit les hachés de toutes les feuilles, sans tranches.
    /// </remarks>
    public async ValueTask<MerkleForest> BuildAsync<THandle>(
        IReadOnlyList<OrderedLeaf<THandle>> ordered,
        Func<OrderedLeaf<THandle>, ReadOnlyMemory<byte>> decisionContentOf,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ordered);
        ArgumentNullException.ThrowIfNull(decisionContentOf);

        var count = ordered.Count;

        // Un hachage fait 32 octets (SHA-256), autant qu'un aléa.
        var scopeHashes = new byte[count * SaltLength];
        // Leaf k occupies bytes k*32 to k*32+31 of each buffer. For example, 100,000 leaves take
        // 3,200,000 bytes per tree.
        var decisionHashes = new byte[count * SaltLength];

        // With 12,001 leaves and slices of 5,000, this makes three slices: 0 (5,000), 5,000
        // (5,000) and 10,000 (2,001). With no leaves the loop never runs, and each tree is built
        // from an empty buffer.
        for (var first = 0; first < count; first += _sliceSize)
        {
            var size = Math.Min(_sliceSize, count - first);

            // Each tree gets its own salts for the same positions. The provider receives the
            // absolute offset of the slice, not a slice number.
            var scopeSalts = await DeriveSliceAsync(TreeKind.Scope, first, size, ct).ConfigureAwait(false);
            var decisionSalts = await DeriveSliceAsync(TreeKind.Decisions, first, size, ct).ConfigureAwait(false);

            HashSlice(ordered, decisionContentOf, first, size, scopeSalts, decisionSalts, scopeHashes, decisionHashes);
        }

        // Both trees share the same leaf count and positions, so a position identifies one item in
        // either tree.
        return new MerkleForest(
            MerkleTree.FromOwnedLeafHashes(TreeKind.Scope, scopeHashes),
            MerkleTree.FromOwnedLeafHashes(TreeKind.Decisions, decisionHashes));
    }

    /// <summary>
    /// Un seul arbre, d'un type donné, sur des contenus fournis dans leur ordre.
    /// </summary>
    public async ValueTask<MerkleTree> BuildSingleAsync(
        TreeKind kind, IReadOnlyList<ReadOnlyMemory<byte>> contents, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(contents);

        // Valider avant le premier await : une erreur de programmation doit se
        // voir, pas se perdre dans la Task qui allait mourir à l'intérieur.
        TreeKindNames.Of(kind);

        // Contents are hashed in the order given and are not sorted or checked for duplicates
        // here.
        var hashes = new byte[contents.Count * SaltLength];

        for (var first = 0; first < contents.Count; first += _sliceSize)
        {
            var size = Math.Min(_sliceSize, contents.Count - first);
            var salts = await DeriveSliceAsync(kind, first, size, ct).ConfigureAwait(false);

            for (var k = 0; k < size; k++)
                HashLeaf(
                    salts[k],
                    contents[first + k].Span,
                    hashes.AsSpan((first + k) * SaltLength, SaltLength));
        }

        return MerkleTree.FromOwnedLeafHashes(kind, hashes);
    }

    /// <summary>
    /// H(LeafPrefix || salt || content).
    /// </summary>
    /// <remarks>
    /// Surcharge <b>allouante</b>, pour les essais et les exemples. Le hot path
    /// passe par <see cref="HashLeaf(ReadOnlySpan{byte}, ReadOnlySpan{byte}, Span{byte})"/>,
    /// qui n'alloue pas — une répétition sur 100 000 feuilles ne doit pas
    /// produire 100 000 tableaux.
    /// </remarks>
    public static byte[] HashLeaf(ReadOnlySpan<byte> salt, ReadOnlySpan<byte> content)
    {
        var hash = new byte[SaltLength];
        HashLeaf(salt, content, hash);
        return hash;
    }

    /// <summary>H(LeafPrefix || salt || content), écrit dans <paramref name="destination"/> sans allocation.</summary>
    /// <param name="destination">Exactement <see cref="SaltLength"/> octets.</param>
    public static void HashLeaf(ReadOnlySpan<byte> salt, ReadOnlySpan<byte> content, Span<byte> destination)
    {
        // A salt of the wrong length is rejected before hashing, so it can never produce a hash.
        if (salt.Length != SaltLength)
            throw new ArgumentException(
                $"Un aléa de feuille fait {SaltLength} octets ; reçu {salt.Length}.", nameof(salt));

        ArtifactHash.Compute(LeafPrefix, salt, content, destination);
    }

    /// <summary>H(NodePrefix || left || right).</summary>
    public static byte[] HashNode(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right) =>
        ArtifactHash.Compute(NodePrefix, left, right);

    /// <summary>H(NodePrefix || left || right), dans un tampon fourni.</summary>
    /// <param name="destination">Exactement <see cref="SaltLength"/> octets.</param>
    public static void HashNode(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right, Span<byte> destination) =>
        ArtifactHash.Compute(NodePrefix, left, right, destination);

    /// <summary>H(RootPrefix || commitment || rawRoot).</summary>
    public static byte[] HashRoot(ReadOnlySpan<byte> commitmentBytes, ReadOnlySpan<byte> rawRoot) =>
        ArtifactHash.Compute(RootPrefix, commitmentBytes, rawRoot);

    /// <summary>H(EmptyPrefix || commitment) : la racine d'un arbre sans feuille n'est pas 32 octets de zéro.</summary>
    public static byte[] HashEmptyRoot(ReadOnlySpan<byte> commitmentBytes) =>
        ArtifactHash.Compute(EmptyPrefix, commitmentBytes, ReadOnlySpan<byte>.Empty);

    private static void HashSlice<THandle>(
        IReadOnlyList<OrderedLeaf<THandle>> ordered,
        Func<OrderedLeaf<THandle>, ReadOnlyMemory<byte>> decisionContentOf,
        int first,
        int size,
        IReadOnlyList<byte[]> scopeSalts,
        IReadOnlyList<byte[]> decisionSalts,
        byte[] scopeHashes,
        byte[] decisionHashes)
    {
        for (var k = 0; k < size; k++)
        {
            var leaf = ordered[first + k];
            // Worked example: leaf 5,003 lands at offset 160,096 in both buffers.
            var offset = (first + k) * SaltLength;

            HashLeaf(scopeSalts[k], leaf.Identity.Span, scopeHashes.AsSpan(offset, SaltLength));
            // decisionContentOf is called exactly once per leaf. Its bytes are hashed with the
            // decision salt, never with the scope salt.
            HashLeaf(decisionSalts[k], decisionContentOf(leaf).Span, decisionHashes.AsSpan(offset, SaltLength));
        }
    }

    private async ValueTask<IReadOnlyList<byte[]>> DeriveSliceAsync(
        TreeKind kind, int first, int size, CancellationToken ct)
    {
        var salts = await _salts.DeriveAsync(kind, first, size, ct).ConfigureAwait(false);

        // A short list would index past its end, and a long one would mean the salts do not match
        // the positions. Both are refused before any leaf of the slice is hashed.
        if (salts.Count != size)
            throw new InvalidOperationException(
                $"Le fournisseur d'aléas a rendu {salts.Count} valeur(s) pour {size} demandée(s).");

        // A provider fault surfaces here as InvalidOperationException, not as the
        // ArgumentException that HashLeaf throws.
        foreach (var salt in salts)
            if (salt is null || salt.Length != SaltLength)
                throw new InvalidOperationException($"Un aléa de feuille fait {SaltLength} octets.");

        return salts;
    }

    /// <summary>
    /// The single-byte prefixes separate leaf, node, root and empty-root hashes, so a hash from one
    /// kind cannot stand in for another.
    /// </summary>
    private static readonly byte[] LeafPrefix = new[] { MerkleDomains.Leaf };
    private static readonly byte[] NodePrefix = new[] { MerkleDomains.Node };
    private static readonly byte[] RootPrefix = new[] { MerkleDomains.Root };
    private static readonly byte[] EmptyPrefix = new[] { MerkleDomains.Empty };
}

/// <summary>
/// Deux items du lot portent la même identité stable.
/// </summary>
/// <remarks>
/// <b>Refus silencieux interdit.</b> Sans cette erreur, deux items au même nom
/// rendent l'index non discriminant : l'exportateur devrait deviner lequel
/// prouver — le même risque qu'un chemin ambigu, et la même sanction.
/// </remarks>
public sealed class DuplicateIdentityException : InvalidOperationException
{
    /// <summary>L'identité que deux items se disputent.</summary>
    public ReadOnlyMemory<byte> Identity { get; }

    public DuplicateIdentityException() : base("Deux items du lot portent la même identité stable.") { }
    public DuplicateIdentityException(string message) : base(message) { }
    public DuplicateIdentityException(string message, Exception innerException) : base(message, innerException) { }

    /// <summary>
    /// The identity is decoded as UTF-8 only for the message. Invalid bytes show up as replacement
    /// characters, while Identity keeps the raw bytes.
    /// </summary>
    public DuplicateIdentityException(ReadOnlyMemory<byte> identity)
        : base("Deux items du lot portent la même identité stable : "
               + System.Text.Encoding.UTF8.GetString(identity.Span))
    {
        Identity = identity;
    }
}
