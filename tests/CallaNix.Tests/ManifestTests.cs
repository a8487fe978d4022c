using CallaNix.Canonical;
using CallaNix.Manifest;
using static CallaNix.Tests.Fixtures;

namespace CallaNix.Tests;

public class ManifestTests
{
    static string DecisionMode(AttestationManifest manifest) =>
        ((CanonicalString)Member(ManifestWriter.Compose(manifest), "qualification").Members["decisionMode"]).Value;

    [Fact]
    public async Task ComposeRefusesTreesBuiltOnAnotherLot()
    {
        var manifest = await ManifestAsync();
        Assert.Throws<ArgumentException>(() => ManifestWriter.Compose(manifest with { Decisions = manifest.Decisions.Take(2).ToArray() }));
    }

    [Fact]
    public async Task DecisionModeFollowsOriginsAndClosure()
    {
        Assert.Equal("fullyHuman", DecisionMode(await ManifestAsync([Decision("a"), Decision("b")])));
        Assert.Equal("mixed", DecisionMode(await ManifestAsync()));
        Assert.Equal("systemClosure", DecisionMode(await ManifestAsync([Decision("a")], ClosureMode.SystemClosure)));
    }

    [Fact]
    public async Task SealedFormCommitsToTheLists()
    {
        var manifest = await ManifestAsync();
        var open = ManifestWriter.Compose(manifest);
        var sealedForm = ManifestWriter.ComposeSealed(manifest);

        Assert.Equal(ManifestWriter.ListCommitment((CanonicalArray)Member(open, "scope").Members["items"]).ToBytes(),
            sealedForm.Members["scope"].ToBytes());
        Assert.Equal(ManifestWriter.ListCommitment((CanonicalArray)open.Members["decisions"]).ToBytes(),
            sealedForm.Members["decisions"].ToBytes());
        Assert.Equal(3, ((CanonicalInteger)Member(sealedForm, "decisions").Members["count"]).Value);
    }

    [Fact]
    public void DecisionRecordPairsTheRuleWithANonHumanOrigin()
    {
        var identity = new StableIdentity("compte", "a", "acces");
        var rule = new AppliedRule("R-1", "1", "défaut");
        Assert.Throws<ArgumentException>(() => new DecisionRecord(identity, "maintenir", DecisionOrigin.Human, "relecteur", At, rule));
        Assert.Throws<ArgumentException>(() => new DecisionRecord(identity, "maintenir", DecisionOrigin.DefaultRule, "système", At));
    }
}
