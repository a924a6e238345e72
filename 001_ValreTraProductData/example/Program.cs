/*
 * Reads the one .knxprod package named as the only argument with KnxProdReader.Read and prints,
 * per manufacturer, its catalog items, its hardware with their products, and per application
 * program its communication objects, parameters, channels and load procedure steps. A wrong
 * argument count prints usage and exits with 2.
 */
using ValreTra.ProductData;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project 001_ValreTraProductData/example -- FILE.knxprod");
    return 2;
}

var package = KnxProdReader.Read(args[0]);
foreach (var m in package.Manufacturers)
{
    // Falls back to the raw manufacturer id when ManufacturerNames has no entry for it.
    Console.WriteLine($"Manufacturer {package.ManufacturerNames.GetValueOrDefault(m.Id, m.Id)}");
    foreach (var item in m.CatalogItems)
        Console.WriteLine($"  Catalog  {string.Join(" / ", item.CatalogPath)} / {item.Name} ({item.Number})");
    foreach (var hw in m.Hardware)
    {
        Console.WriteLine($"  Hardware {hw.Name} serial {hw.SerialNumber} v{hw.VersionNumber}, {hw.BusCurrentMa} mA");
        foreach (var p in hw.Products)
            Console.WriteLine($"    Product {p.OrderNumber} {p.Text}");
    }
    foreach (var app in m.ApplicationPrograms)
    {
        Console.WriteLine($"  Program  {app.Name} ({app.Id}) number {app.ApplicationNumber} version {app.ApplicationVersion} mask {app.MaskVersion}");
        foreach (var co in app.ComObjects)
        {
            // Flags always come in the order C, R, W, T, U, I, with a dash for each false one; for
            // example, only Read and Transmit set gives -R-T--.
            var flags = string.Concat(co.Communication ? "C" : "-", co.Read ? "R" : "-", co.Write ? "W" : "-",
                co.Transmit ? "T" : "-", co.Update ? "U" : "-", co.ReadOnInit ? "I" : "-");
            Console.WriteLine($"    ComObject {co.Number} {co.Text} [{co.ObjectSize}] {co.DatapointType} {flags}");
        }
        foreach (var p in app.Parameters)
            Console.WriteLine($"    Parameter {p.Name} = {p.Value} ({p.ParameterType}, {p.SizeInBit} bit at {p.Offset}.{p.BitOffset})");
        foreach (var ch in app.Channels)
            Console.WriteLine($"    Channel {ch.Number} {ch.Text}");
        foreach (var lp in app.LoadProcedures)
            foreach (var step in lp.Steps)
                Console.WriteLine($"    Load {lp.MergeId}: {step}");
    }
}
return 0;
