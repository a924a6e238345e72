namespace ValreTra.Bus.Cemi;

/// <summary>A 16-bit KNX address. Used for both individual (physical) and group addressing.</summary>
public readonly record struct KnxAddress(ushort Raw)
{
    /// <summary>Address 0 (group 0/0/0).</summary>
    public static KnxAddress Broadcast => new(0);

    /// <summary>Area (top 4 bits) of an individual address.</summary>
    public byte Area => (byte)((Raw >> 12) & 0x0F);
    /// <summary>Line (next 4 bits) of an individual address.</summary>
    public byte Line => (byte)((Raw >> 8) & 0x0F);
    /// <summary>Device (low 8 bits) of an individual address.</summary>
    public byte Device => (byte)(Raw & 0xFF);

    /// <summary>Physical address formatted as X.Y.Z.</summary>
    public string ToIndividual() => $"{Area}.{Line}.{Device}";

    /// <summary>Group address formatted as X/Y/Z (3-level).</summary>
    public string ToGroup3()
    {
        // The 3-level layout is 5/3/8 bits. 0x080A gives 1/0/10.
        int main = (Raw >> 11) & 0x1F;
        int middle = (Raw >> 8) & 0x07;
        int sub = Raw & 0xFF;
        return $"{main}/{middle}/{sub}";
    }

    /// <summary>Parse a physical address X.Y.Z; returns false if not valid.</summary>
    public static bool TryParseIndividual(string text, out KnxAddress address)
    {
        address = default;
        // Exactly three dot-separated parts are needed. byte.TryParse rejects values above 255 and
        // signs, and area and line are capped at 15 to fit 4 bits.
        var parts = text.Split('.');
        if (parts.Length != 3) return false;
        if (!byte.TryParse(parts[0], out var area) || area > 15) return false;
        if (!byte.TryParse(parts[1], out var line) || line > 15) return false;
        if (!byte.TryParse(parts[2], out var device)) return false;
        address = FromIndividual(area, line, device);
        return true;
    }

    /// <summary>
    /// Bits above the 4-bit area and line fields are masked off. 1.1.5 gives 0x1105.
    /// </summary>
    public static KnxAddress FromIndividual(byte area, byte line, byte device) =>
        new((ushort)((((area & 0x0F) << 12) | ((line & 0x0F) << 8) | device)));

    /// <summary>3-level group address X/Y/Z, e.g. 1/0/10.</summary>
    public static KnxAddress FromGroup3(byte main, byte middle, byte sub) =>
        new((ushort)((((main & 0x1F) << 11) | ((middle & 0x07) << 8) | sub)));
}
