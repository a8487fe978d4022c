namespace CallaNix.Merkle;

/// <summary>
/// Les deux arbres d'une attestation.
/// </summary>
/// <remarks>
/// Ils sont condensés ensemble dans la même passe, mais leurs racines restent
/// <b>distinctes et jamais mélangées</b> : c'est ce qui permet, après une
/// rectification qui laisse l'un intact, de montrer lequel a changé sans
/// pouvoir réécrire l'autre en douce. Une seule racine globale rendrait ce
/// constat impossible.
/// </remarks>
public sealed record MerkleForest(MerkleTree Scope, MerkleTree Decisions);
