namespace ValreTra.ProductData;

/// <summary>
/// Represents an ETS Parameter within an APPLICATION_PROGRAM.
/// For parameter memory programming in EEPROM.
/// </summary>
/// <param name="Id">Unique parameter ID within the program</param>
/// <param name="Name">Short name</param>
/// <param name="Text">Descriptive text for UI display</param>
/// <param name="Value">Initial value</param>
/// <param name="ParameterType">ETS parameter type: "enum", "boolean", etc.</param>
/// <param name="Offset">EEPROM byte offset, -1 when not set</param>
/// <param name="BitOffset">Bit offset within byte (0-7), only meaningful for boolean/single-bit parameters</param>
/// <param name="SizeInBit">Size in bits determining bit-packing strategy: 1-bit for boolean flags, 8-bit for enum values</param>
public sealed record Parameter(
    string Id,
    string Name,
    string Text,
    string Value,
    string ParameterType,
    int Offset = -1,
    int BitOffset = 0,
    int SizeInBit = 0);
