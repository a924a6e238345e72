/*
 * Opens a .knxprod zip archive, finds each top-level manufacturer folder, parses that folder's
 * Catalog.xml and Hardware.xml, and then parses the application program files that the hardware
 * entries reference. The results are combined with optional registry names into a
 * KnxProductPackage. Every XML document passes through Normalize before any lookup, so all element
 * queries can use the single Knx namespace. Parsing is lenient: missing attributes become empty
 * strings, 0 or false. A few attributes are accessed with the null-forgiving operator (Id, RefId),
 * and a missing one throws NullReferenceException.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;

namespace ValreTra.ProductData;

/// <summary>
/// Reads a KNX <c>.knxprod</c> (and the raw <c>Catalog.xml</c>/<c>Hardware.xml</c> entries, which
/// are sometimes handed to the tool on their own) into the domain model.
/// </summary>
/// <remarks>
/// Exports may use another version of the KNX project schema namespace
/// (<c>http://knx.org/xml/project/…</c>): the namespace is normalised to <see cref="Knx"/> before
/// element lookup, so both layouts read the same.
/// </remarks>
public static class KnxProdReader
{
    /// <summary>
    /// Normalize rewrites every other project-schema version into this namespace, so element
    /// lookups are only ever written against it.
    /// </summary>
    private static readonly XNamespace Knx = "http://knx.org/xml/project/20";

    /// <summary>Reads every <c>M-&lt;hex&gt;/</c> manufacturer folder in a <c>.knxprod</c>.</summary>
    public static KnxProductPackage Read(string knxprodPath)
    {
        // The archive is disposed when Read returns, so all entry reads, including the registry,
        // must happen inside this method.
        using var archive = ZipFile.OpenRead(knxprodPath);

        // An entry such as "M-0001/Catalog.xml" yields "M-0001". Root-level entries like
        // knx_master.xml have no slash and are skipped. Distinct ensures each folder is read once,
        // in order of first appearance in the archive.
        var manufacturerFolders = archive.Entries
            .Where(e => e.FullName.Contains('/'))
            .Select(e => e.FullName.Split('/')[0])
            .Where(n => n.StartsWith("M-", StringComparison.Ordinal))
            .Distinct()
            .ToList();

        var manufacturers = new List<Manufacturer>();
        foreach (var folder in manufacturerFolders)
        {
            // Any failure inside ReadManufacturer, such as a folder without Catalog.xml,
            // propagates out of Read and aborts the whole package.
            manufacturers.Add(ReadManufacturer(archive, folder));
        }

        // The registry read never throws, so it cannot discard the manufacturers already parsed.
        return new KnxProductPackage(manufacturers, ReadMasterManufacturerNames(archive));
    }

    /// <summary>
    /// Reads the <c>knx_master.xml</c> manufacturer registry when the package carries one.
    /// Best-effort: a missing entry or any failure yields an empty (or partial) map and callers
    /// fall back to <c>M-&lt;id&gt;</c>.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadMasterManufacturerNames(
        ZipArchive archive)
    {
        var names = new Dictionary<string, string>();
        // This is an exact, case-sensitive lookup at the archive root only.
        var entry = archive.GetEntry("knx_master.xml");
        if (entry is null)
        {
            return names;
        }

        // The catch covers opening, loading and iterating. Names added before a failure are kept,
        // which is why the map can be partial.
        try
        {
            using var stream = entry.Open();
            var doc = Normalize(XDocument.Load(stream));
            foreach (var manufacturer in doc.Descendants(Knx + "Manufacturer"))
            {
                var id = manufacturer.Attribute("Id")?.Value;
                var name = manufacturer.Attribute("Name")?.Value;
                if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(name))
                {
                    // Indexer assignment means a duplicate Id replaces the earlier name instead of
                    // throwing.
                    names[id] = name;
                }
            }
        }
#pragma warning disable CA1031 // corrupt/oddly-encoded master data must not fail the product read
        catch
#pragma warning restore CA1031
        {
            // Ignore: the registry is a display nicety, not required for the read.
        }

        return names;
    }

    private static Manufacturer ReadManufacturer(ZipArchive archive, string folder)
    {
        // Both files are required: LoadXml throws InvalidOperationException when neither an exact
        // nor a case-insensitive match exists.
        var catalogDoc = LoadXml(archive, folder + "/Catalog.xml");
        var hardwareDoc = LoadXml(archive, folder + "/Hardware.xml");

        // The manufacturer number is the RefId of the first Manufacturer element. A document with
        // none throws from First, and a missing RefId throws NullReferenceException.
        var manufacturerNumber = catalogDoc.Descendants(Knx + "Manufacturer").First().Attribute("RefId")!.Value;
        var catalog = ParseCatalog(catalogDoc);
        var hardware = ParseHardware(hardwareDoc);
        var translations = ParseTranslations(catalogDoc);

        // References are gathered across all hardware and de-duplicated, so a program shared by
        // several Hardware2Program entries is parsed once.
        var programRefs = hardware
            .SelectMany(h => h.Programs)
            .SelectMany(p => p.ApplicationProgramRefIds)
            .Distinct()
            .ToList();

        var programs = new List<ApplicationProgram>();
        foreach (var programRef in programRefs)
        {
            var entryName = folder + "/" + programRef;
            // This is a prefix match, not an exact name. For refId "P", both "M-0001/P.xml" and
            // "M-0001/P_x.xml" qualify, and the first one in archive order wins.
            var entry = archive.Entries.FirstOrDefault(
                e => e.FullName.StartsWith(entryName, StringComparison.Ordinal)
                     && e.FullName.EndsWith(".xml", StringComparison.Ordinal));
            // A reference with no matching file is skipped silently, so the program list can be
            // shorter than the reference list.
            if (entry is null)
            {
                continue;
            }

            programs.Add(ParseApplicationProgram(LoadXml(archive, entry.FullName), programRef));
        }

        return new Manufacturer(manufacturerNumber, catalog, hardware, programs, translations);
    }

    private static XDocument LoadXml(ZipArchive archive, string fullName)
    {
        // An exact lookup is tried first, then an ordinal case-insensitive scan. The stream can be
        // disposed right after Load because XDocument reads the whole content into memory.
        using var stream = (archive.GetEntry(fullName)
                            ?? archive.Entries.First(e => e.FullName.Equals(
                                fullName, StringComparison.OrdinalIgnoreCase))).Open();
        return Normalize(XDocument.Load(stream));
    }

    /// <summary>
    /// Rewrites the elements of another KNX project schema version into the <see cref="Knx"/>
    /// namespace, so every export reads alike.
    /// </summary>
    private static XDocument Normalize(XDocument doc)
    {
        var ns = doc.Root?.Name.Namespace;
        // Documents already in Knx, in a non-project namespace, or without a root are returned
        // untouched. A root in, say, ".../project/14" gets all its elements renamed.
        if (ns is null || ns == Knx || !ns.NamespaceName.StartsWith(
                "http://knx.org/xml/project/", StringComparison.Ordinal))
        {
            return doc;
        }

        // Names are changed in place and the same instance is returned. Only elements in the
        // root's namespace are renamed, and attributes are never touched.
        foreach (var element in doc.Descendants())
        {
            if (element.Name.Namespace == ns)
            {
                element.Name = Knx + element.Name.LocalName;
            }
        }

        return doc;
    }

    private static IReadOnlyList<CatalogItem> ParseCatalog(XDocument doc)
    {
        var items = new List<CatalogItem>();
        // Only the first Catalog element is walked. Without one the result is an empty list.
        var catalogElement = doc.Descendants(Knx + "Catalog").FirstOrDefault();
        if (catalogElement is null)
        {
            return items;
        }

        var path = new List<string>();
        WalkCatalog(catalogElement, path, items);
        return items;
    }

    /// <summary>
    /// This is a depth-first walk with a shared path stack. A section name is pushed before
    /// recursing and popped afterwards, so sibling sections never see each other's names. Any other
    /// child element is ignored along with its subtree.
    /// </summary>
    private static void WalkCatalog(XElement element, List<string> path, List<CatalogItem> items)
    {
        foreach (var child in element.Elements())
        {
            if (child.Name == Knx + "CatalogSection")
            {
                // A section without a Name still contributes an empty string, which keeps the path
                // depth equal to the nesting depth.
                var name = child.Attribute("Name")?.Value ?? "";
                path.Add(name);
                WalkCatalog(child, path, items);
                path.RemoveAt(path.Count - 1);
            }
            else if (child.Name == Knx + "CatalogItem")
            {
                // ToList snapshots the path because the same list keeps changing. An item inside
                // section "Inner" nested in "Outer" gets ["Outer", "Inner"].
                items.Add(
                    new CatalogItem(
                        Id: child.Attribute("Id")!.Value, Name: child.Attribute("Name")?.Value ?? "",
                        Number: child.Attribute("Number")?.Value ?? "",
                        ProductRefId: child.Attribute("ProductRefId")?.Value ?? "",
                        Hardware2ProgramRefId: child.Attribute("Hardware2ProgramRefId")?.Value ?? "",
                        CatalogPath: path.ToList()));
            }
        }
    }

    private static IReadOnlyList<Hardware> ParseHardware(XDocument doc)
    {
        var hardwareList = new List<Hardware>();
        // Hardware elements lacking an Id attribute are skipped entirely.
        foreach (var hw in doc.Descendants(Knx + "Hardware").Where(h => h.Attribute("Id") is not null))
        {
            // Descendants picks up Product elements at any depth under this hardware. A Product
            // without an Id throws.
            var products = hw.Descendants(Knx + "Product").Select(
                    p => new Product(p.Attribute("Id")!.Value, p.Attribute("OrderNumber")?.Value ?? "",
                        ParseBool(p.Attribute("IsRailMounted")?.Value),
                        ParseInt(p.Attribute("WidthInMillimeter")?.Value),
                        p.Attribute("Text")?.Value ?? ""))
                .ToList();

            // Each Hardware2Program keeps its ApplicationProgramRef RefIds in document order.
            // ReadManufacturer later follows these to locate program files.
            var hw2Programs = hw.Descendants(Knx + "Hardware2Program").Select(
                    hp => new Hardware2Program(
                        Id: hp.Attribute("Id")!.Value,
                        MediumTypes: hp.Attribute("MediumTypes")?.Value ?? "",
                        ApplicationProgramRefIds: hp.Descendants(Knx + "ApplicationProgramRef")
                            .Select(r => r.Attribute("RefId")!.Value).ToList()))
                .ToList();

            // All numeric fields go through ParseInt, so a non-integer value such as BusCurrent
            // "10.5" becomes 0, the same as an absent attribute.
            hardwareList.Add(
                new Hardware(
                    Id: hw.Attribute("Id")!.Value, Name: hw.Attribute("Name")?.Value ?? "",
                    SerialNumber: hw.Attribute("SerialNumber")?.Value ?? "",
                    VersionNumber: ParseInt(hw.Attribute("VersionNumber")?.Value),
                    BusCurrentMa: ParseInt(hw.Attribute("BusCurrent")?.Value),
                    HasIndividualAddress: ParseBool(hw.Attribute("HasIndividualAddress")?.Value),
                    HasApplicationProgram: ParseBool(hw.Attribute("HasApplicationProgram")?.Value),
                    Products: products, Programs: hw2Programs));
        }

        return hardwareList;
    }

    private static ApplicationProgram ParseApplicationProgram(XDocument doc, string refId)
    {
        // Only the first ApplicationProgram in the document is used. A document with none throws
        // InvalidDataException naming the reference.
        var appEl = doc.Descendants(Knx + "ApplicationProgram").FirstOrDefault()
                    ?? throw new InvalidDataException("No <ApplicationProgram> in " + refId);

        // <ComObjectRef> carries the KNX-assigned `DatapointType` (`DPST-…`) of the object it refers to.
        var comObjectRefDpts = new Dictionary<string, string>(StringComparer.Ordinal);
        // The map is keyed by the ComObjectRef's RefId, which ParseComObject matches against the
        // ComObject Id. TryAdd keeps the first type when several refs point to one object, and
        // refs without a RefId or type are skipped.
        foreach (var cor in appEl.Descendants(Knx + "ComObjectRef"))
        {
            var comObjectId = cor.Attribute("RefId")?.Value;
            if (string.IsNullOrEmpty(comObjectId))
            {
                continue;
            }

            var dpt = cor.Attribute("DatapointType")?.Value;
            if (!string.IsNullOrEmpty(dpt))
            {
                comObjectRefDpts.TryAdd(comObjectId, dpt);
            }
        }

        // ComObjects without a Number are dropped. Objects with no matching ref get an empty
        // DatapointType.
        var comObjects = appEl.Descendants(Knx + "ComObject").Where(c => c.Attribute("Number") is not null)
            .Select(c => ParseComObject(c, comObjectRefDpts)).ToList();

        // <ParameterType> declares its bit width (`<TypeRestriction SizeInBit>` or
        // `<TypeNumber SizeInBit>`); resolved via `<Parameter ParameterType>` when building the model.
        var paramTypeSizes = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var pt in appEl.Descendants(Knx + "ParameterType"))
        {
            var id = pt.Attribute("Id")?.Value;
            if (string.IsNullOrEmpty(id))
            {
                continue;
            }

            // TypeRestriction takes precedence over TypeNumber. Types with neither, or with a
            // non-integer size, stay out of the map, and their parameters end up with SizeInBit 0.
            // A repeated Id overwrites the earlier size.
            var sizeStr = pt.Element(Knx + "TypeRestriction")?.Attribute("SizeInBit")?.Value
                          ?? pt.Element(Knx + "TypeNumber")?.Attribute("SizeInBit")?.Value;
            if (int.TryParse(sizeStr, out var sizeBits))
            {
                paramTypeSizes[id] = sizeBits;
            }
        }

        // Only Parameter elements whose direct parent is Parameters and that carry an Id are kept.
        var parameters = appEl.Descendants(Knx + "Parameter")
            .Where(p => p.Attribute("Id") is not null && p.Parent?.Name == Knx + "Parameters")
            .Select(p => ParseParameter(p, paramTypeSizes)).ToList();
        var channels = appEl.Descendants(Knx + "Channel").Select(
                c => new Channel(Id: c.Attribute("Id")?.Value ?? "", Name: c.Attribute("Name")?.Value ?? "",
                    Text: c.Attribute("Text")?.Value, Number: c.Attribute("Number")?.Value))
            .ToList();
        var loadProcedures = appEl.Descendants(Knx + "LoadProcedure").Select(ParseLoadProcedure).ToList();

        // Id falls back to the reference used to find the file. IsSecureEnabled accepts only
        // "true" in any case, so unlike ParseBool, "1" gives false.
        return new ApplicationProgram(Id: appEl.Attribute("Id")?.Value ?? refId,
            ApplicationNumber: appEl.Attribute("ApplicationNumber")?.Value ?? "",
            ApplicationVersion: appEl.Attribute("ApplicationVersion")?.Value ?? "",
            MaskVersion: appEl.Attribute("MaskVersion")?.Value ?? "", Name: appEl.Attribute("Name")?.Value ?? "",
            ComObjects: comObjects, Parameters: parameters, Channels: channels,
            LoadProcedures: loadProcedures,
            IsSecureEnabled: string.Equals(appEl.Attribute("IsSecureEnabled")?.Value, "true",
                StringComparison.OrdinalIgnoreCase));
    }

    private static ComObject ParseComObject(XElement c, IReadOnlyDictionary<string, string> dpts)
    {
        var id = c.Attribute("Id")?.Value ?? "";
        // Conversion happens only when a type was found; otherwise the value is an empty string.
        var dpt = dpts.TryGetValue(id, out var rawDpt) ? FormatDpt(rawDpt) : "";
        return new ComObject(Id: id, Number: ParseInt(c.Attribute("Number")?.Value),
            Name: c.Attribute("Name")?.Value ?? "", Text: c.Attribute("Text")?.Value ?? "",
            FunctionText: c.Attribute("FunctionText")?.Value ?? "",
            ObjectSize: c.Attribute("ObjectSize")?.Value ?? "", DatapointType: dpt,
            Communication: ParseFlag(c.Attribute("CommunicationFlag")?.Value),
            Read: ParseFlag(c.Attribute("ReadFlag")?.Value),
            Write: ParseFlag(c.Attribute("WriteFlag")?.Value),
            Transmit: ParseFlag(c.Attribute("TransmitFlag")?.Value),
            Update: ParseFlag(c.Attribute("UpdateFlag")?.Value),
            ReadOnInit: ParseFlag(c.Attribute("ReadOnInitFlag")?.Value));
    }

    /// <summary>
    /// Renders a schema-v2.0 <c>DatapointType</c> (<c>DPST-9-1</c>) as <c>9.001</c>;
    /// unparseable input is returned verbatim.
    /// </summary>
    private static string FormatDpt(string raw)
    {
        // An empty input returns an empty string without splitting.
        if (string.IsNullOrEmpty(raw))
        {
            return "";
        }

        var parts = raw.Split('-');
        // "DPST-9-1" splits into ["DPST","9","1"] and yields "9.001". Any parts beyond the third
        // are ignored, and the "DPST" check is case-sensitive.
        if (parts.Length >= 3 && parts[0] == "DPST"
                              && int.TryParse(parts[1], out var mainN)
                              && int.TryParse(parts[2], out var subN))
        {
            return $"{mainN}.{subN:D3}";
        }

        // "DPT-5" yields "5.*". A list such as "DPST-1-1 DPST-1-2" splits so that part 2 is "1
        // DPST", which fails TryParse, so it is returned verbatim.
        if (parts.Length == 2 && parts[0] == "DPT" && int.TryParse(parts[1], out var main))
        {
            return $"{main}.*";
        }

        return raw;
    }

    private static Parameter ParseParameter(XElement p, IReadOnlyDictionary<string, int> typeSizes)
    {
        var paramType = p.Attribute("ParameterType")?.Value;
        var memory = p.Element(Knx + "Memory");
        // The value -1 marks a missing Memory element or an unparseable Offset, because 0 is a
        // real offset. BitOffset has no such marker and defaults to 0.
        var offset = -1;
        var offsetStr = memory?.Attribute("Offset")?.Value;
        if (offsetStr is not null && int.TryParse(offsetStr, out var parsedOffset))
        {
            offset = parsedOffset;
        }

        var bitOffset = 0;
        var bitOffsetStr = memory?.Attribute("BitOffset")?.Value;
        if (bitOffsetStr is not null && int.TryParse(bitOffsetStr, out var parsedBitOffset))
        {
            bitOffset = parsedBitOffset;
        }

        // SizeInBit is 0 when the parameter has no type or its type's size was not resolved.
        var sizeBits = paramType is not null && typeSizes.TryGetValue(paramType, out var knownBits)
            ? knownBits
            : 0;

        return new Parameter(Id: p.Attribute("Id")?.Value ?? "", Name: p.Attribute("Name")?.Value ?? "",
            Text: p.Attribute("Text")?.Value, Value: p.Attribute("Value")?.Value,
            ParameterType: paramType, Offset: offset, BitOffset: bitOffset, SizeInBit: sizeBits);
    }

    private static LoadProcedure ParseLoadProcedure(XElement lp)
    {
        // A missing or non-integer MergeId becomes 0.
        var mergeId = ParseInt(lp.Attribute("MergeId")?.Value);
        // Each direct child becomes one step, in document order, chosen by local name.
        // Unrecognised elements become LdCtrlUnknown, so the step count and order match the XML.
        var steps = lp.Elements().Select(
                s =>
                {
                    var name = s.Name.LocalName;
                    return name switch
                    {
                        "LdCtrlRelSegment" => (LoadStep)new LdCtrlRelSegment(
                            AppliesTo: s.Attribute("AppliesTo")?.Value ?? "",
                            LsmIdx: ParseInt(s.Attribute("LsmIdx")?.Value),
                            Size: ParseInt(s.Attribute("Size")?.Value),
                            Mode: ParseInt(s.Attribute("Mode")?.Value),
                            Fill: (byte)ParseInt(s.Attribute("Fill")?.Value)),
                        "LdCtrlWriteProp" => new LdCtrlWriteProp(ObjIdx: ParseInt(s.Attribute("ObjIdx")?.Value),
                            PropId: ParseInt(s.Attribute("PropId")?.Value),
                            Verify: ParseBool(s.Attribute("Verify")?.Value),
                            InlineData: s.Attribute("InlineData")?.Value ?? ""),
                        "LdCtrlWriteRelMem" => new LdCtrlWriteRelMem(
                            AppliesTo: s.Attribute("AppliesTo")?.Value ?? "",
                            ObjIdx: ParseInt(s.Attribute("ObjIdx")?.Value),
                            Offset: ParseInt(s.Attribute("Offset")?.Value),
                            Size: ParseInt(s.Attribute("Size")?.Value),
                            Verify: ParseBool(s.Attribute("Verify")?.Value)),
                        "LdCtrlLoadImageProp" => new LdCtrlLoadImageProp(
                            ObjIdx: ParseInt(s.Attribute("ObjIdx")?.Value),
                            PropId: ParseInt(s.Attribute("PropId")?.Value)),
                        "LdCtrlCompareProp" => new LdCtrlCompareProp(ObjIdx: ParseInt(s.Attribute("ObjIdx")?.Value),
                            PropId: ParseInt(s.Attribute("PropId")?.Value),
                            InlineData: s.Attribute("InlineData")?.Value ?? "",
                            Mask: s.Attribute("Mask")?.Value ?? ""),
                        _ => new LdCtrlUnknown(name)
                    };
                })
            .ToList();
        return new LoadProcedure(mergeId, steps);
    }

    /// <summary>
    /// Parses each <c>&lt;Language&gt;</c>'s <c>&lt;TranslationUnit&gt;</c> blocks; defaults to empty.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>
        ParseTranslations(XDocument doc)
    {
        // Languages are keyed by Identifier, with an empty string when it is absent. A repeated
        // Identifier replaces the earlier language's whole map.
        var languages = new Dictionary<string, IReadOnlyDictionary<string, string>>();
        foreach (var language in doc.Descendants(Knx + "Language"))
        {
            var identifier = language.Attribute("Identifier")?.Value ?? "";
            var entries = new Dictionary<string, string>();
            foreach (var tu in language.Descendants(Knx + "TranslationUnit"))
            {
                foreach (var te in tu.Descendants(Knx + "TranslationElement"))
                {
                    var refIdTranslation = te.Attribute("RefId")?.Value ?? "";
                    foreach (var translation in te.Elements(Knx + "Translation"))
                    {
                        // Only translations of the Name attribute are kept. A RefId seen again
                        // within one language overwrites the earlier text.
                        if (translation.Attribute("AttributeName")?.Value == "Name")
                        {
                            entries[refIdTranslation] = translation.Attribute("Text")?.Value ?? "";
                        }
                    }
                }
            }

            languages[identifier] = entries;
        }

        return languages;
    }

    /// <summary>
    /// Only "true" in any case or "1" count as true. Null, "false", "0" and anything else give
    /// false.
    /// </summary>
    private static bool ParseBool(string? v) =>
        string.Equals(v, "true", StringComparison.OrdinalIgnoreCase) || v == "1";

    /// <summary>
    /// Flags are true only for "Enabled" in any case. A missing attribute gives false.
    /// </summary>
    private static bool ParseFlag(string? v) => string.Equals(v, "Enabled", StringComparison.OrdinalIgnoreCase);

    private static int ParseInt(string? v)
    {
        if (string.IsNullOrEmpty(v))
        {
            return 0;
        }

        // This uses the invariant culture and integer style, which allows surrounding whitespace
        // and a leading sign. Values like "1.5", "0x10", or anything past int range give 0,
        // indistinguishable from a real 0.
        return int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
    }
}

/// <summary>Result of <see cref="KnxProdReader.Read"/>.</summary>
/// <param name="Manufacturers">Every manufacturer namespace found in the package.</param>
/// <param name="ManufacturerNames">
/// Display names keyed by manufacturer id, read from the package's <c>knx_master.xml</c> manufacturer
/// registry (best-effort). Empty when the package has no embedded master file. Callers should fall back
/// to a manufacturer-id display string (<c>M-XXXX</c>).
/// </param>
public sealed record KnxProductPackage(
    IReadOnlyList<Manufacturer> Manufacturers,
    IReadOnlyDictionary<string, string> ManufacturerNames);
