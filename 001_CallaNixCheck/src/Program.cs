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
}
