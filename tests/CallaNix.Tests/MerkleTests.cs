using System.Text;
using CallaNix.Merkle;

namespace CallaNix.Tests;

public class MerkleTests
{
    static byte[] Content(int i) => Encoding.UTF8.GetBytes($"feuille {i}");

    static async Task<MerkleTree> TreeAsync(int leaves, TreeKind kind = TreeKind.Decisions) =>
        await new MerkleTreeBuilder(Fixtures.Salts, sliceSize: 2)
            .BuildSingleAsync(kind, Enumerable.Range(0, leaves).Select(i => (ReadOnlyMemory<byte>)Content(i)).ToArray());

    static InclusionProof Prove(MerkleTree tree, int position) =>
        tree.Prove(position, Content(position), TestSalts.Derive(tree.Kind, position, 1)[0]);

    [Fact]
    public async Task EveryPositionProvesAgainstTheRoot()
    {
        foreach (int leaves in new[] { 1, 2, 5, 7 })
        {
            var tree = await TreeAsync(leaves);
            for (int position = 0; position < leaves; position++)
            {
                var proof = Prove(tree, position);
                Assert.True(MerkleVerifier.Verify(proof, tree.Root.Span).IsValid);
                Assert.True(MerkleVerifier.Verify(InclusionProof.FromCanonical(proof.ToCanonical()), tree.Root.Span).IsValid);
            }
        }
    }

    [Fact]
    public async Task VerifyRefusesAnAlteredProof()
    {
        var tree = await TreeAsync(5);
        var other = await TreeAsync(5, TreeKind.Scope);
        var proof = Prove(tree, 1);
        InclusionProof With(IReadOnlyList<ProofStep>? steps = null, byte[]? content = null, TreeKind? kind = null) =>
            new(kind ?? proof.Tree, proof.SchemaVersion, proof.LeafCount, proof.Position, content ?? proof.Content,
                proof.Salt, steps ?? proof.Steps, proof.Root);
        var first = proof.Steps[0];

        Assert.False(MerkleVerifier.Verify(With(content: Content(2)), tree.Root.Span).IsValid);
        Assert.False(MerkleVerifier.Verify(With([ProofStep.Sibling(first.SiblingHash, !first.SiblingOnLeft), .. proof.Steps.Skip(1)]), tree.Root.Span).IsValid);
        Assert.False(MerkleVerifier.Verify(With(proof.Steps.SkipLast(1).ToArray()), tree.Root.Span).IsValid);
        Assert.False(MerkleVerifier.Verify(With([.. proof.Steps, ProofStep.Promotion()]), tree.Root.Span).IsValid);
        Assert.False(MerkleVerifier.Verify(With(kind: TreeKind.Scope), tree.Root.Span).IsValid);
        Assert.False(MerkleVerifier.Verify(proof, other.Root.Span).IsValid);
    }

    [Fact]
    public void EmptyTreeRootIsCommittedToItsKind()
    {
        var scope = MerkleTree.FromLeafHashes(TreeKind.Scope, []).Root.ToArray();
        Assert.NotEqual(new byte[32], scope);
        Assert.NotEqual(scope, MerkleTree.FromLeafHashes(TreeKind.Decisions, []).Root.ToArray());
    }

    [Fact]
    public void OrderIsTotalAndRefusesARepeatedIdentity()
    {
        string[] items = ["c", "a", "e", "b", "d"];
        var ordered = MerkleTreeBuilder.Order(items, i => Encoding.UTF8.GetBytes(i)).Select(l => l.Handle);
        var reversed = MerkleTreeBuilder.Order(items.Reverse(), i => Encoding.UTF8.GetBytes(i)).Select(l => l.Handle);

        Assert.Equal(ordered, reversed);
        Assert.Throws<DuplicateIdentityException>(() => MerkleTreeBuilder.Order([.. items, "a"], i => Encoding.UTF8.GetBytes(i)));
    }

    [Fact]
    public async Task BuilderRefusesAMisbehavingSaltProvider()
    {
        var shortList = new TestSalts((tree, first, count) => TestSalts.Derive(tree, first, count - 1));
        var shortSalt = new TestSalts((tree, first, count) => TestSalts.Derive(tree, first, count).Select(s => s[1..]).ToArray());

        foreach (var salts in new[] { shortList, shortSalt })
            await Assert.ThrowsAsync<InvalidOperationException>(async () =>
                await new MerkleTreeBuilder(salts).BuildSingleAsync(TreeKind.Scope, [Content(0), Content(1)]));
    }
}
