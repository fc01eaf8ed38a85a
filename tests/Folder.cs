/*
 * Gives each test its own temporary working folder, with the .xsd files copied from the test
 * binary's xml folder, touchkey.xml, three layers, one graphic and one text file written beside
 * them. The folder becomes the current directory, so the library's relative "xml\\..." paths
 * resolve there. Open calls ReadWriteTK in the example program's order: load, start layout,
 * optional watcher, then displays. Tests poll the log files with WaitFor rather than a fixed
 * sleep. Because the current directory and environment variables belong to the whole process, the
 * assembly attribute runs tests one at a time.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TouchKeyData.Tests
{
    /// <summary>
    /// A fresh current directory for one test: xml/ holds the schemas and the sample configuration,
    /// and the driver's stand-in writes what it receives to driver.log there.
    /// </summary>
    public sealed class Folder : IDisposable
    {
        /// <summary>
        /// Device A1 names layers first and second, graphic pic and text label; B2 names only layer
        /// third. Each NumberOf attribute equals its element count.
        /// </summary>
        public const string TouchKeyXml =
            "<TouchKey>" +
            "<device Serialnumber=\"A1\" NumberOfLayers=\"2\" NumberOfGraphics=\"1\" NumberOfText=\"1\" Backlight=\"80\" Contrast=\"40\">" +
            "<Layers>first</Layers><Layers>second</Layers><graphics>pic</graphics><text>label</text></device>" +
            "<device Serialnumber=\"B2\" NumberOfLayers=\"1\" Backlight=\"10\" Contrast=\"20\"><Layers>third</Layers></device>" +
            "</TouchKey>";

        public readonly string Path;
        /// <summary>
        /// Captured by the field initializer, before the constructor changes the current directory,
        /// so Dispose can restore it.
        /// </summary>
        readonly string previous = Directory.GetCurrentDirectory();
        ReadWriteTK watching;

        /// <summary>
        /// devices goes into TKINTERFACE_DEVICES; the default lists both serial numbers in
        /// TouchKeyXml.
        /// </summary>
        public Folder(string devices = "A1,B2")
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tk-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(System.IO.Path.Combine(Path, "xml"));
            foreach (string schema in Directory.GetFiles(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xml"), "*.xsd"))
            {
                File.Copy(schema, System.IO.Path.Combine(Path, "xml", System.IO.Path.GetFileName(schema)));
            }
            Write("touchkey", TouchKeyXml);
            Write("first", Layer("first", 0, "One"));
            Write("second", Layer("second", 1, "Two"));
            Write("third", Layer("third", 0, "Three"));
            Write("pic", "<graphic name=\"pic\" showinlayer=\"first\"><graphicfield index=\"4\" xpixel=\"9\" animated=\"true\" /></graphic>");
            Write("label", "<text name=\"label\" showinlayer=\"second\"><textfield textstring=\"Hello\" ypixel=\"7\" /></text>");
            // Only after every file is written through absolute paths does the relative lookup
            // switch to this folder.
            Directory.SetCurrentDirectory(Path);
            Environment.SetEnvironmentVariable("TKINTERFACE_LOG", System.IO.Path.Combine(Path, "driver.log"));
            Environment.SetEnvironmentVariable("TKINTERFACE_DEVICES", devices);
        }

        public static string Layer(string name, int index, string button)
        {
            // For example, Layer("first", 0, "One") yields one button "One" at xpixel 5 with font
            // 2, sending vk_code 65 with scan codes 30 and 31.
            return "<layer index=\"" + index + "\" name=\"" + name + "\"><button text=\"" + button + "\" startlayer=\"\" xpixel=\"5\" font=\"2\">" +
                "<buttonvalue make=\"true\" vk_code=\"65\"><scan_code>30</scan_code><scan_code>31</scan_code></buttonvalue></button></layer>";
        }

        public void Write(string name, string xml)
        {
            File.WriteAllText(System.IO.Path.Combine(Path, "xml", name + ".xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + xml);
        }

        public string DriverLog => Read("driver.log");

        public string ErrorLog => Read("ErrorLog.txt");

        string Read(string name)
        {
            string file = System.IO.Path.Combine(Path, name);
            // A missing file reads as "", so checks with Contains fail until the file appears.
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        /// <summary>Loads the configuration, writes startlayout.xml and opens the displays, as the caller does.</summary>
        public ReadWriteTK Open(bool watch = false)
        {
            ReadWriteTK tk = new ReadWriteTK();
            Assert.True(tk.LoadFromXmlGlobal("xml\\touchkey.xml"), tk.errorString);
            Assert.True(tk.CreateStartLayout("startlayout.xml"));
            if (watch)
            {
                Watch(tk);
            }
            // On failure the assertion message shows the text of ErrorLog.txt.
            Assert.True(tk.FindTKBySerialnumber(), ErrorLog);
            return tk;
        }

        /// <summary>Starts tk's watcher and its worker thread, which Dispose ends with the test.</summary>
        public void Watch(ReadWriteTK tk)
        {
            tk.CreateXMLThread();
            // As a background thread it cannot keep the test process alive.
            tk.tTempFile.IsBackground = true;
            watching = tk;
        }

        /// <summary>Waits up to ten seconds for the driver's log to hold text.</summary>
        public bool DriverReceives(string text)
        {
            return WaitFor(() => DriverLog.Contains(text));
        }

        /// <summary>Waits up to ten seconds for condition to hold.</summary>
        public static bool WaitFor(Func<bool> condition)
        {
            // 100 tries of 100 ms give about ten seconds. A condition that already holds returns
            // at once, and the check after the loop still catches a change in the last interval.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        public void Dispose()
        {
            // A worker thread left running could keep the static mutTmpFile from every later test.
            if (watching != null)
            {
                watching.tTempFile.Abort();
                watching.tTempFile.Join();
            }
            Directory.SetCurrentDirectory(previous);
            // Only an IOException is swallowed, so a file still held open does not fail the test.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
