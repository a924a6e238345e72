using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Zalrezo.Academy;

/// <summary>教師端作業附檔項目（{id,name,size,contentType,sha256}）。</summary>
public sealed record AttachmentInfo(
    long Id,
    string Name,
    long Size,
    string ContentType,
    string Sha256);

/// <summary>作業（教師或學生的作業清單項目）。
/// Template 只教師回；Submission 只學生自己的一筆。</summary>
public sealed record AssignmentInfo(
    long Id,
    string Title,
    string Description,
    [property: JsonPropertyName("class")] ClassInfo Class,
    DateTimeOffset? DueAt,
    bool HasTemplate,
    string Status,
    long? ProjectId,
    SubmissionInfo? Submission,
    int? StudentCount = null,
    int? SubmissionCount = null,
    int? UngradedCount = null,
    IReadOnlyList<AttachmentInfo>? Attachments = null,
    int? StartedCount = null,
    string? GradingNotes = null,
    TemplateInfo? Template = null)
{
    /// <summary>教師端（status=teaching）。</summary>
    [JsonIgnore]
    public bool IsTeaching => Status == "teaching";

    /// <summary>學生端可接的狀態（open / in_progress）。</summary>
    [JsonIgnore]
    public bool IsWorkable => Status is "open" or "in_progress";
}

/// <summary>作業清單信封：{ "assignments": [...] }。</summary>
public sealed record AssignmentList(
    IReadOnlyList<AssignmentInfo> Assignments);

/// <summary>收件箱清單信封：{ "submissions": [...] }（教師端）。</summary>
public sealed record SubmissionList(
    IReadOnlyList<SubmissionInfo> Submissions);

/// <summary>start 回應：該學生的專案 + created（false=已存在）。</summary>
public sealed record StartedAssignment(
    ProjectInfo Project,
    bool Created);
