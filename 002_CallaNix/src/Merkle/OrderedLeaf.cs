namespace CallaNix.Merkle;

/// <summary>
/// Un item après le tri canonique : il reçoit la <b>position</b> que prouveront
/// ses inclusions.
/// </summary>
/// <param name="Position">
/// Indice 0-basé dans l'arbre. Il doit figurer dans l'attestation aux côtés de
/// la racine, pour que « l'item est là » ne signifie pas « l'item est là, à la
/// place qui change tout ».
/// </param>
/// <param name="Handle">
/// Référence opaque vers l'item d'origine. C'est elle que retrouve
/// l'exportateur pour produire la preuve, sans que l'arbre n'ait à connaître
/// un seul type du domaine.
/// </param>
/// <param name="Identity">
/// Identité stable, celle que condense la feuille de périmètre.
/// </param>
public readonly record struct OrderedLeaf<THandle>(
    long Position, THandle Handle, ReadOnlyMemory<byte> Identity);
