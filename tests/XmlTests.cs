/*
 * Checks the xml side of ReadWriteTK and ValidateTK: loading touchkey.xml into the par and kbPar
 * arrays, validating layer files against layer.xsd, and a save and reload round trip. Each test
 * works on the files of a fresh Folder and rewrites touchkey.xml or a layer first where it needs
 * bad input. Failures are read from errorString.
 */
using System.Xml;
using Xunit;

namespace TouchKeyData.Tests
{
    public class XmlTests
    {
        [Fact]
        public void LoadFromXmlGlobalFillsOneDisplayAndKeyboardPerDevice()
        {
            using (new Folder())
            {
                ReadWriteTK tk = new ReadWriteTK();
                Assert.True(tk.LoadFromXmlGlobal("xml\\touchkey.xml"), tk.errorString);

                Assert.Equal(2, tk.par.Length);
                Assert.Equal(2, tk.kbPar.Length);
                Assert.Equal("A1", tk.par[0].SerialNumber);
                // The counts are ushort, so the expected values are ushort arrays.
                Assert.Equal(new ushort[] { 2, 1, 1 }, new[] { tk.par[0].NumberOfLayers, tk.par[0].NumberOfGraphics, tk.par[0].NumberOfTextfields });
                Assert.Equal(80, tk.par[0].Backlight);
                Assert.Equal(40, tk.par[0].Contrast);
                Assert.Equal("B2", tk.par[1].SerialNumber);
                Assert.Equal(new ushort[] { 1, 0, 0 }, new[] { tk.par[1].NumberOfLayers, tk.par[1].NumberOfGraphics, tk.par[1].NumberOfTextfields });
                Assert.Equal(10, tk.par[1].Backlight);
                // Right after loading, before any keyboard is opened, Hid_Path is already 256
                // characters long.
                Assert.Equal(256, tk.kbPar[1].Hid_Path.Length);
            }
        }

        [Fact]
        public void DeclaredCountFollowsTheElementsPresent()
        {
            using (Folder folder = new Folder())
            {
                // NumberOfLayers says 5 but only one layer name is listed, and the loader keeps 1,
                // the count actually present.
                folder.Write("touchkey", "<TouchKey><device Serialnumber=\"A1\" NumberOfLayers=\"5\"><Layers>first</Layers></device></TouchKey>");
                ReadWriteTK tk = new ReadWriteTK();
                Assert.True(tk.LoadFromXmlGlobal("xml\\touchkey.xml"), tk.errorString);
                Assert.Equal(1, tk.par[0].NumberOfLayers);
            }
        }

        [Fact]
        public void LoadFromXmlGlobalRejectsMissingSectionAndWrongRoot()
        {
            using (Folder folder = new Folder())
            {
                ReadWriteTK tk = new ReadWriteTK();
                // A device with a layer count but no Layers element fails with exactly this
                // message.
                folder.Write("touchkey", "<TouchKey><device Serialnumber=\"A1\" NumberOfLayers=\"1\" /></TouchKey>");
                Assert.False(tk.LoadFromXmlGlobal("xml\\touchkey.xml"));
                Assert.Equal("Element <Layers> missing", tk.errorString);

                // A layer document in place of a TouchKey root must be rejected.
                folder.Write("touchkey", "<layer name=\"x\" />");
                Assert.False(tk.LoadFromXmlGlobal("xml\\touchkey.xml"));
            }
        }

        [Fact]
        public void ValidateRejectsLayerThatBreaksSchema()
        {
            using (Folder folder = new Folder())
            {
                // xpixel="wide" is not a number, so the schema rejects the file, and the message
                // names the attribute and where the error sits.
                folder.Write("first", "<layer index=\"0\" name=\"first\"><button text=\"x\" startlayer=\"\" xpixel=\"wide\"><buttonvalue><scan_code>1</scan_code></buttonvalue></button></layer>");
                ValidateTK validate = new ValidateTK();
                // Validate takes the folder, ending in a backslash, separately from the file name.
                string xml = folder.Path + "\\xml\\";

                Assert.True(validate.Validate(xml, "second.xml", xml + "layer.xsd", ValidationType.Schema), validate.errorString);
                Assert.False(validate.Validate(xml, "first.xml", xml + "layer.xsd", ValidationType.Schema));
                Assert.Contains("xpixel", validate.errorString);
                Assert.Contains("Line 2", validate.errorString);
            }
        }

        [Fact]
        public void SaveToXmlWritesWhatLoadFromXmlGlobalReadsBack()
        {
            using (new Folder())
            {
                ReadWriteTK saved = new ReadWriteTK();
                Assert.True(saved.LoadFromXmlGlobal("xml\\touchkey.xml"), saved.errorString);
                saved.SaveToXml("copy.xml");

                ReadWriteTK loaded = new ReadWriteTK();
                Assert.True(loaded.LoadFromXmlGlobal("copy.xml"), loaded.errorString);
                // Equal compares the arrays element by element, so every display field must
                // survive the save.
                Assert.Equal(saved.par, loaded.par);
                // The saved copy must also satisfy TouchKey.xsd. An empty folder argument leaves
                // copy.xml relative to the working directory.
                Assert.True(new ValidateTK().Validate("", "copy.xml", "xml\\TouchKey.xsd", ValidationType.Schema));
            }
        }
    }
}
