namespace Zalrezo.Academy;

/// <summary>題組檔資訊（作業的 template；學生端不回）。</summary>
public sealed record TemplateInfo(
    string Name,
    long Size,
    string Sha256);
