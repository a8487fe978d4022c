using System;
using CallaNix.Canonical;
using CallaNix.Hashing;
using CallaNix.Merkle;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CallaNix.Package;

/// <summary>
/// Vérifie un paquet scellé sans l'application et sans aucun tiers.
/// </summary>
/// <remarks>
/// <para>
/// Chaque contrôle est rapporté individuellement : c'est ce qui permet à un auditeur
/// de savoir <em>quoi</em> a résisté, et non seulement que l'ensemble a réussi.
/// </para>
/// <para>
/// Un contrôle non vérifiable est rapporté comme tel, sans être réputé réussi : l'absence
/// de sceau, par exemple, n'est pas une défaillance de l'empreinte mais une preuve que
/// l'engagement du porteur n'a pas été fourni.
/// </para>
/// </remarks>
public static partial class PackageVerifier
{
  /// <summary>
  /// Premier schéma auquel le paquet porte le chaînage des rectifications, donc un
  /// prédécesseur explicite. Un paquet antérieur n'en déclare pas et demeure vérifiable,
  /// au même titre que les autres archives conservées sans être réécrites.
  /// </summary>
  const long ChainedSchema = 3;

  /// <summary>
  /// Vérifie un paquet scellé.
  /// </summary>
  /// <param name="packageUtf8">Le paquet : bloc de forme scellée accompagné du bloc de l'attestation.</param>
  /// <param name="expectedDigestHex">
  /// Empreinte attendue, telle que la tient une archive indépendante du producteur : elle
  /// établit qu'il s'agit bien de l'artefact attendu.
  /// </param>
  /// <param name="sealKey">
  /// Clé publique offline du signataire du sceau : elle établit que le sceau a été émis par
  /// ce signataire. Sans elle, l'origine reste déclarative ; avec elle, une signature absente
  /// ou invalide devient un échec explicite.
  /// </param>
  public static PackageVerdict Verify(
    ReadOnlySpan<byte> packageUtf8,
    string? expectedDigestHex = null,
    SealVerificationKey? sealKey = null)
  {
    bool sealSignatureChecked = false;
    List<VerificationCheck> checks = [];
    CanonicalObject package;
    string kind, sealingState;
    string? digest = null;

    // On a parse failure the verdict has kind and state "unknown", no digest and a single failed
    // "format" check.
    try
    { package = CanonicalJson.Parse(packageUtf8); }
    catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException)
    {
      checks.Add(new VerificationCheck("format", false, ex.Message));
      return new PackageVerdict(false, "unknown", "unknown", null, checks);
    }

    // Read before the guarded block so the verdict carries kind and sealing state even when a
    // later check throws. A missing value becomes "unknown".
    kind = Str(package, "kind") ?? "unknown";
    sealingState = Str(Obj(package, "sealing"), "state") ?? "unknown";

    try
    {
      string specification = Str(package, "specification") ?? string.Empty;
      // Exact match on the specification string. An absent value is reported as "absente" rather
      // than shown empty.
      Check(checks, "specification", specification == "EVVARO-SignOff-Verification/1",
        specification.Length == 0 ? "absente" : specification);

      // Closures have their own digest and structure checks and return early. They never reach the
      // attestation schema check below, which requires schema 1.
      if (kind == "closure")
      {
        digest = VerifyClosure(checks, package, expectedDigestHex);
        sealSignatureChecked = CheckSealingState(checks, Obj(package, "sealing"), sealingState, digest, sealKey);
        return new PackageVerdict(
          checks.TrueForAll(static c => c.Passed), kind, sealingState, digest, checks, sealSignatureChecked);
      }

      CanonicalObject attestation = Obj(package, "attestation")
        ?? throw new FormatException("Bloc « attestation » absent.");

      // The digest covers only the canonical bytes of the attestation block. The package's own
      // "digest" field and its "sealing" block sit outside it, so the seal can change without
      // changing this value.
      digest = Convert.ToHexStringLower(ArtifactHash.Compute(attestation.ToBytes()));
      string declaredDigest = Str(package, "digest") ?? string.Empty;
      // Ordinal, case-sensitive comparison. The computed value is lowercase hex, so a declared
      // digest in uppercase fails here even when the bytes match.
      Check(checks, "digest", digest == declaredDigest,
        digest == declaredDigest ? digest : $"recalculée {digest}, déclarée {declaredDigest}");

      // Le paquet fournit toujours l'empreinte qu'il prétend présenter, donc il s'auto-valide
      // dès qu'il est intègre, ce qu'il soit authentique ou la copie d'une preuve antérieure.
      // La seule référence qu'un paquet ne peut pas réécrire est celle que tient, hors du
      // paquet, l'institution à qui le porteur l'a transmis pour inscription. Lorsqu'elle est
      // fournie, un artefact avec une autre empreinte produit un échec net.
      if (expectedDigestHex is not null)
      {
        // Unlike the declared digest, the externally held value is compared case-insensitively, so
        // either hex case passes.
        bool matches = string.Equals(digest, expectedDigestHex, System.StringComparison.OrdinalIgnoreCase);
        Check(checks, "digest.expected", matches,
          matches ? "conforme à l'empreinte tenue par le tiers" : $"attendue {expectedDigestHex}");
      }

      CanonicalObject header = Obj(attestation, "header")
        ?? throw new FormatException("Bloc « header » absent.");
      CanonicalObject cryptography = Obj(attestation, "cryptography")
        ?? throw new FormatException("Bloc « cryptography » absent.");

      long schema = Int(header, "schema");
      long canonicalization = Int(header, "canonicalization");
      string algorithm = Str(cryptography, "hash") ?? string.Empty;
      // Every value must match exactly. Any other schema, canonicalization or algorithm fails this
      // check but the remaining checks still run.
      Check(checks, "schema", schema == 1 && canonicalization == 1 && algorithm == "SHA-256",
        $"schéma {schema}, canonicalisation {canonicalization}, hachage {algorithm}");

      CanonicalObject trees = Obj(cryptography, "trees")
        ?? throw new FormatException("Bloc « trees » absent.");

      // An unknown kind records a failed check instead of throwing, so the verdict is simply
      // false.
      switch (kind)
      {
        case "complete":
          VerifyComplete(checks, package, attestation, trees);
          break;
        case "ponctual":
          VerifyPonctual(checks, package, trees);
          break;
        default:
          Check(checks, "kind", false, $"mode inconnu « {kind} »");
          break;
      }

      // Le sceau lie à un charge bien distincte de ces preuves : il ne prend donc aucune part
      // au propos qu'elles soutiennent. Il est vérifié ici pour qu'un auditeur le constate sur
      // la même place que celles-ci, au lieu d'avoir à le chercher ailleurs. Sa portée s'arrête
      // là où commence celle des preuves, et le rapport le dit.
      sealSignatureChecked = CheckSealingState(checks, Obj(package, "sealing"), sealingState, digest, sealKey);
    }
    catch (Exception ex) when (ex is FormatException or InvalidCastException or ArgumentException
      or InvalidOperationException or OverflowException)
    {
      // Un paquet mal formé n'échoue jamais en levant : il produit un verdict.
      checks.Add(new VerificationCheck("format", false, ex.Message));
    }

    // Overall success needs every recorded check to pass. Without an expected digest, no
    // "digest.expected" check is recorded, so the verdict can pass on self-consistency alone.
    return new PackageVerdict(
      checks.TrueForAll(static c => c.Passed), kind, sealingState, digest, checks, sealSignatureChecked);
  }

  /// <summary>
  /// Vérifie la signature d'un bloc de sceau contre sa clé publique offline et l'empreinte
  /// laissée par son signataire.
  /// </summary>
  /// <remarks>
  /// Expose la vérification que le vérifieur d'un paquet attestation/clôture applique au
  /// bloc <c>sealing</c>, pour un consommateur qui voit la signature, la clé et l'empreinte
  /// sur des canaux distincts et n'a pas le paquet complet sous la main.
  /// </remarks>
  public static bool VerifySealSignature(
    string algorithm,
    ReadOnlySpan<byte> subjectPublicKeyInfo,
    string charge,
    string signatureBase64)
  {
    // Invalid base64 throws FormatException. Key import and an unknown algorithm throw
    // CryptographicException rather than returning false.
    byte[] signature = Convert.FromBase64String(signatureBase64);
    // The signature covers the UTF-8 bytes of the charge string.
    byte[] message = System.Text.Encoding.UTF8.GetBytes(charge);
    int consumed;

    switch (algorithm)
    {
      case "ecdsa-p256-sha256":
        // The ECDSA signature must be DER-encoded (RFC 3279 sequence), not the fixed-length r||s
        // form.
        using (ECDsa ecdsa = ECDsa.Create())
        {
          ecdsa.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out consumed);
          return ecdsa.VerifyData(message, signature, HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
        }
      case "rsa-pkcs1-sha256":
        using (RSA rsa = RSA.Create())
        {
          rsa.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out consumed);
          return rsa.VerifyData(message, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
      default:
        throw new CryptographicException($"Algorithme de sceau non reconnu : « {algorithm} ».");
    }
  }

  static string VerifyClosure(List<VerificationCheck> checks, CanonicalObject package, string? expectedDigestHex)
  {
    CanonicalObject closure = Obj(package, "closure")
      ?? throw new FormatException("Bloc « closure » absent.");

    string digest = Convert.ToHexStringLower(ArtifactHash.Compute(closure.ToBytes()));
    string declaredDigest = Str(package, "digest") ?? string.Empty;
    Check(checks, "digest", digest == declaredDigest,
      digest == declaredDigest ? digest : $"recalculée {digest}, déclarée {declaredDigest}");

    if (expectedDigestHex is not null)
    {
      bool matches = string.Equals(digest, expectedDigestHex, System.StringComparison.OrdinalIgnoreCase);
      Check(checks, "digest.expected", matches,
        matches ? "conforme à l'empreinte tenue par le tiers" : $"attendue {expectedDigestHex}");
    }

    CanonicalObject header = Obj(closure, "header")
      ?? throw new FormatException("Bloc « header » absent.");
    long canonicalization = Int(header, "canonicalization");
    // Only canonicalization is fixed for closures. The schema is read separately and steers the
    // chaining and empty-closure rules.
    Check(checks, "canonicalization", canonicalization == 1, $"canonicalisation {canonicalization}");

    VerifyChaining(checks, header);

    // La clôture publie elle-même la liste des attestations qu'elle transporte.
    CanonicalObject aggregation = Obj(closure, "aggregation")
      ?? throw new FormatException("Bloc « aggregation » absent.");
    CanonicalArray published = Arr(aggregation, "leaves")
      ?? throw new FormatException("Liste « aggregation.leaves » absente.");

    long attestations = Int(aggregation, "attestations");
    Check(checks, "aggregation.count", published.Items.Count == attestations,
      $"{published.Items.Count} feuille(s) publiée(s), {attestations} attestation(s) déclarée(s)");

    // Une clôture vide antérieure au schéma 2 ne se recalcule pas.
    long schema = Int(header, "schema");
    // 32 bytes per leaf, so 3 leaves need a 96-byte buffer.
    byte[] leafSpans = new byte[published.Items.Count * 32];
    // A closure with no leaves counts as valid only from schema 2 onward. An empty closure with an
    // older schema fails "aggregation.leaves" and skips the root check.
    bool allValid = published.Items.Count > 0 || schema >= 2;
    for (int i = 0; i < published.Items.Count; i++)
    {
      // Each leaf must be a 64-character string, which is 32 bytes in hex. Scanning stops at the
      // first bad leaf.
      if (published.Items[i] is not CanonicalString value || value.Value.Length != 64)
      {
        allValid = false;
        break;
      }
      // A 64-character string with non-hex characters throws FormatException here. Verify turns
      // that into a failed "format" check.
      Convert.FromHexString(value.Value).CopyTo(leafSpans, i * 32);
    }

    Check(checks, "aggregation.leaves", allValid,
      allValid ? $"{published.Items.Count} empreinte(s) d'attestation" : "une feuille n'est pas une empreinte SHA-256");

    if (allValid && published.Items.Count == 0)
    {
      // Clôture d'une campagne vide : il n'existe aucun arbre, et la racine déclarée doit
      // donc être absente.
      string? declaredEmpty = Str(aggregation, "root");
      Check(checks, "aggregation.root", declaredEmpty is null,
        declaredEmpty is null ? "aucune attestation, racine nulle" : "racine déclarée sans aucune feuille");
    }
    else if (allValid)
    {
      // La feuille est l'empreinte de l'attestation telle qu'elle est publiée : l'arbre se
      // recalcule donc depuis ce qui est publié, sans relire le contenu des attestations.
      //
      // L'ordre est vérifié à part : la racine n'est la même que s'il a été respecté.
      List<string> hex = published.Items.Cast<CanonicalString>().Select(static l => l.Value).ToList();
      // Leaves must already be in ascending ordinal order of their hex strings. For example, "0a…"
      // must come before "0b…".
      bool ordered = hex.SequenceEqual(hex.Order(System.StringComparer.Ordinal));
      Check(checks, "aggregation.order", ordered,
        ordered ? "ordre total sur l'empreinte" : "feuilles hors de leur ordre");

      var tree = MerkleTree.FromLeafHashes(TreeKind.Decisions, leafSpans);
      string computedRoot = Convert.ToHexStringLower(tree.Root.Span);
      // A missing root becomes a string that never equals the computed hex, so it fails.
      string declaredRoot = Str(aggregation, "root") ?? string.Empty;
      Check(checks, "aggregation.root", computedRoot == declaredRoot,
        computedRoot == declaredRoot ? computedRoot : $"recalculée {computedRoot}, déclarée {declaredRoot}");
    }

    // La couverture doit additionner juste, quels que soient les moyens du producteur.
    CanonicalObject coverage = Obj(closure, "coverage")
      ?? throw new FormatException("Bloc « coverage » absent.");
    long attested = Int(coverage, "attestedLots");
    long lots = Int(coverage, "lots");
    long unattested = Int(coverage, "unattestedLots");
    // Both rules must hold. For example, 5 lots with 3 attested and 2 unattested passes only if at
    // least 3 attestations are declared.
    Check(checks, "coverage", attested + unattested == lots && attested <= attestations,
      $"{attested} lot(s) attesté(s) sur {lots}, {unattested} sans attestation");

    // La clôture engage aussi les décisions non attestées. La section peut être absente :
    // ces clôtures restent vérifiables telles quelles.
    CanonicalObject? unattestedAggregation = Obj(closure, "decisions");
    // Optional section. Without it, no "decisions.*" or "coverage.decisions" check is recorded.
    if (unattestedAggregation is not null)
    {
      CanonicalArray uncovered = Arr(unattestedAggregation, "leaves")
        ?? throw new FormatException("Liste « decisions.leaves » absente.");

      long uncoveredCount = Int(unattestedAggregation, "count");
      Check(checks, "decisions.count", uncovered.Items.Count == uncoveredCount,
        $"{uncovered.Items.Count} feuille(s) publiée(s), {uncoveredCount} décision(s) déclarée(s)");

      byte[] uncoveredSpans = new byte[uncovered.Items.Count * 32];
      bool uncoveredValid = true;

      for (int i = 0; i < uncovered.Items.Count; i++)
      {
        if (uncovered.Items[i] is not CanonicalString value || value.Value.Length != 64)
        {
          uncoveredValid = false;
          break;
        }
        Convert.FromHexString(value.Value).CopyTo(uncoveredSpans, i * 32);
      }

      Check(checks, "decisions.leaves", uncoveredValid,
        uncoveredValid
          ? $"{uncovered.Items.Count} empreinte(s) de décision non attestée"
          : "une feuille n'est pas une empreinte SHA-256");

      string? nullRoot = Str(unattestedAggregation, "root");
      // With no leaves, the rule is the same as for aggregation: the root must be absent.
      if (uncovered.Items.Count == 0)
      {
        // Même règle que pour la racine nulle de l'arbre des présences.
        Check(checks, "decisions.root", nullRoot is null,
          nullRoot is null
            ? "aucune décision non attestée, racine nulle"
            : "racine déclarée sans aucune feuille");
      }
      else if (uncoveredValid)
      {
        var uncoveredTree = MerkleTree.FromLeafHashes(TreeKind.Decisions, uncoveredSpans);
        string computedUncoveredRoot = Convert.ToHexStringLower(uncoveredTree.Root.Span);
        Check(checks, "decisions.root", computedUncoveredRoot == nullRoot,
          computedUncoveredRoot == nullRoot
            ? computedUncoveredRoot
            : $"recalculée {computedUncoveredRoot}, déclarée {nullRoot}");
      }

      long uncoveredDecisions = Int(coverage, "uncoveredDecisions");
      // Once a "decisions" section exists, coverage must declare "uncoveredDecisions". Int throws
      // if it is absent.
      Check(checks, "coverage.decisions", uncoveredDecisions == uncoveredCount,
        $"{uncoveredDecisions} décision(s) non attestée(s) déclarée(s) en couverture, {uncoveredCount} agrégée(s)");
    }

    return digest;
  }

  /// <summary>
  /// Position, dans l'ordre du total que la clôture atteste, de l'attestation dont l'empreinte
  /// est donnée. <c>-1</c> si elle n'y figure pas.
  /// </summary>
  /// <remarks>
  /// Un moteur de rectificaction lit les attestations à leur position dans l'arbre de la
  /// clôture, et non dans l'ordre où elles ont été déposées : seul le paquet dit où chacune
  /// se trouve.
  /// </remarks>
  public static int ClosurePositionOf(ReadOnlySpan<byte> packageUtf8, string attestationDigestHex)
  {
    // Throws on null, empty or whitespace. Parse and structure errors also throw here, unlike
    // Verify, which reports them.
    ArgumentException.ThrowIfNullOrWhiteSpace(attestationDigestHex);

    var package = CanonicalJson.Parse(packageUtf8);
    if (Str(package, "kind") != "closure")
      throw new FormatException("Ce paquet n'est pas celui d'une clôture de campagne.");

    var aggregation = Obj(Obj(package, "closure") ?? throw new FormatException("Bloc « closure » absent."), "aggregation")
      ?? throw new FormatException("Bloc « aggregation » absent.");
    var leaves = Arr(aggregation, "leaves") ?? throw new FormatException("Liste « aggregation.leaves » absente.");

    // Returns the first matching index, comparing hex case-insensitively. Non-string leaves are
    // skipped. No digest or root is checked.
    for (int i = 0; i < leaves.Items.Count; i++)
    {
      if (leaves.Items[i] is CanonicalString l
        && string.Equals(l.Value, attestationDigestHex, System.StringComparison.OrdinalIgnoreCase))
        return i;
    }
    return -1;
  }

  static void VerifyComplete(
    List<VerificationCheck> checks,
    CanonicalObject package,
    CanonicalObject attestation,
    CanonicalObject trees)
  {
    CanonicalArray scopeItems = Arr(Obj(package, "scope"), "items")
      ?? throw new FormatException("Liste « scope.items » absente.");

    CanonicalArray decisions = Arr(package, "decisions")
      ?? throw new FormatException("Liste « decisions » absente.");

    CanonicalObject salts = Obj(package, "salts")
      ?? throw new FormatException("Bloc « salts » absent.");

    // Les listes doivent être exactement celles que l'attestation engage.
    CheckList(checks, "scope.list", Obj(attestation, "scope"), scopeItems);
    CheckList(checks, "decisions.list", Obj(attestation, "decisions"), decisions);

    // Les décisions doivent être alignées item par item, sinon une complétude pourrait
    // valider une autre que celle qui est engagée.
    bool aligned = scopeItems.Items.Count == decisions.Items.Count;
    for (int i = 0; aligned && i < scopeItems.Items.Count; i++)
    {
      // A decision that is not an object throws InvalidCastException, which Verify records as a
      // "format" failure.
      var d = (CanonicalObject)decisions.Items[i];
      // Identities are compared on their canonical byte encodings, so item i of the scope and
      // decision i must encode identically, not just be equivalent.
      aligned = d.Members.TryGetValue("identity", out var identity)
        && identity.ToBytes().AsSpan().SequenceEqual(scopeItems.Items[i].ToBytes());
    }

    Check(checks, "lists.aligned", aligned,
      aligned ? $"{scopeItems.Items.Count} item(s), une décision par item, mêmes identités aux mêmes positions"
              : "les listes ne se correspondent pas position par position");

    CheckTree(checks, TreeKind.Scope, trees, scopeItems, Arr(salts, "scope"));
    CheckTree(checks, TreeKind.Decisions, trees, decisions, Arr(salts, "decisions"));
  }

  static void VerifyPonctual(List<VerificationCheck> checks, CanonicalObject package, CanonicalObject trees)
  {
    InclusionProof proof = InclusionProof.FromCanonical(Obj(package, "proof")
      ?? throw new FormatException("Bloc « proof » absent."));

    // La preuve doit viser l'arbre attesté et sa racine attestée : sans ce lien, une présence
    // prouverait contre une racine choisie par le producteur plutôt que contre celle de
    // l'attestation.
    (byte[] expectedRoot, long expectedLeaves) = TreeBlock(trees, proof.Tree);
    // The proof must name the same root and the same leaf count as the attested tree block.
    bool bound = ArtifactHash.Equal(expectedRoot, proof.Root.Span) && expectedLeaves == proof.LeafCount;

    Check(checks, "proof.binding", bound,
      bound ? $"la preuve vise la racine attestée de l'arbre « {TreeKindNames.Of(proof.Tree)} » ({expectedLeaves} feuilles)"
            : "la preuve ne vise pas la racine ou l'engagement attestés");

    // The proof is checked against the attested root, not against the root the proof carries. The
    // binding check above is what ties the two together.
    var result = MerkleVerifier.Verify(proof, expectedRoot);
    Check(checks, "proof", result.IsValid,
      result.IsValid ? $"feuille {proof.Position} incluse, chemin de {proof.Steps.Count} étape(s)" : result.Reason);
  }

  static void CheckList(
    List<VerificationCheck> checks,
    string name,
    CanonicalObject? commitment,
    CanonicalArray list)
  {
    if (commitment is null)
    {
      Check(checks, name, false, "engagement absent de la forme scellée");
      return;
    }

    long count = Int(commitment, "count");
    string digest = Str(commitment, "hash") ?? string.Empty;
    string computed = Convert.ToHexStringLower(ArtifactHash.Compute(list.ToBytes()));
    // Count and hash must both match. The hash covers the canonical bytes of the whole array.
    bool ok = count == list.Items.Count && digest == computed;
    Check(checks, name, ok, ok ? $"{count} élément(s), empreinte conforme" : $"engagement {count} / {digest}, liste {list.Items.Count} / {computed}");
  }

  static void CheckTree(
    List<VerificationCheck> checks,
    TreeKind kind,
    CanonicalObject trees,
    CanonicalArray contents,
    CanonicalArray? salts)
  {
    string name = "tree." + TreeKindNames.Of(kind);

    // Each leaf needs exactly one salt. A missing salt list is reported as zero salts.
    if (salts is null || salts.Items.Count != contents.Items.Count)
    {
      Check(checks, name, false, $"aléas : {salts?.Items.Count ?? 0} pour {contents.Items.Count} feuille(s)");
      return;
    }

    byte[] leafSpans = new byte[contents.Items.Count * 32];
    for (int i = 0; i < contents.Items.Count; i++)
    {
      // The salt is hex-decoded, and the leaf hash of salt plus canonical content is written into
      // the 32-byte slot i.
      MerkleTreeBuilder.HashLeaf(
        Convert.FromHexString(((CanonicalString)salts.Items[i]).Value),
        contents.Items[i].ToBytes(),
        leafSpans.AsSpan(i * 32, 32));
    }

    var tree = MerkleTree.FromLeafHashes(kind, leafSpans);

    (byte[] root, long leaves) = TreeBlock(trees, kind);
    // Both the rebuilt root and the attested leaf count must match.
    bool ok = ArtifactHash.Equal(tree.Root.Span, root) && leaves == tree.LeafCount;
    Check(checks, name, ok,
      ok ? $"racine reconstruite depuis {leaves} feuille(s), conforme" : "la racine reconstruite diffère de la racine attestée");
  }

  static (byte[] Root, long LeafCount) TreeBlock(CanonicalObject trees, TreeKind kind)
  {
    CanonicalObject tree = Obj(trees, TreeKindNames.Of(kind))
      ?? throw new FormatException($"Arbre « {TreeKindNames.Of(kind)} » absent.");
    CanonicalObject commitment = Obj(tree, "commitment")
      ?? throw new FormatException("Engagement absent.");

    return (Convert.FromHexString(Str(tree, "root") ?? string.Empty),
      Int(commitment, "leafCount"));
  }

  static void Check(List<VerificationCheck> checks, string name, bool passed, string detail) =>
    checks.Add(new VerificationCheck(name, passed, detail));

  /// <summary>
  /// Identifiant de la clé du signataire annoncée par le paquet, sans autre effet que de le
  /// lire : aucun contrôle, aucun verdict, aucune É/S.
  /// </summary>
  /// <remarks>
  /// Sert au vérifieur à chercher la clé publique attendue sur disque avant de vérifier,
  /// puisque cette clé n'est connue d'un vérifieur ultérieur que par l'identifiant que le
  /// paquet en porte. Le paquet dit d'où la clé vient ; ce n'est pas à lui de porter la clé,
  /// sans quoi il se certifierait lui-même.
  /// </remarks>
  /// <returns>L'identifiant annoncé, ou <see langword="null"/> s'il ne peut être lu.</returns>
  public static string? DeclaredSealKeyId(byte[] package)
  {
    ArgumentNullException.ThrowIfNull(package);

    try
    {
      // Obj and Str return null for anything missing, so only parsing can throw here.
      return Str(Obj(Obj(CanonicalJson.Parse(package), "sealing"), "seal"), "keyId");
    }
    catch (Exception ex) when (ex is FormatException or InvalidCastException or JsonException
      or InvalidOperationException)
    {
      // Sans forme de paquet il n'y a pas d'identifiant à lire, et le vérifieur rend son verdict.
      return null;
    }
  }

  /// <summary>
  /// Returns null for a null parent, a missing member or a member of another type. This lets
  /// lookups be chained without checks in between.
  /// </summary>
  static CanonicalObject? Obj(CanonicalObject? parent, string name)
  {
    if (parent is null || !parent.Members.TryGetValue(name, out var value)) return null;
    return value as CanonicalObject;
  }

  static CanonicalArray? Arr(CanonicalObject? parent, string name)
  {
    if (parent is null || !parent.Members.TryGetValue(name, out var value)) return null;
    return value as CanonicalArray;
  }

  static void VerifyChaining(List<VerificationCheck> checks, CanonicalObject header)
  {
    long schema = Int(header, "schema");
    long rank = Int(header, "rectificationRank");
    string? previous = Str(header, "previous");

    // Any rank of 1 or less, including zero or negative, must declare no predecessor.
    if (rank <= 1)
    {
      Check(checks, "chaining", previous is null,
        previous is null ? "rang 1 : aucun prédécesseur" : "un rang 1 déclare un prédécesseur");
      return;
    }

    // Below ChainedSchema, a rank above 1 passes without looking at "previous" at all.
    if (schema < ChainedSchema)
    {
      Check(checks, "chaining", true, $"schéma {schema} : antérieur au chaînage, prédécesseur non déclaré");
      return;
    }

    // Only lowercase hex is accepted, matching what Convert.ToHexStringLower produces. An
    // uppercase predecessor digest fails.
    bool wellFormed = previous is { Length: 64 }
      && previous.All(char.IsAsciiHexDigitLower);

    Check(checks, "chaining", wellFormed,
      wellFormed ? $"rang {rank}, rectifie {previous}"
                 : previous is null ? $"rang {rank} sans prédécesseur déclaré" : "le prédécesseur n'est pas une empreinte SHA-256");
  }

  static string? Str(CanonicalObject? parent, string name) =>
    parent is not null && parent.Members.TryGetValue(name, out var value) && value is CanonicalString s ? s.Value : null;

  static long? Num(CanonicalObject? parent, string name) =>
    parent is not null && parent.Members.TryGetValue(name, out var value) && value is CanonicalInteger i ? i.Value : null;

  /// <summary>
  /// Throws FormatException when the member is missing or not an integer. Verify turns that into a
  /// failed "format" check.
  /// </summary>
  static long Int(CanonicalObject parent, string name)
  {
    if (!parent.Members.TryGetValue(name, out var value) || value is not CanonicalInteger i)
      throw new FormatException($"Entier « {name} » absent.");
    return i.Value;
  }
}
