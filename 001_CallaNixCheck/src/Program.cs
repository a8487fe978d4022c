using CallaNix.Package;

namespace CallaNixCheck;

public static class Program
{
    /// <summary>Point d'entrée. Délègue à <see cref="ArtifactCheck.Run"/>.</summary>
    public static int Main(string[] args)
    {
        // Run's result becomes the process exit code, so this is how the verdict is reported:
        // Valid (0), Refused (1) or Usage (2).
        return ArtifactCheck.Run(args, Console.Out);
    }
}

public static class ArtifactCheck
{
    /// <summary>Code de SORTIE d'un verdict positif : le paquet est attesté.</summary>
    public const int Valid = 0;

    /// <summary>Code de SORTIE d'un verdict négatif : le paquet est refusé.</summary>
    public const int Refused = 1;

    /// <summary>Code de SORTIE d'un APPEL INCORRECT.</summary>
    public const int Usage = 2;

    /// <summary>Le mode d'emploi imprimé en <see cref="Usage"/>.</summary>
    private const string Mode = "usage : artifactcheck <paquet.json> [empreinte-attendue-hex] [--keys <trousseau.json>] [--root <empreinte-racine-hex>]";

    /// <summary>
    /// Vérifie le paquet nommé par <paramref name="args"/>, avec le trousseau et l'empreinte de
    /// racine éventuels, écrit chaque contrôle sur <paramref name="output"/> et rend le code de
    /// sortie.
    /// </summary>
    public static int Run(string[] args, TextWriter output)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(output);

        List<string> plain = [];
        string? keysPath = null, root = null;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--keys" when i + 1 < args.Length:
                    keysPath = args[++i];
                    break;
                case "--root" when i + 1 < args.Length:
                    root = args[++i];
                    break;
                case var option when option.StartsWith("--", StringComparison.Ordinal):
                    // Option inconnue, ou option sans sa valeur.
                    output.WriteLine(Mode);
                    return Usage;
                default:
                    plain.Add(args[i]);
                    break;
            }
        }

        // Une empreinte de racine ne se confronte qu'à un trousseau.
        if (plain.Count is < 1 or > 2 || (root is not null && keysPath is null))
        {
            output.WriteLine(Mode);
            return Usage;
        }

        byte[] package, keyring = [];
        try
        {
            package = File.ReadAllBytes(plain[0]);
            if (keysPath is not null)
                keyring = File.ReadAllBytes(keysPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            output.WriteLine($"lecture impossible : {ex.Message}");
            return Usage;
        }

        KeyringInspection? inspection = null;
        KeyringLookup? lookup = null;
        if (keysPath is not null)
        {
            inspection = KeyringReader.Inspect(keyring, root);
            output.WriteLine($"trousseau : {inspection.Trust}{Detail(inspection.Detail)}");
            lookup = KeyringReader.Resolve(keyring, package);
            output.WriteLine($"clé du sceau : {lookup.Outcome}{Detail(lookup.Detail)}");
        }

        PackageVerdict verdict = PackageVerifier.Verify(package, plain.Count > 1 ? plain[1] : null, lookup?.Key);
        foreach (VerificationCheck check in verdict.Checks)
            output.WriteLine($"{(check.Passed ? "conforme" : "ÉCHEC   ")} {check.Name}{Detail(check.Detail)}");
        output.WriteLine($"type : {verdict.Kind}");
        output.WriteLine($"état probant : {verdict.SealingState}");
        output.WriteLine($"empreinte : {verdict.Digest ?? "aucune"}");
        output.WriteLine($"sceau vérifié : {(verdict.SealVerified ? "oui" : "non")}");

        // Avec un trousseau, le sceau doit être vérifié sous une clé résolue d'un trousseau
        // intègre ; avec une empreinte de racine, le trousseau doit y être ancré.
        bool valid = verdict.IsValid
            && (inspection is null
                || (lookup!.Key is not null && verdict.SealVerified
                    && inspection.Trust is not (KeyringTrust.Tampered or KeyringTrust.SignatureInvalid)))
            && (root is null || inspection!.Trust == KeyringTrust.Anchored);
        output.WriteLine(valid ? "verdict : paquet attesté" : "verdict : paquet refusé");
        return valid ? Valid : Refused;
    }

    private static string Detail(string? detail) => string.IsNullOrEmpty(detail) ? "" : " — " + detail;
}
