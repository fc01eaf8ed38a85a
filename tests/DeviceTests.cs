/*
 * Exercises ReadWriteTK's device calls (finding, opening, restarting and closing displays and
 * keyboards, plus version, debug and error logging) and checks the results in the driver log and
 * error log that the Folder helper exposes. Each test runs inside its own Folder scope. Where
 * devices are needed, a test calls LoadFromXmlGlobal first, because that load fills the par and
 * kbPar arrays the other calls work on. Folder.Watch and Folder.Open(watch: true) attach the file
 * watcher, so tests that expect edited files to reach a device after startup call one of them
 * first.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace TouchKeyData.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// Counts literal, non-overlapping occurrences of part in text. Regex.Escape keeps
        /// characters such as '=' or '.' from being read as pattern syntax, so "OpenLCD serial=A1"
        /// matches only itself.
        /// </summary>
        static int Count(string text, string part)
        {
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        [Fact]
        public void FindAllTouchkeyDevicesAsksTheDriver()
        {
            using (Folder folder = new Folder())
            {
                // The four arguments are two vendor and product pairs, and the log writes each as
                // four hex digits, so 0x0001 appears as pid=0001.
                Assert.True(new ReadWriteTK().FindAllTouchkeyDevices(0x1234, 0x0001, 0x5678, 0x0002));
                Assert.Contains("FindTouchkeyDevices vid=1234 pid=0001 vid=5678 pid=0002", folder.DriverLog);
            }
        }

        [Fact]
        public void FindTKBySerialnumberSendsEverythingAndShowsTheStartLayer()
        {
            using (Folder folder = new Folder())
            {
                ReadWriteTK tk = new ReadWriteTK();
                Assert.True(tk.LoadFromXmlGlobal("xml\\touchkey.xml"), tk.errorString);
                Assert.True(tk.CreateStartLayout("startlayout.xml"));
                // Picking layer index 1 before the start makes A1 show its second layer, which the
                // shown layer="second" line below confirms.
                tk.par[0].activeLayerIndex = 1;
                folder.Watch(tk);
                // The error log is passed as the assertion message, so a failing start shows why
                // it failed.
                Assert.True(tk.FindTKBySerialnumber(), folder.ErrorLog);

                string log = folder.DriverLog;
                Assert.Contains("OpenLCD serial=A1 handle=", log);
                // One summary line per display, with counts and settings taken from touchkey.xml:
                // A1 has 2 layers, 1 graphic and 1 text.
                Assert.Contains("layers=2 graphics=1 texts=1 backlight=80 contrast=40", log);
                Assert.Contains("  layer index=0 name=\"first\" keytostart=0 buttons=1", log);
                Assert.Contains("  layer index=1 name=\"second\" keytostart=0 buttons=1", log);
                Assert.Contains("    button name=\"Two\" x=5 y=0 w=0 h=0 font=2 textmode=0 framemode=0", log);
                // Scan codes are logged as eight hex bytes, so the two given codes 1e and 1f are
                // followed by six 00 bytes.
                Assert.Contains("      key make=1 vk=65 scan=1e,1f,00,00,00,00,00,00", log);
                Assert.Contains("  graphic name=\"pic\" showinlayer=\"first\" erasedisplay=0 keytostart=255 fields=1", log);
                Assert.Contains("    graphicfield index=4 x=9 y=0 animated=1", log);
                Assert.Contains("    textfield text=\"Hello\" x=0 y=7 w=0 h=0 font=255", log);
                Assert.Contains("  shown layer=\"second\"", log);
                Assert.Contains("  shown layer=\"third\"", log);
                // After the start, the start layout file names layer second for A1, the layer
                // chosen through activeLayerIndex.
                Assert.Contains(">second</layout>", System.IO.File.ReadAllText("xml/startlayout.xml"));
            }
        }

        [Fact]
        public void FindTKBySerialnumberLogsLayerThatBreaksSchema()
        {
            using (Folder folder = new Folder())
            {
                // A layer without any button breaks layer.xsd, so the start must stop before any
                // layer is sent.
                folder.Write("second", "<layer index=\"1\" name=\"second\" />");
                ReadWriteTK tk = new ReadWriteTK();
                Assert.True(tk.LoadFromXmlGlobal("xml\\touchkey.xml"));
                folder.Watch(tk);

                Assert.False(tk.FindTKBySerialnumber());
                // The error line names the file and mentions button, the element the schema found
                // wrong.
                Assert.Matches(@"second\.xml: .*button", folder.ErrorLog);
                Assert.DoesNotContain("SetAllLCDLayer", folder.DriverLog);

                // The watcher is on again after the failed start, so the mended file is sent.
                folder.Write("second", Folder.Layer("second", 1, "Mended"));
                // The send follows the file change, so the check goes through DriverReceives
                // rather than a single read of the log.
                Assert.True(folder.DriverReceives("button name=\"Mended\""), folder.DriverLog);
            }
        }

        [Fact]
        public void FindTKBySerialnumberLogsSerialThatIsNotConnected()
        {
            // Folder("B2") leaves only B2 available, so the configured A1 cannot be opened.
            using (Folder folder = new Folder("B2"))
            {
                ReadWriteTK tk = new ReadWriteTK();
                Assert.True(tk.LoadFromXmlGlobal("xml\\touchkey.xml"));
                Assert.True(tk.CreateStartLayout("startlayout.xml"));
                folder.Watch(tk);

                // The start still reports success: the missing device is logged and skipped, and
                // its LCDHandle stays 0.
                Assert.True(tk.FindTKBySerialnumber());
                Assert.Contains("No valid serialnumber A1", folder.ErrorLog);
                Assert.DoesNotContain("OpenLCD serial=A1", folder.DriverLog);
                Assert.Equal(0, tk.par[0].LCDHandle);
            }
        }

        [Fact]
        public void EmptySerialnumberIsRefusedBesideOtherDevices()
        {
            using (Folder folder = new Folder())
            {
                // Blanking only B2's serial number leaves A1 valid, yet that one empty serial is
                // enough to make FindKeyboardBySerialnumber return false.
                folder.Write("touchkey", Folder.TouchKeyXml.Replace("\"B2\"", "\"\""));
                ReadWriteTK tk = new ReadWriteTK();
                Assert.True(tk.LoadFromXmlGlobal("xml\\touchkey.xml"));
                Assert.False(tk.FindKeyboardBySerialnumber(false));
                Assert.Contains("Empty serialnumber of device", folder.ErrorLog);
            }
        }

        [Fact]
        public void RestartTKReopensOnlyClosedDisplays()
        {
            using (Folder folder = new Folder())
            {
                ReadWriteTK tk = folder.Open(watch: true);
                int first = tk.par[0].LCDHandle;
                // Zeroing par[1]'s handle marks only B2's display as closed, while A1 keeps its
                // open handle.
                tk.par[1].LCDHandle = 0;

                Assert.True(tk.RestartTK(true));

                string log = folder.DriverLog;
                // A1 was opened once, by Open. B2 was opened by Open and again by RestartTK, which
                // gives a count of two.
                Assert.Equal(1, Count(log, "OpenLCD serial=A1"));
                Assert.Equal(2, Count(log, "OpenLCD serial=B2"));
                Assert.Equal(first, tk.par[0].LCDHandle);
                // The reopened display gets its layer sent through the new handle.
                Assert.Contains("SetLCDLayer handle=" + tk.par[1].LCDHandle, log);
            }
        }

        [Fact]
        public void FindKeyboardBySerialnumberOpensEveryKeyboard()
        {
            using (Folder folder = new Folder())
            {
                ReadWriteTK tk = new ReadWriteTK();
                Assert.True(tk.LoadFromXmlGlobal("xml\\touchkey.xml"));

                Assert.True(tk.FindKeyboardBySerialnumber(false));
                Assert.NotEqual(0, tk.kbPar[0].KeyboardHandle);
                Assert.NotEqual(0, tk.kbPar[1].KeyboardHandle);
                // After opening, Hid_Path holds the keyboard path for B2. Right after
                // LoadFromXmlGlobal it is a 256-character value instead.
                Assert.Equal("tkinterface/B2/keyboard", tk.kbPar[1].Hid_Path);
            }
        }

        [Fact]
        public void CloseByHidPathAndCloseAll()
        {
            using (Folder folder = new Folder())
            {
                ReadWriteTK tk = folder.Open(watch: true);
                Assert.True(tk.FindKeyboardBySerialnumber(false));

                Assert.True(tk.Close_LCD(tk.par[1].Hid_Path));
                // A path that matches no display returns false.
                Assert.False(tk.Close_LCD("tkinterface/C3/lcd"));
                Assert.True(tk.Close_KB(tk.kbPar[0].Hid_Path));
                string log = folder.DriverLog;
                // The trailing \n stops a match on a longer handle number that starts with the
                // same digits.
                Assert.Contains("CloseLCD handle=" + tk.par[1].LCDHandle + "\n", log);
                // Closing by path must leave par[0] open until Close_All_LCD.
                Assert.DoesNotContain("CloseLCD handle=" + tk.par[0].LCDHandle, log);
                Assert.Contains("CloseKB handle=" + tk.kbPar[0].KeyboardHandle + "\n", log);

                Assert.True(tk.Close_All_LCD());
                Assert.True(tk.Close_All_KB());
                log = folder.DriverLog;
                Assert.Contains("CloseLCD handle=" + tk.par[0].LCDHandle + "\n", log);
                Assert.Contains("CloseKB handle=" + tk.kbPar[1].KeyboardHandle + "\n", log);
            }
        }

        [Fact]
        public void CreateStartLayoutNamesEachDevicesFirstLayer()
        {
            using (new Folder())
            {
                ReadWriteTK tk = new ReadWriteTK();
                Assert.True(tk.LoadFromXmlGlobal("xml\\touchkey.xml"));
                Assert.True(tk.CreateStartLayout("startlayout.xml"));

                XmlDocument doc = new XmlDocument();
                doc.Load("xml/startlayout.xml");
                // One child per configured device, in configuration order, each holding that
                // device's first layer name: A1 starts at first and B2 at third.
                XmlNodeList devices = doc.DocumentElement.ChildNodes;
                Assert.Equal(2, devices.Count);
                Assert.Equal("A1", devices[0].Attributes["serialnumber"].Value);
                Assert.Equal("first", devices[0].InnerText);
                Assert.Equal("B2", devices[1].Attributes["serialnumber"].Value);
                Assert.Equal("third", devices[1].InnerText);
            }
        }

        [Fact]
        public void ReadVersionAndSetDebugReachTheDriver()
        {
            using (Folder folder = new Folder())
            {
                ReadWriteTK tk = new ReadWriteTK();
                // Neither call needs a loaded configuration; both reach the driver directly.
                tk.ReadVersion();
                tk.SetDebug();
                Assert.Contains("ReadLCDVersion", folder.DriverLog);
                Assert.Contains("SetDebugVersion debug output on", folder.DriverLog);
            }
        }

        [Fact]
        public void ErrorLogAppendsTimeStampedMessages()
        {
            using (Folder folder = new Folder())
            {
                ReadWriteTK tk = new ReadWriteTK();
                tk.ErrorLog("first message");
                tk.ErrorLog("second message");
                DateTime now = DateTime.Now;
                // Each entry is a blank line, an unpadded day.month.year stamp, two spaces and the
                // time, then the message. The expected date is built from DateTime.Now, so a run
                // that crosses midnight between the write and the check fails.
                Assert.Matches(@"^\r?\n" + now.Day + "\\." + now.Month + "\\." + now.Year + @"  \d+:\d+:\d+\r?\nfirst message\r?\n\r?\n.*\r?\nsecond message\r?\n$", folder.ErrorLog);
            }
        }

        [Fact]
        public void ErrorLogWritesFromAnotherThreadAfterAFailedWrite()
        {
            using (Folder folder = new Folder())
            {
                ReadWriteTK tk = new ReadWriteTK();
                tk.ErrorLog("first message");
                // The log is held open for reading with FileShare.ReadWrite while "while read" is
                // written. The test checks only that a later write still gets through.
                using (new System.IO.FileStream("ErrorLog.txt", System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    tk.ErrorLog("while read");
                }

                // Join(3000) returns false if the write from the other thread has not finished
                // within three seconds, and IsBackground lets the process exit even then.
                System.Threading.Thread other = new System.Threading.Thread(() => tk.ErrorLog("after read"));
                other.IsBackground = true;
                other.Start();
                Assert.True(other.Join(3000));
                Assert.Contains("after read", folder.ErrorLog);
            }
        }
    }
}
