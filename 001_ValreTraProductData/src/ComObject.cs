namespace ValreTra.ProductData;

/// <summary>
/// Represents a ComObject (Communication Object) within an APPLICATION_PROGRAM.
/// Maps to GroupAddress entity when imported into ETS.
/// 
/// DatapointType MUST be specified using ETS format: "DPST-{MainNumber}-{SubNumber}"
/// Examples: "DPST-5-1" (scaling), "DPST-3-7" (control_dimming), NEVER "5_001", "3.007"
/// </summary>
/// <param name="Id">Unique identifier, typically "{ProgramId}_O-{Number}"</param>
/// <param name="Number">ComObject number</param>
/// <param name="Name">Internal name</param>
/// <param name="Text">Human-readable text (displayed in ETS)</param>
/// <param name="FunctionText">Function description</param>
/// <param name="ObjectSize">Size category: "1 Bit", "1 Byte", "4 Bytes", etc.</param>
/// <param name="DatapointType">
/// ETS datatype name in format "DPST-{MainNumber}-{SubNumber}".
/// DO NOT use KNX format "{n}.{nnn}" or underscores "{n}_{nnn}".
/// Examples: "DPST-5-1", "DPST-1-1", "DPST-3-7"
/// </param>
/// <param name="Communication">Flag: CComFlag enabled (normal communication)</param>
/// <param name="Read">Flag: ReadFlag enabled (responds to GroupValueRead)</param>
/// <param name="Write">Flag: WriteFlag enabled (accepts GroupValueWrite)</param>
/// <param name="Transmit">Flag: TransmitFlag enabled (sends GroupValueWrite)</param>
/// <param name="Update">Flag: UpdateFlag enabled (responds to status requests)</param>
/// <param name="ReadOnInit">Flag: ReadOnInitFlag enabled (read on download)</param>
public sealed record ComObject(
    string Id,
    int Number,
    string Name,
    string Text,
    string FunctionText,
    string ObjectSize,
    string DatapointType,
    bool Communication,
    bool Read,
    bool Write,
    bool Transmit,
    bool Update,
    bool ReadOnInit);
