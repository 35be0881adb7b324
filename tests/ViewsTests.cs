/*
 * Checks what the windows load from the program's resources at start, without WPF (it does not
 * run under Mono): each loose XAML view parses and names every control the code looks up, with the
 * element type the code casts it to, and the embedded ZXing.dll encodes a pairing link the way
 * CaptureDialog.Qr calls it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace Wizytownik.Tests
{
    public class ViewsTests
    {
        static readonly Assembly Program = typeof(Contact).Assembly;
        static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

        /// <summary>
        /// Per view, "Type:Name,Name…" for the names that Editor.Find, MergeDialog.Get and
        /// CaptureDialog.Get look up, with the type each casts to (Rectangle is the WPF shape).
        /// </summary>
        public static TheoryData<string, string[]> Views => new TheoryData<string, string[]>
        {
            { "Main.xaml", new[] {
                "Button:AboutButton,BackToFrames,CameraButton,CancelBatch,CropButton,DuplicatesButton,FileButton,ImportBook,InputIssues,NextPage,OpenButton,PrevPage,ReadRegions,ReuseRegions,RotateButton,RotateRow,RowFit,RowLarger,RowSmaller,SaveButton,SaveTable,ScanButton,TableFile,UndoMerge,UndoRegion",
                "Canvas:RegionsLayer", "CheckBox:BatchMode", "DataGrid:ContactsGrid", "TabControl:Tabs", "ScrollViewer:RowScroll",
                "Grid:ContactPanel,PreviewArea,RowPhotoHost,SheetArea,SheetPanel,TablePanel",
                "Image:Preview,RowImage,SheetImage", "StackPanel:FieldsPanel,PageNav,RowZoomTools", "Rectangle:DraftRegion,Selection",
                "TextBlock:Destination,EmptyPreview,PageFile,PageLabel,RowZoomLabel,SourceTitle,Status,TableDestination,TableTitle",
                "TextBox:RawText,RowText,First,Last,Company,Phone,Address,Email" } },
            { "Merge.xaml", new[] {
                "ComboBox:GroupPicker,First,Last,Company,Phone,Address,Email", "DataGrid:Choices", "Button:ApplyMerge" } },
            { "Camera.xaml", new[] {
                "Button:CopyPair,Done,Pair,Snap,StartCamera", "ComboBox:Devices", "Image:Live,PairQr",
                "TextBlock:CameraHint,CaptureStatus,PairInfo", "TextBox:RelayUrl" } },
        };

        static byte[] Resource(string name)
        {
            using (var stream = Program.GetManifestResourceStream(name))
            using (var bytes = new MemoryStream())
            {
                Assert.NotNull(stream);
                stream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }

        [Fact]
        public void ProgramHoldsTheFourResources()
        {
            var names = Program.GetManifestResourceNames();
            foreach (var name in new[] { "Main.xaml", "Merge.xaml", "Camera.xaml", "ZXing.dll" }) Assert.Contains(name, names);
        }

        [Theory, MemberData(nameof(Views))]
        public void ViewNamesEveryLookedUpControlWithItsType(string view, string[] expected)
        {
            var root = XDocument.Load(new MemoryStream(Resource(view))).Root;
            Assert.Equal("Window", root.Name.LocalName);
            // ToDictionary also fails on a name given twice, which XamlReader would refuse too.
            var named = root.DescendantsAndSelf().Where(e => e.Attribute(Xaml + "Name") != null)
                .ToDictionary(e => e.Attribute(Xaml + "Name").Value, e => e.Name.LocalName);
            var missing = expected.SelectMany(line => line.Split(':')[1].Split(',').Select(name => line.Split(':')[0] + ":" + name))
                .Where(pair => !named.TryGetValue(pair.Split(':')[1], out var type) || type != pair.Split(':')[0]);
            Assert.Empty(missing);
            // Editor finds the phone and e-mail columns by these exact headers.
            var headers = root.Descendants().Select(e => (string)e.Attribute("Header")).ToList();
            if (view == "Main.xaml") { Assert.Contains("Telefon", headers); Assert.Contains("E-mail", headers); }
        }

        [Fact]
        public void EmbeddedZxingEncodesPairingLinkAs216Matrix()
        {
            // As CaptureDialog.Qr: load the raw bytes, find encode(string, BarcodeFormat, int, int)
            // by reflection, and read the matrix size and bits[x, y].
            var library = Assembly.Load(Resource("ZXing.dll"));
            var format = library.GetType("ZXing.BarcodeFormat", true);
            var writer = Activator.CreateInstance(library.GetType("ZXing.QrCode.QRCodeWriter", true));
            var encode = writer.GetType().GetMethod("encode", new[] { typeof(string), format, typeof(int), typeof(int) });
            // The shape of PhoneSession.Link: site, then id (22), invite (32) and key (43) tokens.
            var link = "https://example.invalid/wiz/#" + new string('i', 22) + "." + new string('v', 32) + "." + new string('k', 43);
            var bits = encode.Invoke(writer, new object[] { link, Enum.Parse(format, "QR_CODE"), 216, 216 });
            Assert.Equal(216, (int)bits.GetType().GetProperty("Width").GetValue(bits));
            Assert.Equal(216, (int)bits.GetType().GetProperty("Height").GetValue(bits));
            var cell = bits.GetType().GetProperty("Item", new[] { typeof(int), typeof(int) });
            int dark = Enumerable.Range(0, 216 * 216).Count(i => (bool)cell.GetValue(bits, new object[] { i % 216, i / 216 }));
            Assert.InRange(dark, 1, 216 * 216 - 1);
        }
    }
}
