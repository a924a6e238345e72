namespace ValreTra.ProductData;

/// <summary>
/// Represents an APPLICATION_PROGRAM within a DEVICE_INSTANCE.
/// This is the core of KNX device functionality - contains ComObjects and Parameters.
/// </summary>
/// <param name="Id">Application Program ID (e.g., "Float_Sensor")</param>
/// <param name="ApplicationNumber">KNX Application Program Number for Group 0xFA (e.g., "42485" for float)</param>
/// <param name="ApplicationVersion">Version of the application program in hex format (e.g., "03")</param>
/// <param name="MaskVersion">Mask/Hardware type identifier for Group 0xFA (e.g., "0x0012")</param>
/// <param name="Name">Human-readable name for the program</param>
/// <param name="ComObjects">List of Communication Objects (KNX Group Objects)</param>
/// <param name="Parameters">List of ETS Parameters for configuration</param>
/// <param name="Channels">List of output channels for multi-channel devices</param>
/// <param name="LoadProcedures">List of ETS load procedures for parameter initialization</param>
/// <param name="IsSecureEnabled">Whether secure groups should be exported for this device</param>
public sealed record ApplicationProgram(
    string Id,
    string ApplicationNumber,
    string ApplicationVersion,
    string MaskVersion,
    string Name,
    IReadOnlyList<ComObject> ComObjects,
    IReadOnlyList<Parameter> Parameters,
    IReadOnlyList<Channel> Channels,
    IReadOnlyList<LoadProcedure> LoadProcedures,
    bool IsSecureEnabled = false);
