using System.Security.Cryptography;
using System.Text;
using CallaNix.Package;
using CallaNixCheck;
using static CallaNix.Tests.Fixtures;

namespace CallaNix.Tests;

public sealed class ArtifactCheckTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("artifactcheck-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    string Write(string name, byte[] bytes)
    {
        string path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    static (int Code, string Output) Run(params string[] args)
    {
        var output = new StringWriter();
        return (ArtifactCheck.Run(args, output), output.ToString());
    }

    [Fact]
    public async Task VerifiesAPackageFileAgainstItsKeyring()
    {
        using var seal = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var root = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var manifest = await ManifestAsync();
        string digest = Digest(manifest);
        byte[] bytes = (await PackageAssembler.CompleteAsync(manifest, Salts, Sealed(digest, seal))).ToBytes();
        string package = Write("paquet.json", bytes);
        string keys = Write("trousseau.json", Keyring([Entry("sceau-1", seal)], root));
        string changed = Write("modifié.json", Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(bytes).Replace("maintenir", "révoquer")));
        string notJson = Write("illisible.json", [1, 2, 3]);
        string halfChar = Write("demi-caractère.json", Encoding.UTF8.GetBytes("""{"kind":"complete","note":"\ud800"}"""));

        Assert.Equal(ArtifactCheck.Valid, Run(package, digest).Code);
        var anchored = Run(package, digest, "--keys", keys, "--root", Fingerprint(root));
        Assert.Equal(ArtifactCheck.Valid, anchored.Code);
        Assert.Contains("sceau vérifié : oui", anchored.Output);
        Assert.Equal(ArtifactCheck.Refused, Run(changed).Code);
        Assert.Equal(ArtifactCheck.Refused, Run(notJson).Code);
        Assert.Equal(ArtifactCheck.Refused, Run(notJson, "--keys", keys).Code);
        Assert.Equal(ArtifactCheck.Refused, Run(halfChar).Code);
        Assert.Equal(ArtifactCheck.Refused, Run(halfChar, "--keys", keys).Code);
        Assert.Equal(ArtifactCheck.Refused, Run(package, "--keys", keys, "--root", Fingerprint(seal)).Code);
        var usage = Run();
        Assert.Equal(ArtifactCheck.Usage, usage.Code);
        Assert.StartsWith("usage : artifactcheck <paquet.json>", usage.Output);
    }

    [Fact]
    public void RefusesMalformedCalls()
    {
        string package = Write("paquet.json", [1, 2, 3]);
        foreach (string[] args in new[]
                 {
                     new[] { package, "--keys" }, [package, "--root", "ab"], [package, "--verbose"],
                     [package, "ab", "cd"], [Path.Combine(_folder, "absent.json")],
                 })
            Assert.Equal(ArtifactCheck.Usage, Run(args).Code);
    }
}
