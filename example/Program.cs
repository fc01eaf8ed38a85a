using System;
using System.IO;
using TouchKeyData;

namespace Example
{
    /// <summary>
    /// Does the part of the library's caller: loads xml/touchkey.xml from the current directory,
    /// opens every configured display and keyboard, and keeps the xml folder watched until Enter.
    /// The arguments are the VID and PID pairs, in hex, handed to FindAllTouchkeyDevices.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            ReadWriteTK tk = new ReadWriteTK();
            if (!tk.LoadFromXmlGlobal("xml\\touchkey.xml"))
            {
                Console.WriteLine("touchkey.xml: " + tk.errorString);
                return 1;
            }

            ushort[] ids = new ushort[4];
            for (int i = 0; i < args.Length && i < ids.Length; i++)
            {
                ids[i] = Convert.ToUInt16(args[i], 16);
            }
            Console.WriteLine("Devices found: " + tk.FindAllTouchkeyDevices(ids[0], ids[1], ids[2], ids[3]));

            if (!File.Exists("xml\\startlayout.xml"))
            {
                tk.CreateStartLayout("startlayout.xml");
            }

            tk.CreateXMLThread();
            tk.tTempFile.IsBackground = true;

            Console.WriteLine("Displays open: " + tk.FindTKBySerialnumber());
            Console.WriteLine("Keyboards open: " + tk.FindKeyboardBySerialnumber(false));
            tk.ReadVersion();

            Console.WriteLine("Watching xml/ for changes. Press Enter to close the devices.");
            Console.ReadLine();

            tk.Close_All_KB();
            tk.Close_All_LCD();
            return 0;
        }
    }
}
