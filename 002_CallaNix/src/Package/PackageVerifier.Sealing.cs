using System.Globalization;
using System.Security.Cryptography;
using CallaNix.Canonical;

namespace CallaNix.Package;

public static partial class PackageVerifier
{
  /// <summary>
  /// Contrôle le bloc <c>sealing</c> : l'état déclaré doit être celui que ses membres prouvent.
  /// Avec la clé du signataire, vérifie aussi la signature du sceau sur l'empreinte recalculée.
  /// </summary>
  /// <returns><see langword="true"/> seulement si la signature du sceau a été vérifiée.</returns>
  static bool CheckSealingState(
    List<VerificationCheck> checks,
    CanonicalObject? sealing,
    string sealingState,
    string digest,
    SealVerificationKey? sealKey)
  {
    CanonicalObject? seal = Obj(sealing, "seal");
    // Relu par les mêmes noms que ceux qu'écrit SealingStatement.ToCanonical.
    SealingStatement statement = SealingStatement.FromRecord(
      sealingState, Str(sealing, "chainDomain"), Str(sealing, "segmentId"), Num(sealing, "chainRank"),
      Instant(sealing, "anchoredAt"), Str(seal, "reference"), Instant(seal, "sealedAt"),
      Str(seal, "signature"), Str(seal, "algorithm"), Str(seal, "keyId"), Num(seal, "sealedHead"),
      Str(seal, "headHash"), Str(seal, "namespace"));
    string proven = SealingStatement.NameOf(statement.State);
    bool coherent = sealing is not null && sealingState == proven;
    Check(checks, "sealing", coherent,
      sealing is null ? "bloc « sealing » absent"
        : coherent ? $"état « {proven} »" : $"état déclaré « {sealingState} », prouvé « {proven} »");

    // Sans la clé du signataire, l'origine reste déclarative : aucun contrôle de signature.
    if (sealKey is null)
      return false;

    // FromRecord ne garde la signature que si tous les champs qu'elle couvre sont présents.
    string? failure =
      statement.SealSignature is null ? "le sceau ne porte pas de signature complète"
      : statement.SealKeyId != sealKey.KeyId ? $"sceau de la clé « {statement.SealKeyId} », clé fournie « {sealKey.KeyId} »"
      : statement.SegmentId is null || statement.ChainRank is null ? "segment ou rang de chaîne absent"
      : null;
    if (failure is null)
    {
      try
      {
        string charge = SealingStatement.CoveragePayload(statement.SealNamespace!, digest, statement.SegmentId!,
          statement.ChainRank!.Value, statement.SealedHead!.Value, statement.HeadHash!);
        if (!VerifySealSignature(statement.SealAlgorithm!, sealKey.SubjectPublicKeyInfo.Span, charge, statement.SealSignature!))
          failure = $"la clé « {sealKey.KeyId} » n'a pas signé ce sceau";
      }
      catch (Exception ex) when (ex is FormatException or CryptographicException)
      {
        failure = ex.Message;
      }
    }

    Check(checks, "seal", failure is null, failure ?? $"signature vérifiée sous la clé « {sealKey.KeyId} »");
    return failure is null;
  }

  /// <summary>Instant RFC 3339 d'un membre, ou null s'il est absent ou illisible.</summary>
  static DateTimeOffset? Instant(CanonicalObject? parent, string name) =>
    DateTimeOffset.TryParse(Str(parent, name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal,
      out DateTimeOffset instant) ? instant : null;
}
