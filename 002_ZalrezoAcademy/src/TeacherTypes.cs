namespace Zalrezo.Academy;

/// <summary>A class summary, trimmed to what the picker needs.</summary>
public sealed record ClassSummary(long Id, string Name, int StudentCount);

/// <summary>The class roster returned by <c>ListClassesAsync</c>.</summary>
public sealed record ClassList(IReadOnlyList<ClassSummary> Classes);

/// <summary>The client-submitted fields for creating an assignment.</summary>
public sealed record AssignmentDraft(
    string Title, string? Description, DateTimeOffset? DueAt, string? GradingNotes);
