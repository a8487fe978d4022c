/*
 * Holds what is needed to check one leaf against a committed root: the tree kind and leaf count
 * behind the commitment, the leaf's position, its content and salt, the leaf-to-root steps and the
 * root. FromCanonical rebuilds a proof from a canonical object, and ToCanonical writes one back
 * under the same member names. Byte members travel as hexadecimal strings.
 */
using CallaNix.Canonical;

namespace CallaNix.Merkle;

/// <summary>Preuve d'inclusion : feuille, position, chemin, racine engagée.</summary>
public sealed class InclusionProof
{
    public InclusionProof(TreeKind tree, int schemaVersion, long leafCount, long position,
        ReadOnlyMemory<byte> content, ReadOnlyMemory<byte> salt,
        IReadOnlyList<ProofStep> steps, ReadOnlyMemory<byte> root)
    {
        // Only steps is null-checked, since the memory arguments are structs. An empty content or
        // salt is accepted as is, and the steps list is stored without a copy.
        ArgumentNullException.ThrowIfNull(steps);
        Tree = tree;
        SchemaVersion = schemaVersion;
        LeafCount = leafCount;
        Position = position;
        Content = content;
        Salt = salt;
        Steps = steps;
        Root = root;
    }

    public TreeKind Tree { get; }
    public int SchemaVersion { get; }
    public long LeafCount { get; }
    public long Position { get; }
    public ReadOnlyMemory<byte> Content { get; }
    public ReadOnlyMemory<byte> Salt { get; }
    public IReadOnlyList<ProofStep> Steps { get; }
    public ReadOnlyMemory<byte> Root { get; }

    /// <summary>
    /// Built anew from Tree and LeafCount on every read rather than stored.
    /// </summary>
    public RootCommitment Commitment => new(Tree, LeafCount);

    public static InclusionProof FromCanonical(CanonicalObject canonical)
    {
        ArgumentNullException.ThrowIfNull(canonical);
        var commitment = Require<CanonicalObject>(canonical, "commitment");
        var tree = TreeKindNames.Parse(Require<CanonicalString>(commitment, "tree").Value);
        var leafCount = Require<CanonicalInteger>(commitment, "leafCount").Value;
        // checked makes a schema value outside the int range throw OverflowException instead of
        // wrapping.
        var schema = checked((int)Require<CanonicalInteger>(canonical, "schema").Value);
        var position = Require<CanonicalInteger>(canonical, "position").Value;
        // Content is the only optional member and becomes an empty array when absent. Every other
        // member goes through Require.
        byte[] content = canonical.Members.TryGetValue("content", out var contentValue)
            ? Hex((CanonicalString)contentValue) : [];
        var salt = Hex(Require<CanonicalString>(canonical, "salt"));
        var root = Hex(Require<CanonicalString>(canonical, "root"));
        var steps = new List<ProofStep>();
        foreach (var value in Require<CanonicalArray>(canonical, "path").Items)
        {
            var obj = value as CanonicalObject
                      ?? throw new FormatException("Une étape du chemin est un objet.");
            // The mere presence of the key promoted makes the step a promotion, whatever its
            // value. Such a step carries no sibling hash.
            if (obj.Members.ContainsKey("promoted"))
            {
                steps.Add(ProofStep.Promotion());
                continue;
            }
            var side = Require<CanonicalString>(obj, "side").Value;
            steps.Add(ProofStep.Sibling(Hex(Require<CanonicalString>(obj, "sibling")),
                side == "left"));
        }
        return new InclusionProof(tree, schema, leafCount, position, content, salt, steps, root);
    }

    /// <summary>
    /// Throws the same FormatException whether the member is missing or holds another canonical
    /// type.
    /// </summary>
    private static T Require<T>(CanonicalObject obj, string name) where T : CanonicalValue =>
        obj.Members.TryGetValue(name, out var value) && value is T typed
            ? typed
            : throw new FormatException("Champ « " + name + " » absent ou d'un type inattendu.");

    private static byte[] Hex(CanonicalString value) => Convert.FromHexString(value.Value);

    public CanonicalObject ToCanonical()
    {
        var path = new CanonicalArray();
        foreach (var step in Steps)
        {
            path.Add(step.ToCanonical());
        }
        return new CanonicalObject()
            .Set("commitment", Commitment.ToCanonical())
            .SetHex("content", Content)
            .Set("path", path)
            .Set("position", Position)
            .SetHex("root", Root)
            .SetHex("salt", Salt)
            .Set("schema", SchemaVersion);
    }
}
