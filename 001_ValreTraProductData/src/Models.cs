/*
 * Sealed immutable records describe one manufacturer's catalog items, hardware and application
 * programs, which point to one another through string id fields such as ProductRefId rather than
 * object references.
 */
using System.Collections.Generic;

namespace ValreTra.ProductData;

public sealed record Manufacturer(
    string Id,
    IReadOnlyList<CatalogItem> CatalogItems,
    IReadOnlyList<Hardware> Hardware,
    IReadOnlyList<ApplicationProgram> ApplicationPrograms,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Translations);

public sealed record CatalogItem(
    string Id,
    string Name,
    string Number,
    string ProductRefId,
    string Hardware2ProgramRefId,
    IReadOnlyList<string> CatalogPath);

/// <summary>
/// Products and Programs are nested inside each hardware entry, while catalog items reach them only
/// by id.
/// </summary>
public sealed record Hardware(
    string Id,
    string Name,
    string SerialNumber,
    int VersionNumber,
    int BusCurrentMa,
    bool HasIndividualAddress,
    bool HasApplicationProgram,
    IReadOnlyList<Product> Products,
    IReadOnlyList<Hardware2Program> Programs);

public sealed record Product(
    string Id,
    string OrderNumber,
    bool IsRailMounted,
    int WidthInMillimeter,
    string Text);

/// <summary>
/// MediumTypes is kept as a single string, and one link can list several application program ids.
/// </summary>
public sealed record Hardware2Program(
    string Id,
    string MediumTypes,
    IReadOnlyList<string> ApplicationProgramRefIds);
