namespace CallaNix.Merkle;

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
