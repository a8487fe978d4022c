using System.Buffers.Binary;

namespace CallaNix.Merkle;

/// <summary>
/// The two independent commitment trees: Scope (one leaf per leaf manifest, by stable item order)
/// and Decisions (one leaf per committed decision snapshot) (spec 01 §4).
/// </summary>
public enum TreeKind
{
    /// <summary>Unset sentinel — not a valid wire value.</summary>
    None = 0,

    /// <summary>The Scope tree (one leaf per leaf manifest, by stable item order).</summary>
    Scope = 1,

    /// <summary>The Decisions tree (one leaf per committed decision snapshot).</summary>
    Decisions = 2,
}

/// <summary>
/// Supplies the per-leaf salts for the sealing process (spec 01 §4; spec 03 §6.1).
/// </summary>
public interface ILeafSaltProvider
{
    /// <summary>
    /// Returns the leaf salts for <paramref name="count"/> positions from
    /// <paramref name="firstPosition"/> of one tree (spec 01 §4).
    /// </summary>
    ValueTask<IReadOnlyList<byte[]>> DeriveAsync(TreeKind tree, long firstPosition, int count, CancellationToken ct = default);
}
