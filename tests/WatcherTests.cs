/*
 * Checks that the file watcher started by Folder.Open(watch: true) forwards edits of the xml files
 * to the device: layers, graphics, texts, the start layout and the global touchkey configuration.
 * Each test rewrites one file through Folder.Write and then waits on the driver or error log,
 * because the watcher acts after the write rather than during it. Files that break their schema
 * must be logged and not sent. A changed configuration must close the devices and open them again.
 */
using Xunit;

namespace TouchKeyData.Tests
{
    public class WatcherTests
    {
        [Fact]
        public void ChangedLayerReachesTheDevice()
        {
            using (Folder folder = new Folder())
            {
                folder.Open(watch: true);
                folder.Write("second", Folder.Layer("second", 1, "Changed"));

                Assert.True(folder.DriverReceives("button name=\"Changed\""), folder.DriverLog);
                // Sending a changed layer must not switch the display to it.
                Assert.DoesNotContain("shown layer=\"second\"", folder.DriverLog);
            }
        }

        [Fact]
        public void LayerEmptiedFirstAndWrittenLaterReachesTheDevice()
        {
            using (Folder folder = new Folder())
            {
                folder.Open(watch: true);
                string file = System.IO.Path.Combine(folder.Path, "xml", "second.xml");
                // The empty write is a change the watcher cannot parse. The short sleep separates
                // it from the real write, and the empty state must not be reported as a missing
                // root element.
                System.IO.File.WriteAllText(file, "");
                System.Threading.Thread.Sleep(10);
                folder.Write("second", Folder.Layer("second", 1, "Later"));

                Assert.True(folder.DriverReceives("button name=\"Later\""), folder.DriverLog);
                Assert.DoesNotContain("Root element is missing", folder.ErrorLog);
            }
        }

        [Fact]
        public void ChangedLayerThatBreaksSchemaIsLoggedAndNotSent()
        {
            using (Folder folder = new Folder())
            {
                folder.Open(watch: true);
                // Log snapshot taken before the write; any later driver traffic makes the equality
                // below fail.
                string before = folder.DriverLog;
                folder.Write("second", "<layer index=\"1\" name=\"second\"><button text=\"Broken\" /></layer>");

                // The wait targets the error log, because a rejected file produces no driver
                // traffic to wait for.
                Assert.True(Folder.WaitFor(() => folder.ErrorLog.Contains("second.xml: ")), folder.ErrorLog);
                Assert.Equal(before, folder.DriverLog);
            }
        }

        [Fact]
        public void ChangedGraphicAndTextReachTheDevice()
        {
            using (Folder folder = new Folder())
            {
                folder.Open(watch: true);
                folder.Write("pic", "<graphic name=\"pic\" showinlayer=\"second\"><graphicfield index=\"8\" /></graphic>");
                Assert.True(folder.DriverReceives("SetGraphic"), folder.DriverLog);
                folder.Write("label", "<text name=\"label\" showinlayer=\"first\"><textfield textstring=\"Bye\" /></text>");
                Assert.True(folder.DriverReceives("SetTextField"), folder.DriverLog);

                // Attributes left out of the new graphic file are logged as 0, here x, y and
                // animated.
                Assert.Contains("    graphicfield index=8 x=0 y=0 animated=0", folder.DriverLog);
                Assert.Contains("    textfield text=\"Bye\"", folder.DriverLog);
            }
        }

        [Fact]
        public void ChangedStartLayoutShowsItsLayer()
        {
            using (Folder folder = new Folder())
            {
                folder.Open(watch: true);
                // Only A1 is listed, so the change affects that device alone.
                folder.Write("startlayout", "<startlayout><device serialnumber=\"A1\"><layout>second</layout></device></startlayout>");

                Assert.True(folder.DriverReceives("shown layer=\"second\""), folder.DriverLog);
            }
        }

        [Fact]
        public void ChangedTouchKeyReloadsAndRestartsTheDevices()
        {
            using (Folder folder = new Folder())
            {
                ReadWriteTK tk = folder.Open(watch: true);
                Assert.True(tk.FindKeyboardBySerialnumber(false));
                // The handles are kept so the test can check that exactly these are closed after
                // the reload.
                int display = tk.par[0].LCDHandle, keyboard = tk.kbPar[0].KeyboardHandle;
                folder.Write("touchkey", Folder.TouchKeyXml.Replace("Backlight=\"80\"", "Backlight=\"55\""));

                Assert.True(folder.DriverReceives("backlight=55"), folder.DriverLog);
                // The devices opened from the old configuration are closed, and the keyboards open again.
                Assert.Contains("CloseLCD handle=" + display + "\n", folder.DriverLog);
                Assert.Contains("CloseKB handle=" + keyboard + "\n", folder.DriverLog);
                // The keyboard must reopen after the reload, so IndexOf starts its search at the
                // new backlight line.
                Assert.True(Folder.WaitFor(() => folder.DriverLog.IndexOf("OpenKeyboard serial=A1", folder.DriverLog.IndexOf("backlight=55")) > 0), folder.DriverLog);
                // Any files the reload leaves in tmpxml must be gone afterwards.
                Assert.True(Folder.WaitFor(() => System.IO.Directory.GetFiles(System.IO.Path.Combine(folder.Path, "tmpxml")).Length == 0));
            }
        }
    }
}
