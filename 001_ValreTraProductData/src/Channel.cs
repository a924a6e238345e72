namespace ValreTra.ProductData;

/// <summary>
/// Represents an output channel within a multi-channel device.
/// Channels are used to organize related communication objects and group addresses.
/// </summary>
/// <param name="Id">Unique channel identifier</param>
/// <param name="Name">Channel name (short identifier)</param>
/// <param name="Text">Channel display text</param>
/// <param name="Number">Channel number</param>
public sealed record Channel(
    string Id,
    string Name,
    string Text,
    string Number);
