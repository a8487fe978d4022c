using CallaNix.Canonical;
using CallaNix.Package;
using static CallaNix.Tests.Fixtures;

namespace CallaNix.Tests;

public class ClosureTests
{
    static readonly string[] Leaves = new[] { Leaf("a"), Leaf("b"), Leaf("c") }.Order(StringComparer.Ordinal).ToArray();

    static byte[] Package(CanonicalObject closure) => PackageAssembler.Closure(closure, SealingStatement.Unanchored).ToBytes();

    static PackageVerdict Verify(CanonicalObject closure) => PackageVerifier.Verify(Package(closure));

    [Fact]
    public void ClosurePositionOfFindsAnAttestation()
    {
        byte[] package = Package(Closure(Leaves, 3, 3));
        Assert.Equal(2, PackageVerifier.ClosurePositionOf(package, Leaves[2].ToUpperInvariant()));
        Assert.Equal(-1, PackageVerifier.ClosurePositionOf(package, Leaf("absente")));
    }

    [Fact]
    public void AggregationMustBeOrderedAndCoverageMustAddUp()
    {
        Assert.False(Passed(Verify(Closure(Leaves.Reverse().ToArray(), 3, 3)), "aggregation.order"));
        var unbalanced = Closure(Leaves, 3, 3);
        Member(unbalanced, "coverage").Set("unattestedLots", 1L);
        Assert.False(Passed(Verify(unbalanced), "coverage"));
        Assert.False(Passed(Verify(Closure(Leaves, 5, 4)), "coverage"));
    }

    [Fact]
    public void ARectificationNamesAWellFormedPredecessor()
    {
        CanonicalObject Rectification(string? previous)
        {
            var closure = Closure(Leaves, 3, 3);
            Member(closure, "header").Set("schema", 3L).Set("rectificationRank", 2L).Set("previous", previous);
            return closure;
        }

        Assert.True(Passed(Verify(Rectification(Leaf("précédente"))), "chaining"));
        Assert.False(Passed(Verify(Rectification(null)), "chaining"));
        Assert.False(Passed(Verify(Rectification(Leaf("précédente").ToUpperInvariant())), "chaining"));
    }

    [Fact]
    public void DecisionsSectionMustMatchItsCountAndRoot()
    {
        CanonicalObject WithDecisions(long count, string root)
        {
            var closure = Closure(Leaves, 3, 3);
            closure.Set("decisions", new CanonicalObject()
                .Set("count", count)
                .Set("leaves", new CanonicalArray().Add(Leaf("d1")).Add(Leaf("d2")))
                .Set("root", root));
            Member(closure, "coverage").Set("uncoveredDecisions", 2L);
            return closure;
        }

        Assert.True(Verify(WithDecisions(2, Root([Leaf("d1"), Leaf("d2")]))).IsValid);
        Assert.False(Passed(Verify(WithDecisions(3, Root([Leaf("d1"), Leaf("d2")]))), "decisions.count"));
        Assert.False(Passed(Verify(WithDecisions(2, Root([Leaf("d2"), Leaf("d1")]))), "decisions.root"));
    }
}
