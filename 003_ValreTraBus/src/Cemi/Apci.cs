/*
 * Declares APCI service numbers as 10-bit integers. CemiCodec.Classify returns them when decoding,
 * and Encode splits each one into the TPCI octet's low two bits (value >> 8) and the first APDU
 * octet (value & 0xFF). Compact services are a 4-bit code shifted left by six, which leaves the
 * low six bits free for small data; the others are full 10-bit numbers.
 */
namespace ValreTra.Bus.Cemi;

/// <summary>
/// APCI (Application Control Information) codes carried in the 10-bit APCI field.
/// </summary>
public enum Apci
{
    // --- Group value ---
    GroupValueRead = 0x000,            // 0
    GroupValueResponse = 0x001 << 6,   // 64
    /// <summary>
    /// Decode example: TPCI 0x00 and APDU octet 0x81 give raw 0x081 and code (0x081 &gt;&gt; 6)
    /// &amp; 0x0F = 2, so the result is GroupValueWrite with payload 0x01 taken from the low six
    /// bits.
    /// </summary>
    GroupValueWrite = 0x002 << 6,      // 128

    // --- Physical (point-to-point) ---
    IndividualAddressWrite = 0x003 << 6,     // 192
    IndividualAddressRead = 0x004 << 6,      // 256
    IndividualAddressResponse = 0x005 << 6,  // 320
    AdcRead = 0x006 << 6,                    // 384
    AdcResponse = 0x007 << 6,                // 448

    // --- System network parameter ---
    SystemNetworkParameterRead = (0x007 << 6) | 0b001000, // 456
    SystemNetworkParameterResponse = (0x007 << 6) | 0b001001, // 457
    SystemNetworkParameterWrite = (0x007 << 6) | 0b001010,   // 458

    // --- Memory (low-level access) ---
    MemoryRead = 0x008 << 6,        // 512
    /// <summary>
    /// Encode splits 512 (0x200) into apciHigh 2, which goes into the TPCI octet, and apciLow 0x00,
    /// which becomes the APDU's first octet.
    /// </summary>
    MemoryResponse = 0x009 << 6,    // 576
    MemoryWrite = 0x00A << 6,       // 640
    /// <summary>
    /// These share the 4-bit code 7 with AdcResponse (0x1FB &gt;&gt; 6 = 7), so Classify matches
    /// them exactly before it falls back to the compact code.
    /// </summary>
    MemoryExtendedWrite = 0x1FB,            // 507
    MemoryExtendedWriteResponse = 0x1FC,    // 508
    MemoryExtendedRead = 0x1FD,             // 509
    MemoryExtendedReadResponse = 0x1FE,     // 510

    // --- Device descriptor / restart ---
    DeviceDescriptorRead = 0x00C << 6, // 768
    DeviceDescriptorResponse = 0x00D << 6, // 832
    Restart = 0x00E << 6, // 896

    // --- Security ---
    AuthorizeRequest = 0x3D1,         // 977
    AuthorizeResponse = 0x3D2,        // 978
    PropertyValueRead = 0x3D5,        // 981
    PropertyValueResponse = 0x3D6,    // 982
    PropertyValueWrite = 0x3D7,       // 983
    PropertyDescriptionRead = 0x3D8,  // 984
    PropertyDescriptionResponse = 0x3D9, // 985

    // --- Function properties ---
    FunctionPropertyCommand = 0x2C7,       // 711
    FunctionPropertyStateRead = 0x2C8,     // 712
    FunctionPropertyStateResponse = 0x2C9, // 713

    // --- Serial-number-based address assignment ---
    IndividualAddressSerialNumberRead = 0x3DC,     // 988
    IndividualAddressSerialNumberResponse = 0x3DD, // 989
    IndividualAddressSerialNumberWrite = 0x3DE,    // 990

    // --- Extended property services ---
    PropertyExtValueRead = 0x1CC,                  // 460
    PropertyExtValueResponse = 0x1CD,              // 461
    PropertyExtValueWriteCon = 0x1CE,              // 462 (confirmed)
    PropertyExtValueWriteConResponse = 0x1CF,      // 463
    PropertyExtValueWriteUnCon = 0x1D0,            // 464 (unconfirmed)
    PropertyExtDescriptionRead = 0x1D2,            // 466
    PropertyExtDescriptionResponse = 0x1D3,        // 467
    FunctionPropertyExtCommand = 0x1D4,            // 468
    FunctionPropertyExtStateRead = 0x1D5,          // 469
    FunctionPropertyExtStateResponse = 0x1D6,      // 470

    // --- Secure service ---
    SecureService = 0x3F1, // 1009

    // Sentinel for telegrams we can't classify (e.g. transport control-only).
    Unknown = 0xFFF,
}
