/*
 * Tests the product-package reader by building small zip packages in a temporary folder and
 * checking the model it returns. Package writes a master file, a catalog, a hardware file and one
 * program file, and each test varies one of them to probe a rule: how values are converted, which
 * references resolve, and which faults are skipped or thrown. The XML fragments are the only
 * input, so every expected value in the asserts traces back to an attribute in them.
 */
using System.IO.Compression;
using System.Text;
using ValreTra.ProductData;

namespace Program.Tests;

public sealed class ProductDataTests : IDisposable
{
    private const string Ns = "http://knx.org/xml/project/20";
    private const string AppRef = "M-0083_A-0001-10-ABCD";
    /// <summary>
    /// Each test gets a fresh class instance, so each gets its own folder, and Dispose removes it
    /// recursively along with every package written there.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("knxprod").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private const string Catalog = $"""
        <KNX xmlns="{Ns}"><ManufacturerData><Manufacturer RefId="M-0083">
          <Catalog>
            <CatalogSection Name="Actuators"><CatalogSection Name="Switch">
              <CatalogItem Id="CI-1" Name="Switch 4x" Number="1" ProductRefId="P-1" Hardware2ProgramRefId="H2P-1" />
            </CatalogSection></CatalogSection>
          </Catalog>
          <Languages><Language Identifier="de-DE"><TranslationUnit RefId="U">
            <TranslationElement RefId="CI-1">
              <Translation AttributeName="Name" Text="Schalter 4fach" />
              <Translation AttributeName="Text" Text="ignored" />
            </TranslationElement>
          </TranslationUnit></Language></Languages>
        </Manufacturer></ManufacturerData></KNX>
        """;

    /// <summary>
    /// The application reference is a parameter so a test can point the hardware at a program entry
    /// the package does not contain.
    /// </summary>
    private static string Hardware(string appRef) => $"""
        <KNX xmlns="{Ns}"><ManufacturerData><Manufacturer RefId="M-0083"><Hardware>
          <Hardware Id="H-1" Name="SA 4" SerialNumber="SA4" VersionNumber="2" BusCurrent="12"
                    HasIndividualAddress="true" HasApplicationProgram="1">
            <Products><Product Id="P-1" OrderNumber="SA4.1" IsRailMounted="true" WidthInMillimeter="72" Text="Actuator" /></Products>
            <Hardware2Programs><Hardware2Program Id="H2P-1" MediumTypes="MT-0">
              <ApplicationProgramRef RefId="{appRef}" />
            </Hardware2Program></Hardware2Programs>
          </Hardware>
        </Hardware></Manufacturer></ManufacturerData></KNX>
        """;

    /// <summary>
    /// This file uses a different namespace version from the other files, so passing tests show the
    /// reader does not require one version. The O-2 object has no Number, and a second ComObjectRef
    /// points at O-1; the asserts show which of them survive.
    /// </summary>
    private static string ProgramXml(string comObjectRefDpt = "DPST-1-1") => $"""
        <KNX xmlns="http://knx.org/xml/project/14"><ManufacturerData><Manufacturer RefId="M-0083"><ApplicationPrograms>
          <ApplicationProgram Id="{AppRef}" ApplicationNumber="1" ApplicationVersion="16" MaskVersion="MV-07B0" Name="Switch" IsSecureEnabled="TRUE">
            <Static>
              <ParameterTypes>
                <ParameterType Id="PT-Enum"><TypeRestriction Base="Value" SizeInBit="8" /></ParameterType>
                <ParameterType Id="PT-Num"><TypeNumber SizeInBit="16" Type="unsignedInt" /></ParameterType>
              </ParameterTypes>
              <Parameters>
                <Parameter Id="P-1" Name="Mode" ParameterType="PT-Enum" Text="Mode" Value="2"><Memory Offset="4" BitOffset="3" /></Parameter>
                <Parameter Id="P-2" Name="Delay" ParameterType="PT-Num" Text="Delay" Value="10" />
                <Parameter Id="P-3" Name="Other" ParameterType="PT-Missing" Value="x" />
              </Parameters>
              <ComObjects>
                <ComObject Id="O-1" Number="1" Name="Switch" Text="Switch A" FunctionText="On/Off" ObjectSize="1 Bit"
                           CommunicationFlag="Enabled" ReadFlag="Disabled" WriteFlag="enabled" TransmitFlag="Enabled" />
                <ComObject Id="O-2" Name="No number" />
              </ComObjects>
              <ComObjectRefs>
                <ComObjectRef Id="O-1_R-1" RefId="O-1" DatapointType="{comObjectRefDpt}" />
                <ComObjectRef Id="O-1_R-2" RefId="O-1" DatapointType="DPST-5-1" />
              </ComObjectRefs>
              <LoadProcedures><LoadProcedure MergeId="2">
                <LdCtrlRelSegment AppliesTo="full" LsmIdx="4" Size="32" Mode="0" Fill="255" />
                <LdCtrlVendorThing />
                <LdCtrlLoadImageProp ObjIdx="4" PropId="27" />
              </LoadProcedure></LoadProcedures>
            </Static>
            <Dynamic><Channel Id="CH-1" Name="A" Text="Channel A" Number="1" /></Dynamic>
          </ApplicationProgram>
        </ApplicationPrograms></Manufacturer></ManufacturerData></KNX>
        """;

    private const string Master = $"""
        <KNX xmlns="{Ns}"><MasterData><Manufacturers>
          <Manufacturer Id="M-0083" Name="Acme" /><Manufacturer Id="M-0001" />
        </Manufacturers></MasterData></KNX>
        """;

    /// <summary>
    /// The Guid gives each package a unique name, so several packages in one test never collide. A
    /// null master omits the master entry entirely. The program entry is always named after AppRef,
    /// whatever appRef the hardware uses.
    /// </summary>
    private string Package(string? master = Master, string appRef = AppRef, string? program = null)
    {
        var path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".knxprod");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Add(string name, string text)
        {
            // Disposing each entry stream before the next CreateEntry is needed, because a zip
            // being created allows only one open entry at a time.
            using var s = zip.CreateEntry(name).Open();
            s.Write(Encoding.UTF8.GetBytes(text));
        }
        if (master is not null) Add("knx_master.xml", master);
        Add("M-0083/Catalog.xml", Catalog);
        Add("M-0083/Hardware.xml", Hardware(appRef));
        // The zip is disposed when this method returns, which writes the central directory before
        // any caller opens the file.
        Add($"M-0083/{AppRef}.xml", program ?? ProgramXml());
        return path;
    }

    [Fact]
    public void Read_gives_the_whole_package()
    {
        var package = KnxProdReader.Read(Package());

        // M-0001 has no Name attribute, so it gets no entry in the name map.
        Assert.Equal("Acme", package.ManufacturerNames["M-0083"]);
        Assert.False(package.ManufacturerNames.ContainsKey("M-0001"));
        var m = Assert.Single(package.Manufacturers);
        Assert.Equal("M-0083", m.Id);

        var item = Assert.Single(m.CatalogItems);
        Assert.Equal(["Actuators", "Switch"], item.CatalogPath);
        Assert.Equal(("CI-1", "Switch 4x", "P-1", "H2P-1"), (item.Id, item.Name, item.ProductRefId, item.Hardware2ProgramRefId));
        // Only the Name translation is kept; the Text translation of the same element is dropped.
        Assert.Equal("Schalter 4fach", Assert.Single(m.Translations["de-DE"]).Value);

        var hw = Assert.Single(m.Hardware);
        // HasApplicationProgram is written as "1" and still reads as true.
        Assert.Equal((2, 12, true, true), (hw.VersionNumber, hw.BusCurrentMa, hw.HasIndividualAddress, hw.HasApplicationProgram));
        Assert.Equal(new Product("P-1", "SA4.1", true, 72, "Actuator"), Assert.Single(hw.Products));
        Assert.Equal([AppRef], Assert.Single(hw.Programs).ApplicationProgramRefIds);

        var app = Assert.Single(m.ApplicationPrograms);
        Assert.Equal((AppRef, "1", "16", "MV-07B0", true),
            (app.Id, app.ApplicationNumber, app.ApplicationVersion, app.MaskVersion, app.IsSecureEnabled));
        // O-2 is dropped because it has no number. O-1 takes its type from the first ref, DPST-1-1
        // shown as 1.001, not the DPST-5-1 ref. The lowercase "enabled" write flag still counts as
        // true.
        var co = Assert.Single(app.ComObjects);
        Assert.Equal(new ComObject("O-1", 1, "Switch", "Switch A", "On/Off", "1 Bit", "1.001",
            true, false, true, true, false, false), co);

        // Without a Memory element the offset is -1 and the bit offset 0. The size comes from the
        // parameter type, 8 or 16 bits, and is 0 when the type id does not resolve, as for
        // PT-Missing.
        Assert.Equal(
            [new Parameter("P-1", "Mode", "Mode", "2", "PT-Enum", 4, 3, 8),
             new Parameter("P-2", "Delay", "Delay", "10", "PT-Num", -1, 0, 16),
             new Parameter("P-3", "Other", null!, "x", "PT-Missing", -1, 0, 0)],
            app.Parameters);
        Assert.Equal(new Channel("CH-1", "A", "Channel A", "1"), Assert.Single(app.Channels));

        var lp = Assert.Single(app.LoadProcedures);
        Assert.Equal(2, lp.MergeId);
        // An unrecognised control element is kept in order as an unknown step carrying its element
        // name.
        Assert.Equal(
            [new LdCtrlRelSegment("full", 4, 32, 0, 255), new LdCtrlUnknown("LdCtrlVendorThing"), new LdCtrlLoadImageProp(4, 27)],
            lp.Steps);
    }

    [Theory]
    [InlineData("DPST-9-1", "9.001")]
    [InlineData("DPT-5", "5.*")]
    [InlineData("9.001", "9.001")]
    [InlineData("DPST-x-1", "DPST-x-1")]
    public void Datapoint_types_render_as_main_dot_sub_or_verbatim(string raw, string shown)
    {
        var app = KnxProdReader.Read(Package(program: ProgramXml(raw))).Manufacturers[0].ApplicationPrograms[0];
        Assert.Equal(shown, app.ComObjects[0].DatapointType);
    }

    [Fact]
    public void A_program_reference_without_an_entry_is_skipped()
    {
        // The hardware still names the program, but no entry of that name exists, so the reference
        // is dropped without an error.
        var m = Assert.Single(KnxProdReader.Read(Package(appRef: "M-0083_A-FFFF-01-0000")).Manufacturers);
        Assert.Empty(m.ApplicationPrograms);
        Assert.Single(m.Hardware);
    }

    [Fact]
    public void A_program_file_without_ApplicationProgram_fails_the_read()
    {
        // A program entry that exists but holds no ApplicationProgram element is treated as
        // corrupt data, unlike the missing entry above.
        var path = Package(program: $"<KNX xmlns=\"{Ns}\"><ManufacturerData /></KNX>");
        Assert.Throws<InvalidDataException>(() => KnxProdReader.Read(path));
    }

    [Fact]
    public void A_broken_master_file_leaves_the_names_empty_but_reads_the_manufacturers()
    {
        // The master file only supplies display names, so a parse failure there yields an empty
        // map instead of failing the read.
        var package = KnxProdReader.Read(Package(master: "<KNX><unclosed>"));
        Assert.Empty(package.ManufacturerNames);
        Assert.Single(package.Manufacturers);
    }
}
