namespace Zalrezo.Academy;

/// <summary>
///   Cloud-Verweis eines Projekts, gespeichert im Projektkopf als <c>Zalrezo/academy-cloud</c>.
///
///   Trägt, was lokal fehlt: ohne ihn ist ein geöffnetes Projekt nicht als Cloud-Projekt zu
///   erkennen, nach einem Neustart ginge der Lieferanker verloren – und der ist der
///   Zeitraum der Wahrheit (Spec §6.11, FR-7). <see cref="Sha256"/> ist der Hash der
///   zuletzt gemeldeten Lagerinhalte, damit das Projekt beim Neuverbinden nicht jedesmal
///   neu gemeldet wird. Die Felder werden nicht verschlüsselt – sie enthalten nur
///   Projektblatt-Namen, Version und Hash.
/// </summary>
/// <param name="AssignmentId">Zuordnung, über die das Projekt erreicht wird – <c>null</c> für reine Eigentümerprojekte.</param>
public sealed record CloudLink(
    long ProjectId,
    int Version,
    string Sha256,
    string Name,
    bool ReadOnly,
    long? AssignmentId,
    DateTimeOffset SyncedAt,
    string Server
);
