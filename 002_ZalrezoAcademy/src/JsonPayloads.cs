/*
 * Immutable records that carry project, file content, class and submission data, each built only
 * from positional constructor parameters with no logic of its own.
 */
using System.Text.Json.Serialization;

namespace Zalrezo.Academy;

// --- Projeler ----------------------------------------------------------------

/// <summary>Bir projenin özet bilgisi.</summary>
public sealed record ProjectInfo(
    long Id,
    string Name,
    int Version,
    long Size,
    string Sha256,
    DateTimeOffset UpdatedAt,
    long? AssignmentId,
    bool ReadOnly);

/// <summary>
/// Record equality compares the Projects list by reference, not element by element, so two lists
/// with the same items are unequal.
/// </summary>
public sealed record ProjectList(IReadOnlyList<ProjectInfo> Projects);

/// <summary>Dosya içeriği.</summary>
public sealed record ProjectContent(byte[] Data, int Version, string Sha256);

// --- Sınıflar ----------------------------------------------------------------

public sealed record ClassInfo(long Id, string Name);

// --- Teslimatlar (öğretim görevlisi) -----------------------------------------

public sealed record StudentInfo(long Id, string DisplayName);

/// <summary>
/// Grade, Feedback, GradedAt and Student are nullable, so code reading a submission must handle
/// each being absent.
/// </summary>
public sealed record SubmissionInfo(
    long Id,
    DateTimeOffset SubmittedAt,
    int Version,
    string Sha256,
    bool Late,
    string? Grade,
    string? Feedback,
    DateTimeOffset? GradedAt,
    StudentInfo? Student);
