using CallaNix.Canonical;

namespace CallaNix.Merkle;

/// <summary>
/// Les quatre octets de domaine — engagés avec la racine, donc prouvés.
/// </summary>
public static class MerkleDomains
{
    /// <summary>
    /// These four values must stay distinct. They serve both as hash prefixes and as committed
    /// fields, so changing one changes every root.
    /// </summary>
    public const byte Leaf = 0x00;
    public const byte Node = 0x01;
    public const byte Empty = 0x02;
    public const byte Root = 0x03;

    public static CanonicalObject ToCanonical() => new CanonicalObject()
        .Set("empty", (long)Empty)
        .Set("leaf", (long)Leaf)
        .Set("node", (long)Node)
        .Set("root", (long)Root);
}
