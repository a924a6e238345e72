/*
 * Holds a load procedure as a merge id plus a read-only list of steps, each a sealed record
 * deriving from LoadStep, so callers switch on the concrete step type.
 */
namespace ValreTra.ProductData;

public sealed record LoadProcedure(int MergeId, IReadOnlyList<LoadStep> Steps);

/// <summary>
/// Has no members, so all step data lives in the derived records.
/// </summary>
public abstract record LoadStep;

public sealed record LdCtrlRelSegment(
    string AppliesTo, int LsmIdx, int Size, int Mode, byte Fill) : LoadStep;

public sealed record LdCtrlWriteProp(
    int ObjIdx, int PropId, bool Verify, string? InlineData) : LoadStep;

public sealed record LdCtrlWriteRelMem(
    string AppliesTo, int ObjIdx, int Offset, int Size, bool Verify) : LoadStep;

public sealed record LdCtrlLoadImageProp(int ObjIdx, int PropId) : LoadStep;

public sealed record LdCtrlCompareProp(
    int ObjIdx, int PropId, string InlineData, string Mask) : LoadStep;

/// <summary>
/// Keeps only a tag name and no step data.
/// </summary>
public sealed record LdCtrlUnknown(string TagName) : LoadStep;
