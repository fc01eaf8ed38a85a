/*
 * Loads a device configuration from XML, opens the listed devices through native TKInterface.dll
 * calls, pushes their layers, graphics and text fields to them, and then keeps them in step with
 * later edits to the xml folder. LoadFromXmlGlobal reads the device list into tk, par and kbPar
 * and allocates the outer per-device arrays. FindTKBySerialnumber or RestartTK then fill each row
 * through the LoadFromXml and SaveToStruct pairs before handing the transfer structs to the native
 * setters. CreateXMLThread starts a file watcher and a worker: XMLChanged copies each changed file
 * into tmpxml and queues it, and ThreadProc dequeues, validates, reloads and pushes it. Every
 * failure goes to ErrorLog.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Threading;
using System.Collections;


namespace TouchKeyData
{
    public class ReadWriteTK
    {
        /// <summary>
        /// One keyboard entry per device, at the same index as par and tk.Items. SaveToStructGlobal
        /// reallocates it on each reload, and FindKeyboardBySerialnumber stores the keyboard
        /// handles in it, where 0 means not open.
        /// </summary>
        public KEYBOARD_DATA[] kbPar = null;
        #region privateData
        /// <summary>
        /// The last configuration read by LoadFromXmlGlobal. Its Items order defines the device
        /// index used by every per-device array, and the Value of its Layers, graphics and text
        /// entries is the file name, without .xml, that gets loaded for each slot.
        /// </summary>
        private TouchKey tk = null;
        /// <summary>
        /// Per-device display parameters passed by ref to OpenLCD. LCDHandle holds the open handle,
        /// and 0 means the device is not open; RestartTK(true) and FindKeyboardBySerialnumber(true)
        /// use that 0 to pick which devices to try again.
        /// </summary>
        public LCD_DATA[] par = null;
        /// <summary>
        /// Set once par has been allocated, so Close_All_LCD and Close_All_KB do nothing before the
        /// first successful load, when par and kbPar are still null.
        /// </summary>
        bool ispar = false;

        /// <summary>
        /// Last layer file deserialized by LoadFromXmlLayer. SaveToStructLayer reads from this
        /// field, so the two calls must run back to back with nothing loading another layer in
        /// between.
        /// </summary>
        private Layer layer = null;
        /// <summary>
        /// Managed layer copies indexed [device][layer]. Each row is created with NumberOfLayers
        /// entries by FindTKBySerialnumber or RestartTK before any layer file is loaded into it.
        /// </summary>
        private LAYER_DATA[][] layerData = null;
        /// <summary>
        /// Transfer structs indexed like layerData and passed to SetAllLCDLayer and SetLCDLayer.
        /// Their buttonData field points to unmanaged memory that SaveToStructLayer fills.
        /// </summary>
        private LAYER_DATA_TRANS[][] tr = null;
        /// <summary>
        /// Scratch button array rebuilt on each layer load. Its contents are copied into unmanaged
        /// memory, so a later load does not change the buttons already handed over for an earlier
        /// layer.
        /// </summary>
        private BUTTON_DATA_TRANS[] trButton = null;

        /// <summary>
        /// Last graphic file deserialized by LoadFromXmlGraphic, consumed right away by
        /// SaveToStructGraphic.
        /// </summary>
        private graphic graph = null;
        /// <summary>
        /// Managed graphic descriptions indexed [device][graphic]. Each row is allocated with
        /// NumberOfGraphics entries before loading.
        /// </summary>
        private GRAPHIC[][] par_graphic = null;
        /// <summary>
        /// Transfer structs for SetAllGraphics and SetGraphic. Their graphic_data field points to
        /// an unmanaged GRAPHIC_DATA array built by SaveToStructGraphic.
        /// </summary>
        private GRAPHIC_TRANS[][] trGraphic = null;

        /// <summary>
        /// Last text file deserialized by LoadFromXmlText, consumed right away by SaveToStructText.
        /// </summary>
        private text txt = null;
        /// <summary>
        /// Managed text-field descriptions indexed [device][text].
        /// </summary>
        private TEXT[][] par_text = null;
        /// <summary>
        /// Transfer structs for SetAllTextFields and SetTextField. Their text_data field points to
        /// an unmanaged TEXT_DATA array.
        /// </summary>
        private TEXT_TRANS[][] trtext = null;

        /// <summary>
        /// Schema validator run before files are loaded. Its errorString describes the last
        /// validation failure and is appended to the log line by the callers.
        /// </summary>
        ValidateTK tkval = new ValidateTK();

        /// <summary>
        /// Static, so ErrorLog calls from every instance and thread of this process are serialized
        /// onto the one log file.
        /// </summary>
        static Mutex mut = new Mutex();
        /// <summary>
        /// Held by ThreadProc for the whole handling of one queued file.
        /// </summary>
        static Mutex mutTmpFile = new Mutex();

        public long lastWriteTicks = 0;

        /// <summary>
        /// Message of the last exception caught by the load and save methods; callers append it to
        /// their own log lines. A method that returns false without an exception leaves the older
        /// message in place.
        /// </summary>
        public string errorString;

        /// <summary>
        /// Watches the xml folder once CreateXMLThread has configured it. FindTKBySerialnumber
        /// turns its events off while it writes startlayout.xml.
        /// </summary>
        private System.IO.FileSystemWatcher watcher = new System.IO.FileSystemWatcher();
        /// <summary>
        /// Queue of string[2] entries: [0] is the lower-cased name of the changed file, [1] the
        /// name of its copy in tmpxml. XMLChanged enqueues and ThreadProc dequeues, both under a
        /// Monitor lock on the queue object itself.
        /// </summary>
        public System.Collections.Queue XMLFileChanged = new System.Collections.Queue();
        /// <summary>
        /// Worker thread running ThreadProc, created and started by CreateXMLThread.
        /// </summary>
        public System.Threading.Thread tTempFile = null;
        /// <summary>
        /// Running number used to name temp copies; XMLChanged wraps it back to 0 after 1000.
        /// </summary>
        public int CountTmpXml = 0;

        /// <summary>
        /// Depth of ErrorLog's nested retries when writing the log itself fails; it goes back to 0
        /// once the limit is reached.
        /// </summary>
        int errorCounter = 0;

        /// <summary>
        /// Upper-cased path and time of the last change event XMLChanged handled, used to drop
        /// repeats of the same file within 50 ms.
        /// </summary>
        string FullPathString = string.Empty;
        DateTime TimeFired = DateTime.Now;
        #endregion

        #region public methods

        /// <summary>
        /// Native entry points in TKInterface.dll, all declared with the C calling convention and
        /// Unicode strings. This one searches for devices matching either of the two vendor and
        /// product ID pairs and reports whether any were found.
        /// </summary>
        [DllImport("TKInterface.dll", EntryPoint = "FindTouchkeyDevices", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool FindTouchkeyDevices(ushort TouchkeyVID, ushort TouchkeyPID, ushort ObvizaVID, ushort ObvizaPID);

        /// <summary>
        /// Returns true when a device with this serial number is present; FindTKBySerialnumber
        /// checks this before calling OpenLCD.
        /// </summary>
        [DllImport("TKInterface.dll", EntryPoint = "FindTouchkeyDeviceBySerialnumber", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool FindTouchkeyDeviceBySerialnumber(string SerialNum);

        /// <summary>
        /// Takes the display parameters by ref and returns a handle. FindTKBySerialnumber and
        /// RestartTK treat 0 as a failed open and -1 as a busy device, and keep any other value as
        /// LCDHandle.
        /// </summary>
        [DllImport("TKInterface.dll", EntryPoint = "OpenLCD", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int OpenLCD(ref LCD_DATA lcdData);
        
        /// <summary>
        /// Sends every layer of one device at once; the array is marshaled in only.
        /// </summary>
        [DllImport("TKInterface.dll", EntryPoint = "SetAllLCDLayer", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SetAllLCDLayer(int handle, [In] LAYER_DATA_TRANS[] pointArray);

        /// <summary>
        /// Sends one layer. The code passes true when switching to the active layer and false when
        /// a changed layer file is only reloaded.
        /// </summary>
        [DllImport("TKInterface.dll", EntryPoint = "SetLCDLayer", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SetLCDLayer(int handle, [In] LAYER_DATA_TRANS pointArray, bool bshow);

        /// <summary>
        /// Opens the keyboard side of the device named by kbdData.SerialNumber; its return value is
        /// read the same way as OpenLCD's.
        /// </summary>
        [DllImport("TKInterface.dll", EntryPoint = "OpenKeyboardBySerialnumber", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int OpenKeyboardBySerialnumber(ref KEYBOARD_DATA kbdData);

        /// <summary>
        /// Sends all graphics of one device at once; the array is marshaled in only.
        /// </summary>
        [DllImport("TKInterface.dll", EntryPoint = "SetAllGraphics", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SetAllGraphics(int handle, [In] GRAPHIC_TRANS[] pointArray);
        
        /// <summary>
        /// Sends all text fields of one device at once; the array is marshaled in only.
        /// </summary>
        [DllImport("TKInterface.dll", EntryPoint = "SetAllTextFields", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SetAllTextFields(int handle, [In] TEXT_TRANS[] pointArray);

        /// <summary>
        /// Sends a single text field; the worker uses it after one text file changes.
        /// </summary>
        [DllImport("TKInterface.dll", EntryPoint = "SetTextField", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SetTextField(int handle, [In] TEXT_TRANS texttrans);

        /// <summary>
        /// Sends a single graphic; the worker uses it after one graphic file changes.
        /// </summary>
        [DllImport("TKInterface.dll", EntryPoint = "SetGraphic", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SetGraphic(int handle, [In] GRAPHIC_TRANS graphictrans);

        /// <summary>
        /// Called with the stored handle, which is 0 for a device that never opened.
        /// </summary>
        [DllImport("TKInterface.dll", EntryPoint = "CloseLCD", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CloseLCD(int handle);

        /// <summary>
        /// Called with the stored keyboard handle, which is 0 for a keyboard that never opened.
        /// </summary>
        [DllImport("TKInterface.dll", EntryPoint = "CloseKB", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CloseKB(int handle);
        
        /// <summary>
        /// Wrapped by ReadVersion.
        /// </summary>
        [DllImport("TKInterface.dll", EntryPoint = "ReadLCDVersion", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool ReadLCDVersion();
                
        /// <summary>
        /// Wrapped by SetDebug.
        /// </summary>
        [DllImport("TKInterface.dll", EntryPoint = "SetDebugVersion", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SetDebugVersion();
        
        /// <summary>
        /// Writes the loaded configuration (tk) to filename in the form LoadFromXmlGlobal reads.
        /// An exception leaves its message in errorString.
        /// </summary>
        public void SaveToXml(string filename)
        {
            try
            {
                // FileMode.Create truncates an existing file before writing, and FileShare.Read
                // lets other readers open it during the write.
                using (System.IO.FileStream stream = new System.IO.FileStream(filename, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read))
                {
                    // A new serializer is built on every call and writes whatever tk holds; before
                    // any load tk is null.
                    new XmlSerializer(typeof(TouchKey)).Serialize(stream, tk);
                }
            }
            catch (Exception e)
            {
                errorString = e.Message;
            }
        }

        /// <summary>
        /// Reads touchkey.xml into tk and rebuilds the per-device arrays. The file is opened shared
        /// for reading and byte-range locked while it is read (with write access: Mono's lock is a
        /// write lock, which a read-only handle cannot hold). Returns false when the root element
        /// does not fit TouchKey, when building the arrays fails, or on any exception, with the
        /// message left in errorString.
        /// </summary>
        public bool LoadFromXmlGlobal(string filename)
        {
            System.IO.FileStream stream = null;
            XmlTextReader reader = null;
            bool isLoaded;
            try
            {
                // Opened for ReadWrite only so the byte-range lock below can be taken, and shared
                // for reading so other readers are not shut out.
                stream = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);
                  
                // Locks the whole current length. Unlock later gets stream.Length again, which
                // matches because the file is only read here.
                stream.Lock(0, stream.Length);
                
                reader = new XmlTextReader(stream);

                XmlSerializer xmlSer = new XmlSerializer(typeof(TouchKey));

                // CanDeserialize only checks that the root element fits TouchKey. A mismatch
                // returns false without touching errorString, tk or any device state.
                if (xmlSer.CanDeserialize(reader))
                {
                    tk = (TouchKey)xmlSer.Deserialize(reader);
                    // SaveToStructGlobal closes the previous devices and replaces par, kbPar and
                    // every per-device array, so a successful call here drops all loaded layers,
                    // graphics and text fields until RestartTK or FindTKBySerialnumber fill them
                    // again.
                    if (false == SaveToStructGlobal())
                    {

                        isLoaded = false;
                    }
                    else
                    {
                        isLoaded = true;
                    }
                }
                else
                {
                    
                    isLoaded = false;
                }

                stream.Unlock(0, stream.Length);
                stream.Close();
            }
            catch (Exception e)
            {
                errorString = e.Message;
                isLoaded = false;
            }
            finally
            {
                // Closing the reader in finally runs on the normal path and after an exception
                // alike.
                if (!(reader is null))
                {
                    reader.Close();
                }
            }
            return isLoaded;
        }
        
        /// <summary>
        /// Reads one layer file into layer and converts it into row DeviceIndex, column LayoutIndex
        /// of layerData and tr. Those rows must already exist with more than LayoutIndex entries;
        /// otherwise SaveToStructLayer throws and false comes back with the message in errorString.
        /// Opening and locking follow LoadFromXmlGlobal. The same file may be the original in xml
        /// or a temp copy in tmpxml.
        /// </summary>
        public bool LoadFromXmlLayer(string filename, int DeviceIndex, int LayoutIndex)
        {
            XmlSerializer xmlSer = null;
            XmlTextReader reader = null;
            bool isLoaded;
            try
            {
                System.IO.FileStream stream = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);
               
                // Same whole-file lock as in LoadFromXmlGlobal, released again after the convert
                // step.
                stream.Lock(0, stream.Length);
                
                reader = new XmlTextReader(stream);

                xmlSer = new XmlSerializer(typeof(Layer));

                // A root element other than Layer gives false with errorString unchanged, so a
                // caller that logs errorString then repeats an older message.
                if (xmlSer.CanDeserialize(reader))
                {
                    layer = (Layer)xmlSer.Deserialize(reader);
                    // Conversion runs while the file is still locked; its false result comes with
                    // errorString set by SaveToStructLayer.
                    if (false == SaveToStructLayer(DeviceIndex, LayoutIndex))
                    {

                        isLoaded = false;
                    }
                    else
                    {
                        isLoaded = true;
                    }
                }
                else
                {
                    isLoaded = false;
                }

                stream.Unlock(0, stream.Length);
                stream.Close();
            }
            catch (Exception e)
            {
                errorString = e.Message;
                isLoaded = false;
            }
            finally
            {
                if (!(reader is null))
                {
                    reader.Close();
                }
            }
            return isLoaded;
        }

        /// <summary>
        /// Reads one graphic file into graph and converts it into slot [DeviceIndex][GraphicIndex]
        /// of par_graphic and trGraphic, whose rows must already exist. Locking and return values
        /// follow LoadFromXmlLayer.
        /// </summary>
        public bool LoadFromXmlGraphic(string filename, int DeviceIndex, int GraphicIndex)
        {
            XmlSerializer xmlSer = null;
            XmlTextReader reader = null;
            bool isLoaded;
            try
            {
                System.IO.FileStream stream = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);

                stream.Lock(0, stream.Length);

                reader = new XmlTextReader(stream);
                
                xmlSer = new XmlSerializer(typeof(graphic));

                // A root element other than graphic gives false with errorString unchanged.
                if (xmlSer.CanDeserialize(reader))
                {
                    graph = (graphic)xmlSer.Deserialize(reader);
                    if (false == SaveToStructGraphic(DeviceIndex, GraphicIndex))
                    {

                        isLoaded = false;
                    }
                    else
                    {
                        isLoaded = true;
                    }
                }
                else
                {
                    isLoaded = false;
                }

                stream.Unlock(0, stream.Length);
                stream.Close();
            }
            catch (Exception e)
            {
                errorString = e.Message;
                isLoaded = false;
            }
            finally
            {
                if (!(reader is null))
                {
                    reader.Close();
                }
            }
            return isLoaded;
        }

        /// <summary>
        /// Reads one text file into txt and converts it into slot [DeviceIndex][TextIndex] of
        /// par_text and trtext, whose rows must already exist. Locking and return values follow
        /// LoadFromXmlLayer.
        /// </summary>
        public bool LoadFromXmlText(string filename, int DeviceIndex, int TextIndex)
        {
            XmlSerializer xmlSer = null;
            XmlTextReader reader = null;
            bool isLoaded;
            try
            {
                System.IO.FileStream stream = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);
                              
                stream.Lock(0, stream.Length);
                reader = new XmlTextReader(stream);
                
                xmlSer = new XmlSerializer(typeof(text));

                // A root element other than text gives false with errorString unchanged.
                if (xmlSer.CanDeserialize(reader))
                {
                    txt = (text)xmlSer.Deserialize(reader);
                    if (false == SaveToStructText(DeviceIndex, TextIndex))
                    {

                        isLoaded = false;
                    }
                    else
                    {
                        isLoaded = true;
                    }
                }
                else
                {
                    
                    isLoaded = false;
                }

                stream.Unlock(0, stream.Length);
                stream.Close();
            }
            catch (Exception e)
            {
                // Unlike the other loaders, this one prefixes the message with the method name.
                errorString = "LoadFromXmlText ";
                errorString += e.Message;
                isLoaded = false;
            }
            finally
            {
                if (!(reader is null))
                {
                    reader.Close();
                }
            }
            return isLoaded;
        }

        #endregion

        #region privateMethods

        /// <summary>
        /// Rebuilds per-device state from tk. It allocates par and kbPar with one entry per
        /// tk.Items element, allocates the outer jagged arrays with null rows, and copies serial
        /// number, counts, backlight and contrast into par. An empty Items list returns false
        /// before anything is closed or replaced. A count flag whose element list is missing
        /// throws, which returns false with the new arrays already in place and only partly filled.
        /// </summary>
        private bool SaveToStructGlobal()
        {
            try
            {
                
                // An empty device list is rejected first, so the open devices from the previous
                // configuration stay as they are.
                if (tk.Items.GetLength(0) < 1)
                    return false;

                // A reload closes the displays and keyboards opened from the previous
                // configuration before their handles are dropped.
                Close_All_LCD();
                Close_All_KB();

                // Each outer array gets one slot per device. Rows stay null until
                // FindTKBySerialnumber or RestartTK allocate them, and RestartTK reads null rows
                // as the sign to load from files.
                par = new LCD_DATA[tk.Items.GetLength(0)];
                // From here on Close_All_LCD and Close_All_KB walk par and kbPar.
                ispar = true;

                kbPar = new KEYBOARD_DATA[tk.Items.GetLength(0)];

                tr = new LAYER_DATA_TRANS[tk.Items.GetLength(0)][];
                trGraphic = new GRAPHIC_TRANS[tk.Items.GetLength(0)][];
                trtext = new TEXT_TRANS[tk.Items.GetLength(0)][];

                layerData = new LAYER_DATA[tk.Items.GetLength(0)][];
                par_text = new TEXT[tk.Items.GetLength(0)][];
                par_graphic = new GRAPHIC[tk.Items.GetLength(0)][];

                for (int i = 0; i < tk.Items.GetLength(0); i++)
                {
                    // Both Hid_Path fields start as 256 copies of one character before the structs
                    // reach the native open calls. Close_LCD and Close_KB later find devices by
                    // comparing against this field.
                    par[i].Hid_Path = new string('\u0319', 256);
                    kbPar[i].Hid_Path = new string('\u0319', 256);

                    // A present but empty serial number becomes an empty string;
                    // FindTKBySerialnumber accepts that only when there is a single device.
                    if (tk.Items[i].Serialnumber.Length > 0)
                    {
                        par[i].SerialNumber = tk.Items[i].Serialnumber;

                    }
                    else
                    {
                        par[i].SerialNumber = "";
                    }


                    // The count from XML is only a hint: when it differs from the number of listed
                    // entries, the entry count wins. For example NumberOfLayers 3 with two
                    // <Layers> entries gives 2, so later loops over NumberOfLayers never index
                    // past the list. Without the flag the count is not set here.
                    if (tk.Items[i].NumberOfLayersSpecified)
                    {
                        par[i].NumberOfLayers = tk.Items[i].NumberOfLayers;
                        if (tk.Items[i].Layers == null)
                        {
                            throw (new ArgumentException("Element <Layers> missing"));
                        }
                        if (par[i].NumberOfLayers != tk.Items[i].Layers.GetLength(0))
                        {
                            par[i].NumberOfLayers = (ushort)tk.Items[i].Layers.GetLength(0);
                        }
                    }
                    // Graphics follow the same rule as layers: flag without list throws, and the
                    // list length overrides the stated count.
                    if (tk.Items[i].NumberOfGraphicsSpecified)
                    {
                        par[i].NumberOfGraphics = tk.Items[i].NumberOfGraphics;
                        if (tk.Items[i].graphics == null)
                        {
                            throw (new ArgumentException("Element <graphics> missing"));
                        }
                        if (par[i].NumberOfGraphics != tk.Items[i].graphics.GetLength(0))
                        {
                            par[i].NumberOfGraphics = (ushort)tk.Items[i].graphics.GetLength(0);
                        }

                    }
                    // Text fields follow the same rule; the count lands in NumberOfTextfields.
                    if (tk.Items[i].NumberOfTextSpecified)
                    {
                        par[i].NumberOfTextfields = tk.Items[i].NumberOfText;
                        if (tk.Items[i].text == null)
                        {
                            throw (new ArgumentException("Element <text> missing"));
                        }
                        if (par[i].NumberOfTextfields != tk.Items[i].text.GetLength(0))
                        {
                            par[i].NumberOfTextfields = (ushort)tk.Items[i].text.GetLength(0);
                        }

                    }
                    // Backlight and contrast are copied only when the XML marks them present.
                    if (tk.Items[i].BacklightSpecified)
                    {
                        par[i].Backlight = tk.Items[i].Backlight;
                    }
                    if (tk.Items[i].ContrastSpecified)
                    {
                        par[i].Contrast = tk.Items[i].Contrast;
                    }
                }
                
            }
            catch (Exception e)
            {
                errorString = e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies the deserialized layer into both the managed LAYER_DATA and the native
        /// LAYER_DATA_TRANS at [DeviceIndex][LayoutIndex]; the chained assignments keep the two in
        /// step field by field. Buttons and their keys are written into memory from AllocCoTaskMem,
        /// and the block's pointer is stored in the transfer struct for the native setters.
        /// </summary>
        private bool SaveToStructLayer(int DeviceIndex, int LayoutIndex)
        {
            try
            {
                /*
                 *              LayerData ->LAYER_DATA
                 *              TransData -> LAYER_DATA_TRANS
                 */
                if (layer.indexSpecified)
                {
                    // A layer without an index attribute is rejected: false comes back before
                    // anything else changes, and errorString is not set.
                    tr[DeviceIndex][LayoutIndex].index = layerData[DeviceIndex][LayoutIndex].index = layer.index;
                }else
                    return false;
                
                // Layout name
                if (0 < layer.name.Length)
                {
                    // An empty name leaves the slot's previous name in place. FindTKBySerialnumber
                    // and SetStartLayout match layers by this name.
                    tr[DeviceIndex][LayoutIndex].name = layerData[DeviceIndex][LayoutIndex].name = layer.name;

                }

                // keytostart is copied without a presence check.
                tr[DeviceIndex][LayoutIndex].poskey = layerData[DeviceIndex][LayoutIndex].poskey = layer.keytostart;

                // layer.buttons must be present; a missing list throws and ends the load with
                // false and a message in errorString.
                layerData[DeviceIndex][LayoutIndex].buttonData = new BUTTON_DATA[layer.buttons.GetLength(0)];

                tr[DeviceIndex][LayoutIndex].numOfButtons = layerData[DeviceIndex][LayoutIndex].numOfButtons = (ushort)layer.buttons.Length;

                // Replaced on every layer load, so it only ever holds the buttons of the layer
                // being converted.
                trButton = new BUTTON_DATA_TRANS[layer.buttons.Length];

                // Byte size of one marshaled button; button ii is written at offset ii * num in
                // pArr. If the size were 40 bytes, three buttons would need 120 bytes and button 2
                // would start at byte 80.
                Int32 num = Marshal.SizeOf(typeof(BUTTON_DATA_TRANS));

                // IntPtr for each Button
                IntPtr pArr = Marshal.AllocCoTaskMem(num * layer.buttons.Length);



                Int32 ii;                                       // each Button
                for (ii = 0; ii < layer.buttons.Length; ii++)
                {
                    // Each optional attribute falls back to false or 0 when absent, so a slot
                    // reused by a reload never keeps a value from the previous file.
                    if (layer.buttons[ii].beepSpecified)
                    {
                        trButton[ii].beep = layerData[DeviceIndex][LayoutIndex].buttonData[ii].beep = layer.buttons[ii].beep;
                    }
                    else
                    {
                        trButton[ii].beep = layerData[DeviceIndex][LayoutIndex].buttonData[ii].beep = false;
                    }
                    // Beep frequency and duration are copied as they come, with no presence check.
                    trButton[ii].beepfreq = layerData[DeviceIndex][LayoutIndex].buttonData[ii].beepfreq = layer.buttons[ii].beepfreq;
                    trButton[ii].beepduration = layerData[DeviceIndex][LayoutIndex].buttonData[ii].beepduration = layer.buttons[ii].beepduration;

                    if (layer.buttons[ii].fontSpecified)
                    {
                        trButton[ii].Font =
                            layerData[DeviceIndex][LayoutIndex].buttonData[ii].Font = layer.buttons[ii].font;
                    }
                    else
                    {
                        trButton[ii].Font = layerData[DeviceIndex][LayoutIndex].buttonData[ii].Font = 0;
                    }
                    if (layer.buttons[ii].hpixelSpecified)
                    {
                        trButton[ii].hPixel = layerData[DeviceIndex][LayoutIndex].buttonData[ii].hPixel = layer.buttons[ii].hpixel;
                    }
                    else
                    {
                        trButton[ii].hPixel = layerData[DeviceIndex][LayoutIndex].buttonData[ii].hPixel = 0;
                    }
                    if (layer.buttons[ii].framemodeSpecified)
                    {
                        trButton[ii].RectangleMode = layerData[DeviceIndex][LayoutIndex].buttonData[ii].RectangleMode = layer.buttons[ii].framemode;
                    }
                    else
                    {

                        trButton[ii].RectangleMode = layerData[DeviceIndex][LayoutIndex].buttonData[ii].RectangleMode = 0;
                    }
                    if (layer.buttons[ii].inverseSpecified)
                    {
                        trButton[ii].inverse = layerData[DeviceIndex][LayoutIndex].buttonData[ii].inverse = layer.buttons[ii].inverse;
                    }
                    else
                    {
                        trButton[ii].inverse = layerData[DeviceIndex][LayoutIndex].buttonData[ii].inverse = false;
                    }
                    if (layer.buttons[ii].keyboardoutputSpecified)
                    {
                        trButton[ii].keyboardOutput = layerData[DeviceIndex][LayoutIndex].buttonData[ii].keyboardOutput = layer.buttons[ii].keyboardoutput;
                    }
                    else
                    {
                        trButton[ii].keyboardOutput = layerData[DeviceIndex][LayoutIndex].buttonData[ii].keyboardOutput = false;
                    }
                    if (layer.buttons[ii].pressSpecified)
                    {
                        trButton[ii].press = layerData[DeviceIndex][LayoutIndex].buttonData[ii].press = layer.buttons[ii].press;
                    }
                    else
                    {
                        trButton[ii].press = layerData[DeviceIndex][LayoutIndex].buttonData[ii].press = false;
                    }
                    if (layer.buttons[ii].textmodeSpecified)
                    {
                        trButton[ii].TextMode = layerData[DeviceIndex][LayoutIndex].buttonData[ii].TextMode = layer.buttons[ii].textmode;
                    }
                    else
                    {
                        trButton[ii].TextMode = layerData[DeviceIndex][LayoutIndex].buttonData[ii].TextMode = 0;
                    }

                    if (layer.buttons[ii].touchindexSpecified)
                    {
                        trButton[ii].TouchIndex = layerData[DeviceIndex][LayoutIndex].buttonData[ii].TouchIndex = layer.buttons[ii].touchindex;
                    }
                    else
                    {
                        trButton[ii].TouchIndex = layerData[DeviceIndex][LayoutIndex].buttonData[ii].TouchIndex = 0;
                    }
                    if (layer.buttons[ii].wpixelSpecified)
                    {
                        trButton[ii].wPixel = layerData[DeviceIndex][LayoutIndex].buttonData[ii].wPixel = layer.buttons[ii].wpixel;
                    }
                    else
                    {
                        trButton[ii].wPixel = layerData[DeviceIndex][LayoutIndex].buttonData[ii].wPixel = 0;
                    }
                    if (layer.buttons[ii].xpixelSpecified)
                    {
                        trButton[ii].xPixel = layerData[DeviceIndex][LayoutIndex].buttonData[ii].xPixel = layer.buttons[ii].xpixel;
                    }
                    else
                    {
                        trButton[ii].xPixel = layerData[DeviceIndex][LayoutIndex].buttonData[ii].xPixel = 0;
                    }
                    if (layer.buttons[ii].ypixelSpecified)
                    {
                        trButton[ii].yPixel = layerData[DeviceIndex][LayoutIndex].buttonData[ii].yPixel = layer.buttons[ii].ypixel;
                    }
                    else
                    {
                        trButton[ii].yPixel = layerData[DeviceIndex][LayoutIndex].buttonData[ii].yPixel = 0;
                    }
                    // startlayer and text are read through Length, so both must be present in the
                    // XML; empty values become empty strings.
                    if (layer.buttons[ii].startlayer.Length > 0)
                    {
                        trButton[ii].StartLayer = layerData[DeviceIndex][LayoutIndex].buttonData[ii].StartLayer = layer.buttons[ii].startlayer;
                    }
                    else
                    {
                        trButton[ii].StartLayer = layerData[DeviceIndex][LayoutIndex].buttonData[ii].StartLayer = "";
                    }
                    if (layer.buttons[ii].text.Length > 0)
                    {
                        trButton[ii].name = layerData[DeviceIndex][LayoutIndex].buttonData[ii].name = layer.buttons[ii].text;

                    }
                    else
                    {
                        trButton[ii].name = layerData[DeviceIndex][LayoutIndex].buttonData[ii].name = "";
                    }

                    // numberOfKeys tells the native side how many BUTTON_KEY entries TouchValue
                    // points to.
                    trButton[ii].numberOfKeys = layerData[DeviceIndex][LayoutIndex].buttonData[ii].numberOfKeys = (ushort)layer.buttons[ii].buttonvalue.Length;

                    layerData[DeviceIndex][LayoutIndex].buttonData[ii].TouchValue = new BUTTON_KEY[layer.buttons[ii].buttonvalue.Length];

                    // Each button gets its own unmanaged key array. Its pointer goes into
                    // trButton[ii].TouchValue before the button is marshaled, so the copy in pArr
                    // carries it.
                    IntPtr pArrKey = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(BUTTON_KEY)) * layer.buttons[ii].buttonvalue.Length);

                    Int32 iKey;

                    for (iKey = 0; iKey < layer.buttons[ii].buttonvalue.Length; iKey++)
                    {
                        // make and VK_Code are set only when present; otherwise the fresh struct's
                        // default values remain.
                        if (layer.buttons[ii].buttonvalue[iKey].makeSpecified)
                        {
                            layerData[DeviceIndex][LayoutIndex].buttonData[ii].TouchValue[iKey].make = layer.buttons[ii].buttonvalue[iKey].make;
                        }
                        if (layer.buttons[ii].buttonvalue[iKey].vk_codeSpecified)
                        {
                            layerData[DeviceIndex][LayoutIndex].buttonData[ii].TouchValue[iKey].VK_Code = layer.buttons[ii].buttonvalue[iKey].vk_code;
                        }

                        int s;


                        // Scan_Code is always 8 bytes and is filled from the start. More than 8
                        // scan codes in the XML throw IndexOutOfRangeException, which ends the
                        // load with false.
                        layerData[DeviceIndex][LayoutIndex].buttonData[ii].TouchValue[iKey].Scan_Code = new byte[8];
                        for (s = 0; s < layer.buttons[ii].buttonvalue[iKey].scan_code.Length; s++)
                        {
                            layerData[DeviceIndex][LayoutIndex].buttonData[ii].TouchValue[iKey].Scan_Code[s] = layer.buttons[ii].buttonvalue[iKey].scan_code[s].Value;

                        }




                        // Address of key iKey in the key block: with a BUTTON_KEY size of s bytes,
                        // key 3 starts at pArrKey + 3s.
                        IntPtr p2 = new IntPtr(pArrKey.ToInt64() +
                            iKey * Marshal.SizeOf(typeof(BUTTON_KEY)));

                        // fDeleteOld is false because the target memory is freshly allocated, so
                        // there is nothing earlier in it to free.
                        Marshal.StructureToPtr(layerData[DeviceIndex][LayoutIndex].buttonData[ii].TouchValue[iKey], p2, false);



                    }
                    trButton[ii].TouchValue = pArrKey;
                    // Marshals the finished button, key pointer included, into slot ii of the
                    // button block.
                    IntPtr p = new IntPtr(pArr.ToInt64() + (ii * num));
                    Marshal.StructureToPtr(trButton[ii], p, false);


                }
                // The layer's transfer struct gets the button block only after every button is
                // written; a throw before this leaves the slot's previous pointer in tr.
                tr[DeviceIndex][LayoutIndex].buttonData = pArr;



                
            }
            catch (Exception e)
            {
                errorString = e.Message;
                return false;
            }

            return true;
        }


        /// <summary>
        /// Copies the deserialized graphic into GRAPHIC and GRAPHIC_TRANS at
        /// [DeviceIndex][GraphicIndex]. The per-field GRAPHIC_DATA entries are kept as managed
        /// copies and also marshaled into one unmanaged array whose pointer goes into the transfer
        /// struct. The device's rows must already exist.
        /// </summary>
        private bool SaveToStructGraphic(int DeviceIndex, int GraphicIndex)
        {
            try
            {
                /*
                 *              GraphicData ->GRAPHIC
                 *              TransData -> GRAPHIC_TRANS
                 */
                if (graph.erasedisplaySpecified)
                {
                    // A missing erasedisplay becomes false in both structs.
                    trGraphic[DeviceIndex][GraphicIndex].erasedisplay = par_graphic[DeviceIndex][GraphicIndex].erasedisplay = graph.erasedisplay;
                }
                else
                {
                    trGraphic[DeviceIndex][GraphicIndex].erasedisplay = par_graphic[DeviceIndex][GraphicIndex].erasedisplay = false;
                }

                if (graph.keytostartSpecified)
                {
                    trGraphic[DeviceIndex][GraphicIndex].keytostart = par_graphic[DeviceIndex][GraphicIndex].keytostart = graph.keytostart;
                }
                else
                {
                    // A missing keytostart becomes 255 in both structs.
                    trGraphic[DeviceIndex][GraphicIndex].keytostart = par_graphic[DeviceIndex][GraphicIndex].keytostart = 255;
                }


                // name and showinlayer are read through Length, so both must be present; empty
                // values become empty strings.
                if (graph.name.Length > 0)
                {
                    trGraphic[DeviceIndex][GraphicIndex].name = par_graphic[DeviceIndex][GraphicIndex].name = graph.name;

                }
                else
                {
                    trGraphic[DeviceIndex][GraphicIndex].name = par_graphic[DeviceIndex][GraphicIndex].name = "";
                }
                if (graph.showinlayer.Length > 0)
                {
                    trGraphic[DeviceIndex][GraphicIndex].showinlayer = par_graphic[DeviceIndex][GraphicIndex].showinlayer = graph.showinlayer;
                }
                else
                {
                    trGraphic[DeviceIndex][GraphicIndex].showinlayer = par_graphic[DeviceIndex][GraphicIndex].showinlayer = "";
                }

                // The field count is cast to ushort; graphicfield must be present or the load
                // fails with false.
                trGraphic[DeviceIndex][GraphicIndex].NumberOfGraphicData = par_graphic[DeviceIndex][GraphicIndex].NumberOfGraphicData = (ushort)graph.graphicfield.Length;


                //GraphicData.GRAPHIC_DATA
                par_graphic[DeviceIndex][GraphicIndex].graphic_data = new GRAPHIC_DATA[graph.graphicfield.Length];
                // One block for all fields, each GRAPHIC_DATA at ii times its marshaled size.
                IntPtr pArrGraph = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(GRAPHIC_DATA)) * graph.graphicfield.Length);
                Int32 ii;
                for (ii = 0; ii < graph.graphicfield.Length; ii++)
                {

                    if (graph.graphicfield[ii].indexSpecified)
                    {
                        par_graphic[DeviceIndex][GraphicIndex].graphic_data[ii].index = graph.graphicfield[ii].index;
                    }
                    else
                    {
                        // A graphic field without an index gets 0xff; missing coordinates get 0
                        // and a missing animated flag false.
                        par_graphic[DeviceIndex][GraphicIndex].graphic_data[ii].index = 0xff;
                    }


                    if (graph.graphicfield[ii].xpixelSpecified)
                    {
                        par_graphic[DeviceIndex][GraphicIndex].graphic_data[ii].xPixel = graph.graphicfield[ii].xpixel;
                    }
                    else
                    {
                        par_graphic[DeviceIndex][GraphicIndex].graphic_data[ii].xPixel = 0;
                    }
                    if (graph.graphicfield[ii].ypixelSpecified)
                    {
                        par_graphic[DeviceIndex][GraphicIndex].graphic_data[ii].yPixel = graph.graphicfield[ii].ypixel;
                    }
                    else
                    {
                        par_graphic[DeviceIndex][GraphicIndex].graphic_data[ii].yPixel = 0;
                    }
                    if (graph.graphicfield[ii].animatedSpecified)
                    {
                        par_graphic[DeviceIndex][GraphicIndex].graphic_data[ii].isAnimated = graph.graphicfield[ii].animated;
                    }
                    else
                    {
                        par_graphic[DeviceIndex][GraphicIndex].graphic_data[ii].isAnimated = false;
                    }


                    IntPtr p2 = new IntPtr(pArrGraph.ToInt64() +
                       ii * Marshal.SizeOf(typeof(GRAPHIC_DATA)));

                    // fDeleteOld is false because the block was just allocated.
                    Marshal.StructureToPtr(par_graphic[DeviceIndex][GraphicIndex].graphic_data[ii], p2, false);
                }
                // The pointer is stored only after every field is written.
                trGraphic[DeviceIndex][GraphicIndex].graphic_data = pArrGraph;
                


            }
            catch (Exception e)
            {
                errorString = e.Message;
                return false;
            }

            return true;
        }


        /// <summary>
        /// Copies the deserialized text into TEXT and TEXT_TRANS at [DeviceIndex][TextIndex], with
        /// the TEXT_DATA entries marshaled into one unmanaged array whose pointer goes into the
        /// transfer struct. Defaults and failure handling match SaveToStructGraphic.
        /// </summary>
        private bool SaveToStructText(int DeviceIndex, int TextIndex)
        {
            try
            {


                /*
                 *              TextData ->TEXT
                 *              TransData -> TEXT_TRANS
                 */

                if (txt.erasedisplaySpecified)
                {
                    trtext[DeviceIndex][TextIndex].erasedisplay = par_text[DeviceIndex][TextIndex].erasedisplay = txt.erasedisplay;
                }
                else
                {
                    trtext[DeviceIndex][TextIndex].erasedisplay = par_text[DeviceIndex][TextIndex].erasedisplay = false;
                }

                if (txt.keytostartSpecified)
                {
                    trtext[DeviceIndex][TextIndex].keytostart = par_text[DeviceIndex][TextIndex].keytostart = txt.keytostart;
                }
                else
                {
                    // A missing keytostart becomes 255 in both structs.
                    trtext[DeviceIndex][TextIndex].keytostart = par_text[DeviceIndex][TextIndex].keytostart = 255;
                }


                if (txt.name.Length > 0)
                {
                    trtext[DeviceIndex][TextIndex].name = par_text[DeviceIndex][TextIndex].name = txt.name;

                }
                else
                {
                    trtext[DeviceIndex][TextIndex].name = par_text[DeviceIndex][TextIndex].name = "";
                }
                if (txt.showinlayer.Length > 0)
                {
                    trtext[DeviceIndex][TextIndex].showinlayer = par_text[DeviceIndex][TextIndex].showinlayer = txt.showinlayer;
                }
                else
                {
                    trtext[DeviceIndex][TextIndex].showinlayer = par_text[DeviceIndex][TextIndex].showinlayer = "";
                }

                // textfield must be present; its length, cast to ushort, becomes the entry count.
                trtext[DeviceIndex][TextIndex].NumberOfTextData = par_text[DeviceIndex][TextIndex].NumberOfTextData = (ushort)txt.textfield.Length;

                par_text[DeviceIndex][TextIndex].text_data = new TEXT_DATA[txt.textfield.Length];
                IntPtr pArrText = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(TEXT_DATA)) * txt.textfield.Length);
                Int32 ii;
                for (ii = 0; ii < txt.textfield.Length; ii++)
                {

                    if (txt.textfield[ii].fontSpecified)
                    {
                        par_text[DeviceIndex][TextIndex].text_data[ii].font = txt.textfield[ii].font;
                    }
                    else
                    {
                        // A missing font becomes 255; missing inverse and underline become false
                        // and missing coordinates and sizes 0.
                        par_text[DeviceIndex][TextIndex].text_data[ii].font = 255;
                    }

                    if (txt.textfield[ii].inverseSpecified)
                    {
                        par_text[DeviceIndex][TextIndex].text_data[ii].inverse = txt.textfield[ii].inverse;
                    }
                    else
                    {
                        par_text[DeviceIndex][TextIndex].text_data[ii].inverse = false;
                    }

                    if (txt.textfield[ii].setunderlineSpecified)
                    {
                        par_text[DeviceIndex][TextIndex].text_data[ii].setunderline = txt.textfield[ii].setunderline;
                    }
                    else
                    {
                        par_text[DeviceIndex][TextIndex].text_data[ii].setunderline = false;
                    }

                    if (txt.textfield[ii].xpixelSpecified)
                    {
                        par_text[DeviceIndex][TextIndex].text_data[ii].xPixel = txt.textfield[ii].xpixel;
                    }
                    else
                    {
                        par_text[DeviceIndex][TextIndex].text_data[ii].xPixel = 0;
                    }

                    if (txt.textfield[ii].ypixelSpecified)
                    {
                        par_text[DeviceIndex][TextIndex].text_data[ii].yPixel = txt.textfield[ii].ypixel;
                    }
                    else
                    {
                        par_text[DeviceIndex][TextIndex].text_data[ii].yPixel = 0;
                    }

                    if (txt.textfield[ii].wpixelSpecified)
                    {
                        par_text[DeviceIndex][TextIndex].text_data[ii].wPixel = txt.textfield[ii].wpixel;
                    }
                    else
                    {
                        par_text[DeviceIndex][TextIndex].text_data[ii].wPixel = 0;
                    }
                    if (txt.textfield[ii].hpixelSpecified)
                    {
                        par_text[DeviceIndex][TextIndex].text_data[ii].hPixel = txt.textfield[ii].hpixel;
                    }
                    else
                    {
                        par_text[DeviceIndex][TextIndex].text_data[ii].hPixel = 0;
                    }
                    // textstring must be present; empty text becomes an empty string.
                    if (txt.textfield[ii].textstring.Length > 0)
                    {
                        par_text[DeviceIndex][TextIndex].text_data[ii].text = txt.textfield[ii].textstring;
                    }
                    else
                    {
                        par_text[DeviceIndex][TextIndex].text_data[ii].text = "";
                    }
                    // textmode is copied without a presence check.
                    par_text[DeviceIndex][TextIndex].text_data[ii].textmode = txt.textfield[ii].textmode;

                    IntPtr p2 = new IntPtr(pArrText.ToInt64() +
                        ii * Marshal.SizeOf(typeof(TEXT_DATA)));

                    Marshal.StructureToPtr(par_text[DeviceIndex][TextIndex].text_data[ii], p2, false);
                }
                // The pointer is stored only after every entry is written.
                trtext[DeviceIndex][TextIndex].text_data = pArrText;
                

            }
            catch (Exception e)
            {
                errorString = e.Message;
                return false;
            }
            return true;
        }


        /// <summary>
        /// First start of every device in par. For each device found by serial number it opens the
        /// display, builds fresh rows, validates and loads every configured layer, graphic and text
        /// file, pushes them, records the start layout and shows the matching layer. Unlike
        /// RestartTK it always rebuilds the rows and checks each file against its schema. Returns
        /// true when at least one device ended with a nonzero LCDHandle.
        /// </summary>
        public bool FindTKBySerialnumber()
        {
            #region variable
            string str;
            int tk_handle = 0;
            #endregion

            // The watcher is paused while starting up. SetStartLayout rewrites startlayout.xml,
            // and that write would otherwise be queued as a change. Every return turns it back on.
            watcher.EnableRaisingEvents = false;


            // The loop stops with false at the first device whose serial number is null, or empty
            // while more than one device is listed; a single device may have an empty serial
            // number.
            for (int i = 0; i < par.GetLength(0); i++)
            {

                if (par[i].SerialNumber is null)
                {
                    ErrorLog("No valid serialnumber of device");
                    watcher.EnableRaisingEvents = true;
                    return false;
                }
                if (par[i].SerialNumber.Length < 1 && par.GetLength(0) > 1)
                {
                    ErrorLog("Empty serialnumber of device");
                    watcher.EnableRaisingEvents = true;
                    return false;
                }


                // A device that is not found by serial number is logged and skipped; the remaining
                // devices are still tried.
                if (FindTouchkeyDeviceBySerialnumber(par[i].SerialNumber))
                {

                    tk_handle = OpenLCD(ref par[i]);

                    // 0 is a failed open and -1 a busy device. Both leave LCDHandle 0, so a later
                    // RestartTK(true) tries that device again.
                    if (tk_handle == 0)
                    {
                        par[i].LCDHandle = 0;
                        ErrorLog("Error open TouchKey device");

                    }
                    else if (tk_handle == -1)
                    {
                        // Do nothing -> Device Busy
                        par[i].LCDHandle = 0;

                    }
                    else
                    {
                        par[i].LCDHandle = tk_handle;

                        // File paths are built from the current directory with backslash
                        // separators, so the working directory must contain the xml folder and its
                        // schemas.
                        String curDir = System.IO.Directory.GetCurrentDirectory();
                        string pathXml = curDir + "\\xml\\";


                        #region Read start Layer
                        // Rows are rebuilt with the counts from SaveToStructGlobal, which never
                        // exceed the lengths of the entry lists.
                        layerData[i] = new LAYER_DATA[par[i].NumberOfLayers];
                        tr[i] = new LAYER_DATA_TRANS[par[i].NumberOfLayers];

                        string strError;
                        for (int j = 0; j < par[i].NumberOfLayers; j++)
                        {
                            // Entries with an empty file name are skipped and keep a default
                            // transfer struct, which is still sent with the rest of the row.
                            if (0 < tk.Items[i].Layers[j].Value.Length)
                            {
                                // Validation comes before loading. An invalid or unloadable file
                                // ends the whole start with false, leaving later devices unopened;
                                // the watcher is turned back on first.
                                if (false == tkval.Validate(pathXml, tk.Items[i].Layers[j].Value + ".xml", pathXml + "layer.xsd", ValidationType.Schema))
                                {
                                    strError = tk.Items[i].Layers[j].Value + ".xml: ";
                                    strError += tkval.errorString;
                                    ErrorLog(strError);
                                    watcher.EnableRaisingEvents = true;
                                    return false;
                                }
                                if (false == LoadFromXmlLayer(pathXml + tk.Items[i].Layers[j].Value + ".xml", i, j))
                                {
                                    strError = tk.Items[i].Layers[j].Value + ".xml: ";
                                    strError += errorString;
                                    ErrorLog(strError);
                                    watcher.EnableRaisingEvents = true;
                                    return false;
                                }
                            }
                        }
                        // A failed push is logged, and the start goes on with graphics and text
                        // fields.
                        if (false == SetAllLCDLayer(par[i].LCDHandle, tr[i]))
                        {
                            str = "Error set Layers: " + par[i].SerialNumber;
                            ErrorLog(str);

                        }
                        #endregion

                        #region Read start Graphic
                        par_graphic[i] = new GRAPHIC[par[i].NumberOfGraphics];
                        trGraphic[i] = new GRAPHIC_TRANS[par[i].NumberOfGraphics];
                        for (int j = 0; j < par[i].NumberOfGraphics; j++)
                        {
                            if (0 < tk.Items[i].graphics[j].Value.Length)
                            {
                                if (false == tkval.Validate(pathXml, tk.Items[i].graphics[j].Value + ".xml", pathXml + "Graphic.xsd", ValidationType.Schema))
                                {
                                    strError = tk.Items[i].graphics[j].Value + ".xml: ";
                                    strError += tkval.errorString;
                                    ErrorLog(strError);
                                    watcher.EnableRaisingEvents = true;
                                    return false;
                                }
                                if (false == LoadFromXmlGraphic(pathXml + tk.Items[i].graphics[j].Value + ".xml", i, j))
                                {
                                    strError = tk.Items[i].graphics[j].Value + ".xml: ";
                                    strError += errorString;
                                    ErrorLog(strError);
                                    watcher.EnableRaisingEvents = true;
                                    return false;
                                }
                            }
                        }
                        // Same handling as for layers: a failed push is only logged.
                        if (false == SetAllGraphics(par[i].LCDHandle, trGraphic[i]))
                        {
                            str = "Error set Graphics: " + par[i].SerialNumber;
                            ErrorLog(str);

                        }
                        #endregion

                        #region ReadTextfield
                        par_text[i] = new TEXT[par[i].NumberOfTextfields];
                        trtext[i] = new TEXT_TRANS[par[i].NumberOfTextfields];
                        for (int j = 0; j < par[i].NumberOfTextfields; j++)
                        {
                            if (0 < tk.Items[i].text[j].Value.Length)
                            {
                                if (false == tkval.Validate(pathXml, tk.Items[i].text[j].Value + ".xml", pathXml + "Text.xsd", ValidationType.Schema))
                                {
                                    strError = tk.Items[i].text[j].Value + ".xml: ";
                                    strError += tkval.errorString;
                                    ErrorLog(strError);
                                    watcher.EnableRaisingEvents = true;
                                    return false;
                                }
                                if (false == LoadFromXmlText(pathXml + tk.Items[i].text[j].Value + ".xml", i, j))
                                {
                                    strError = tk.Items[i].text[j].Value + ".xml: ";
                                    strError += errorString;
                                    ErrorLog(strError);
                                    watcher.EnableRaisingEvents = true;
                                    return false;
                                }
                            }
                        }
                        // Same handling: a failed push is only logged.
                        if (false == SetAllTextFields(par[i].LCDHandle, trtext[i]))
                        {
                            str = "Error set Textfields: " + par[i].SerialNumber;
                            ErrorLog(str);

                        }
                        #endregion

                        // Records the name of the layer at activeLayerIndex as this device's start
                        // layout in startlayout.xml. If that index is outside the device's layers,
                        // SetStartLayout logs the exception and the file keeps its old value.
                        SetStartLayout(par[i].SerialNumber, par[i].activeLayerIndex);




                        // Shows the layer whose name equals the start layout read back from
                        // startlayout.xml; with no match, or no layers, none is shown.
                        if (0 < tr[i].Length)
                        {
                            string activeLayout = GetActiveLayout(par[i].SerialNumber);
                            for (int j = 0; j < par[i].NumberOfLayers; j++)
                            {
                                if (activeLayout == tr[i][j].name)
                                {
                                    if (false == SetLCDLayer(par[i].LCDHandle, tr[i][j], true))
                                    {

                                        str = "Error set Layer: " + par[i].SerialNumber;
                                        ErrorLog(str);

                                    }
                                }
                            }
                        }

                    }
                }
                else
                {

                    str = "No valid serialnumber " + par[i].SerialNumber;

                    ErrorLog(str);

                }
            }
            // Any device with a nonzero handle counts as success, even when others failed or were
            // skipped.
            watcher.EnableRaisingEvents = true;

            for (int i = 0; i < par.GetLength(0); i++)
            {
                if (par[i].LCDHandle != 0)
                {
                    return true;

                }
            }
            return false;


        }

        /// <summary>
        /// Reopens devices and pushes their content. With restart true only devices whose LCDHandle
        /// is 0 are tried; with restart false every device is tried, but the load-and-push block
        /// runs only when restart is true. Returns true when any device has a nonzero handle. The
        /// worker calls it with true after each reload of touchkey.xml.
        /// </summary>
        public bool RestartTK(bool restart)
        {
            #region variable
            string str;
            int tk_handle = 0;

            #endregion



            // Serial number checks match FindTKBySerialnumber, but no device search precedes
            // OpenLCD and no file is checked against its schema.
            for (int i = 0; i < par.GetLength(0); i++)
            {
                if (!restart || (restart && par[i].LCDHandle == 0))
                {

                    if (par[i].SerialNumber is null)
                    {
                        ErrorLog("No valid serialnumber of device");
                        return false;
                    }
                    if (par[i].SerialNumber.Length < 1 && par.GetLength(0) > 1)
                    {
                        ErrorLog("Empty serialnumber of device");
                        return false;
                    }


                    tk_handle = OpenLCD(ref par[i]);

                    if (tk_handle == 0)
                    {
                        par[i].LCDHandle = 0;
                        ErrorLog("Error open TouchKey device");

                    }
                    else if (tk_handle == -1)
                    {
                        // Do nothing -> Device Busy
                        par[i].LCDHandle = 0;

                    }
                    else if (restart)
                    {
                        par[i].LCDHandle = tk_handle;
                        String curDir = System.IO.Directory.GetCurrentDirectory();
                        string pathXml = curDir + "\\xml\\";

                        #region Read Layer
                        // Rows that already exist are reused and only pushed again. They are read
                        // from the xml folder only when null, as they are after a reload through
                        // LoadFromXmlGlobal; a load failure returns false at once.
                        if (tr[i] is null || layerData[i] is null)
                        {
                            layerData[i] = new LAYER_DATA[par[i].NumberOfLayers];
                            tr[i] = new LAYER_DATA_TRANS[par[i].NumberOfLayers];


                            for (int j = 0; j < par[i].NumberOfLayers; j++)
                            {
                                if (0 < tk.Items[i].Layers[j].Value.Length)
                                {
                                    if (false == LoadFromXmlLayer(pathXml + tk.Items[i].Layers[j].Value + ".xml", i, j))
                                    {
                                        str = tk.Items[i].Layers[j].Value + ".xml: ";
                                        str += errorString;
                                        ErrorLog(str);
                                        return false;
                                    }
                                }
                            }
                        }
                        // An empty or missing layer row is not sent.
                        if (!(tr[i] is null) && 0 != tr[i].Length)
                        {
                            if (false == SetAllLCDLayer(par[i].LCDHandle, tr[i]))
                            {
                                str = "Error set Layers: " + par[i].SerialNumber;
                                ErrorLog(str);

                            }
                        }
                        #endregion

                        #region Read start Graphic
                        // Graphics follow the same reuse rule as layers.
                        if (par_graphic[i] is null || trGraphic[i] is null)
                        {

                            par_graphic[i] = new GRAPHIC[par[i].NumberOfGraphics];
                            trGraphic[i] = new GRAPHIC_TRANS[par[i].NumberOfGraphics];
                            for (int j = 0; j < par[i].NumberOfGraphics; j++)
                            {
                                if (0 < tk.Items[i].graphics[j].Value.Length)
                                {
                                    if (false == LoadFromXmlGraphic(pathXml + tk.Items[i].graphics[j].Value + ".xml", i, j))
                                    {
                                        str = tk.Items[i].graphics[j].Value + ".xml: ";
                                        str += errorString;
                                        ErrorLog(str);
                                        return false;
                                    }
                                }
                            }
                        }
                        // An empty or missing graphic row is not sent.
                        if (!(trGraphic[i] is null) && 0 != trGraphic[i].Length)
                        {
                            if (false == SetAllGraphics(par[i].LCDHandle, trGraphic[i]))
                            {
                                str = "Error set Graphics: " + par[i].SerialNumber;
                                ErrorLog(str);

                            }
                        }
                        #endregion


                        #region Read Textfield

                        if (par_text[i] is null || trGraphic[i] is null)
                        {
                            // With no text fields no rows are allocated, so the loop does nothing
                            // and the null check below skips the push.
                            if (0 < par[i].NumberOfTextfields)
                            {
                                par_text[i] = new TEXT[par[i].NumberOfTextfields];
                                trtext[i] = new TEXT_TRANS[par[i].NumberOfTextfields];
                            }
                            for (int j = 0; j < par[i].NumberOfTextfields; j++)
                            {
                                if (0 < tk.Items[i].text[j].Value.Length)
                                {
                                    if (false == LoadFromXmlText(pathXml + tk.Items[i].text[j].Value + ".xml", i, j))
                                    {
                                        str = tk.Items[i].text[j].Value + ".xml: ";
                                        str += errorString;
                                        ErrorLog(str);
                                        return false;
                                    }
                                }
                            }
                        }
                        // An empty or missing text row is not sent.
                        if (!(trtext[i] is null) && 0 != trtext[i].Length)
                        {
                            if (false == SetAllTextFields(par[i].LCDHandle, trtext[i]))
                            {
                                str = "Error set Textfields: " + par[i].SerialNumber;
                                ErrorLog(str);

                            }
                        }
                        #endregion


                        // Records the start layout in startlayout.xml as FindTKBySerialnumber
                        // does; here the watcher stays on, so XMLChanged queues this write like
                        // any other edit.
                        SetStartLayout(par[i].SerialNumber, par[i].activeLayerIndex);

                        // After a restart the first layer is always shown, regardless of the
                        // active layout. A device with no layers shows none.
                        if (0 < tr[i].Length && false == SetLCDLayer(par[i].LCDHandle, tr[i][0], true))
                        {
                            str = "Error set Layer: " + par[i].SerialNumber;
                            ErrorLog(str);

                        }
                    }
                }
            }
            // Success means at least one open display across all devices, including ones not
            // touched on this call.
            for (int i = 0; i < par.GetLength(0); i++)
            {
                if (par[i].LCDHandle != 0)
                {
                    return true;

                }
            }
            return false;


        }

        /// <summary>
        /// Opens the keyboard side of each device by the serial number held in par; with restart
        /// true only keyboards whose handle is 0 are tried. Failed opens and busy devices leave the
        /// handle 0 and are not logged. Returns true when at least one keyboard handle is nonzero.
        /// </summary>
        public bool FindKeyboardBySerialnumber(bool restart)
        {

            #region variable
            int tk_handle = 0;
            #endregion


            for (int i = 0; i < par.GetLength(0); i++)
            {
                // Serial number checks match FindTKBySerialnumber and stop the whole pass with
                // false.
                if (!restart || (restart && kbPar[i].KeyboardHandle == 0))
                {
                    if (par[i].SerialNumber is null)
                    {
                        ErrorLog("No valid serialnumber of device");
                        return false;
                    }
                    if (par[i].SerialNumber.Length < 1 && par.GetLength(0) > 1)
                    {
                        ErrorLog("Empty serialnumber of device");
                        return false;
                    }

                    // The keyboard is addressed by the display's serial number, so par must be
                    // filled before this runs.
                    kbPar[i].SerialNumber = par[i].SerialNumber;

                    tk_handle = OpenKeyboardBySerialnumber(ref kbPar[i]);

                    if (tk_handle == 0)
                    {
                        kbPar[i].KeyboardHandle = 0;

                    }
                    else if (tk_handle == -1)
                    {
                        // Do nothing -> Device Busy
                        kbPar[i].KeyboardHandle = 0;

                    }
                    else
                    {
                        kbPar[i].KeyboardHandle = tk_handle;
                    }
                }
            }
            for (int i = 0; i < par.GetLength(0); i++)
            {
                if (kbPar[i].KeyboardHandle != 0)
                {
                    return true;

                }
            }
            return false;


        }

        /// <summary>
        /// Thin wrapper over the native device search with the two vendor and product ID pairs.
        /// </summary>
        public bool FindAllTouchkeyDevices(ushort TouchkeyVID, ushort TouchkeyPID, ushort ObvizaVID, ushort ObvizaPID)
        {
            return FindTouchkeyDevices(TouchkeyVID, TouchkeyPID, ObvizaVID, ObvizaPID);
        }

        /// <summary>
        /// Closes the first device whose Hid_Path equals HidPath exactly and returns true; the
        /// stored handle is not cleared. Returns false when no device matches.
        /// </summary>
        public bool Close_LCD(string HidPath)
        {
            for (int i = 0; i < par.GetLength(0); i++)
            {
                if (HidPath == par[i].Hid_Path)
                {
                    CloseLCD(par[i].LCDHandle);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Closes every stored display handle, including 0 for devices that never opened, and
        /// always returns true. SaveToStructGlobal calls it before replacing par.
        /// </summary>
        public bool Close_All_LCD()
        {
            if (ispar)
            {
                for (int i = 0; i < par.GetLength(0); i++)
                {
                    CloseLCD(par[i].LCDHandle);
                }
            }

            
            return true;
        }

        /// <summary>
        /// Closes the first keyboard whose Hid_Path equals HidPath exactly; the handle stays
        /// stored. Returns false when none matches.
        /// </summary>
        public bool Close_KB(string HidPath)
        {
            for (int i = 0; i < par.GetLength(0); i++)
            {
                if (HidPath == kbPar[i].Hid_Path)
                {
                    CloseKB(kbPar[i].KeyboardHandle);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Closes every stored keyboard handle and always returns true. It walks kbPar's own
        /// length, which SaveToStructGlobal keeps equal to par's.
        /// </summary>
        public bool Close_All_KB()
        {
            if (ispar)
            {
                for (int i = 0; i < kbPar.GetLength(0); i++)
                {
                    CloseKB(kbPar[i].KeyboardHandle);
                }
            }
            return true;
        }

        /// <summary>
        /// Watcher handler for the xml folder. It drops repeated events, waits until the writer
        /// seems finished, copies the file to a numbered temp file in tmpxml and queues the
        /// original and temp names for ThreadProc, so the worker reads a copy while the original
        /// may change again. Exceptions are logged and the event is lost.
        /// </summary>
        private void XMLChanged(object source, System.IO.FileSystemEventArgs e)
        {

            // Paths are compared upper-cased. A second event for the same path less than 50 ms
            // after the last handled one is dropped: events at 0 ms and 30 ms give one copy, while
            // a third at 60 ms gives a second, since dropped events do not move TimeFired.
            if (e.FullPath.ToUpper() == FullPathString)
            {
                if (DateTime.Now.Subtract(TimeFired).TotalMilliseconds < 50)
                    return;

            }
            FullPathString = e.FullPath.ToUpper();
            TimeFired = DateTime.Now;


            #region generateFiles
            String curDir = System.IO.Directory.GetCurrentDirectory();
            string pathTmpXml = curDir + "\\tmpxml\\";

            // A new array for each event, so queued entries never share storage.
            string[] arrStr = new string[2];
            int counter = 0;
            try
            {
                
                //File copy to tmp File
                string tmpXml = "tmpxml" + CountTmpXml + ".xml";
                // Names run from tmpxml0.xml to tmpxml1000.xml: at 1000 the name is still used,
                // the counter moves to 1001 and is reset to 0.
                CountTmpXml++;
                if (1000 < CountTmpXml) { CountTmpXml = 0; }

                // A path that no longer exists is skipped without queueing anything.
                if (System.IO.File.Exists(e.FullPath))
                {
                    System.IO.FileInfo f = new FileInfo(e.FullPath);

                    // Negative once the last write lies in the past: a write 30 ms ago gives about
                    // -30.
                    double lastWriteOffsetMs = f.LastWriteTime.Subtract(DateTime.Now).TotalMilliseconds;
                    // Waits until the last write time is more than 20 ms in the past and the file
                    // is no longer empty. Each try sleeps 1 ms, and it gives up after 1000 tries.
                    while (!(lastWriteOffsetMs < -20 && f.Length != 0) && counter++ < 1000)
                    {
                        f.Refresh();
                        lastWriteOffsetMs = f.LastWriteTime.Subtract(DateTime.Now).TotalMilliseconds;
                        Thread.Sleep(1);
                    }
                    
                    // Lock Queue-write
                    System.Threading.Monitor.Enter(XMLFileChanged);
                    try
                    {
                        // Overwrite is true, so a leftover copy with the same number is replaced.
                        System.IO.File.Copy(e.FullPath, pathTmpXml + tmpXml, true);
                        // Lower-cased so the worker can compare it with configured file names that
                        // it also lower-cases.
                        arrStr[0] = e.Name.ToLower();
                        arrStr[1] = tmpXml;
                        XMLFileChanged.Enqueue(arrStr);
                    }
                    finally
                    {
                        System.Threading.Monitor.Exit(XMLFileChanged);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the wait, copy or enqueue are only logged.
                ErrorLog(ex.Message);
            }


            #endregion

        }

        /// <summary>
        /// Worker loop started by CreateXMLThread. It polls the queue about every millisecond,
        /// takes one entry and routes it by the original file name: touchkey.xml reloads
        /// everything, while other names are matched against each device's text, graphic and layer
        /// file names, and startlayout.xml switches the shown layer. The temp copy is deleted once
        /// handled. Nothing in the loop sets isRun, so it runs for the life of the thread.
        /// </summary>
        private void ThreadProc()
        {
            int counter = 0;
             
            String curDir = System.IO.Directory.GetCurrentDirectory();
            string pathTmpXml = curDir + "\\tmpxml\\";
            string pathXml = curDir + "\\xml\\";
            string strError;
            

            string[] arrStr = new string[2];

            string nameXML = "";
            string nameTmpFile = "";
            bool isRun = false;
            while (!isRun)
            {
                
                try
                {
                    // mutTmpFile is taken for each pass and released after the entry has been
                    // handled.
                    mutTmpFile.WaitOne();
                    if (0 < XMLFileChanged.Count)
                    {
                        
                        // The dequeue takes the same Monitor lock as the enqueue in XMLChanged.
                        System.Threading.Monitor.Enter(XMLFileChanged);
                        //Dequeue
                        arrStr = (string[])XMLFileChanged.Dequeue();
                        System.Threading.Monitor.Exit(XMLFileChanged);

                        nameXML = arrStr[0];
                        nameTmpFile = arrStr[1];

                        // Same settle wait as in XMLChanged, run on the temp copy, yielding with
                        // Sleep(0) instead of sleeping.
                        System.IO.FileInfo f = new FileInfo(pathTmpXml + nameTmpFile);
                        double lastWriteOffsetMs = f.LastWriteTime.Subtract(DateTime.Now).TotalMilliseconds;
                        while (!(lastWriteOffsetMs < -20 && f.Length != 0) && counter++ < 1000)
                        {
                            f.Refresh();
                            lastWriteOffsetMs = f.LastWriteTime.Subtract(DateTime.Now).TotalMilliseconds;
                            Thread.Sleep(0);
                        }

                        // A change to touchkey.xml reloads the whole device list and then restarts
                        // the devices and reopens the keyboards that were open. Each step but the
                        // last is tried a second time after 20 ms. A second validation failure is
                        // logged, but the load below is still attempted.
                        if (nameXML == "touchkey.xml")
                        {
                            // LoadFromXmlGlobal closes the open keyboards; they are opened again after the
                            // restart.
                            bool keyboardsOpen = !(kbPar is null) && Array.Exists(kbPar, kb => kb.KeyboardHandle != 0);
                            if (false == tkval.Validate(pathTmpXml, nameTmpFile, pathXml + "TouchKey.xsd", ValidationType.Schema))
                            {
                                System.Threading.Thread.Sleep(20);
                                if (false == tkval.Validate(pathTmpXml, nameTmpFile, pathXml + "TouchKey.xsd", ValidationType.Schema))
                                {
                                    strError = "TouchKey.xml: ";
                                    strError += tkval.errorString;
                                    ErrorLog(strError);
                                }
                            }
                            if (false == LoadFromXmlGlobal(pathTmpXml + nameTmpFile))
                            {
                                System.Threading.Thread.Sleep(20);
                                if (false == LoadFromXmlGlobal(pathTmpXml + nameTmpFile))
                                {
                                    strError = "TouchKey.xml: ";
                                    strError += errorString;
                                    ErrorLog(strError);
                                }
                            }
                            // RestartTK reloads the device rows from the xml folder, not from the
                            // temp copy, and opens every device whose handle is 0.
                            if (false == RestartTK(true))
                            {
                                System.Threading.Thread.Sleep(20);
                                if (false == RestartTK(true))
                                {
                                    strError = "TouchKey.xml: ";
                                    strError += errorString;
                                    ErrorLog(strError);
                                }
                            }
                            if (keyboardsOpen)
                            {
                                FindKeyboardBySerialnumber(true);
                            }

                        }
                        else
                        {
                            // Other files can match several devices or entries. Each match is
                            // validated, loaded into its own slot and sent alone; after a second
                            // failure, continue skips only that entry.
                            for (int i = 0; i < par.GetLength(0); i++)
                            {
                                //Read TextFields
                                for (int j = 0; j < par[i].NumberOfTextfields; j++)
                                {
                                    // Configured names are lower-cased and given .xml to compare
                                    // with the queued name, which XMLChanged lower-cased.
                                    if (tk.Items[i].text[j].Value.ToLower() + ".xml" == nameXML)
                                    {
                                        if (false ==  tkval.Validate(pathTmpXml, nameTmpFile, pathXml + "Text.xsd", ValidationType.Schema))
                                        {
                                            System.Threading.Thread.Sleep(20);
                                            if (false ==  tkval.Validate(pathTmpXml, nameTmpFile, pathXml + "Text.xsd", ValidationType.Schema))
                                            {
                                                strError = pathTmpXml + nameTmpFile;
                                                strError += tkval.errorString;
                                                ErrorLog(strError);
                                                continue;
                                            }
                                        }
                                        if (false == LoadFromXmlText(pathTmpXml + nameTmpFile, i, j))
                                        {
                                            System.Threading.Thread.Sleep(20);
                                            if (false == LoadFromXmlText(pathTmpXml + nameTmpFile, i, j))
                                            {
                                                strError = tk.Items[i].text[j].Value + ".xml: ";
                                                strError += errorString;
                                                ErrorLog(strError);
                                                continue;
                                            }
                                        }
                                        // Only this one field is sent, not the device's whole set.
                                        if (false == SetTextField(par[i].LCDHandle, trtext[i][j]))
                                        {
                                            strError = "Error set Textfield: " + par[i].SerialNumber;
                                            ErrorLog(strError);

                                        }
                                    }
                                }
                                //Read Graphic
                                for (int j = 0; j < par[i].NumberOfGraphics; j++)
                                {
                                    if (tk.Items[i].graphics[j].Value.ToLower() + ".xml" == nameXML)
                                    {
                                        if (false == tkval.Validate(pathTmpXml, nameTmpFile, pathXml + "Graphic.xsd", ValidationType.Schema))
                                        {
                                            System.Threading.Thread.Sleep(20);
                                            if (false == tkval.Validate(pathTmpXml, nameTmpFile, pathXml + "Graphic.xsd", ValidationType.Schema))
                                            {
                                                strError = tk.Items[i].graphics[j].Value + ".xml: ";
                                                strError += tkval.errorString;
                                                ErrorLog(strError);
                                                continue;
                                            }
                                        }
                                        if (false == LoadFromXmlGraphic(pathTmpXml + nameTmpFile, i, j))
                                        {
                                            System.Threading.Thread.Sleep(20);
                                            if (false == LoadFromXmlGraphic(pathTmpXml + nameTmpFile, i, j))
                                            {
                                                strError = tk.Items[i].graphics[j].Value + ".xml: ";
                                                strError += errorString;
                                                ErrorLog(strError);
                                                continue;
                                            }
                                        }
                                        // Only this one graphic is sent.
                                        if (false == SetGraphic(par[i].LCDHandle, trGraphic[i][j]))
                                        {
                                            strError = "Error set Graphic: " + par[i].SerialNumber;
                                            ErrorLog(strError);

                                        }
                                    }
                                }

                                // The active layout is read once per device, whatever file
                                // changed.
                                string activeLayout = GetActiveLayout(par[i].SerialNumber);
                                
                                

                                for (int j = 0; j < par[i].NumberOfLayers; j++)
                                {
                                    // After a change to startlayout.xml, the layer whose file
                                    // name, not its name attribute, equals the active layout is
                                    // shown, provided the device is open.
                                    if ((nameXML == "startlayout.xml" && 0 == String.Compare(activeLayout, tk.Items[i].Layers[j].Value)))
                                    {
                                        if (par[i].LCDHandle != 0)
                                        {
                                            if (false == SetLCDLayer(par[i].LCDHandle, tr[i][j], true))
                                            {
                                                strError = "Error set Layer: " + par[i].SerialNumber;
                                                ErrorLog(strError);

                                            }
                                        }
                                    }

                                    // A changed layer file is reloaded and sent with bshow false.
                                    if (tk.Items[i].Layers[j].Value.ToLower() + ".xml" == nameXML)
                                    {

                                        if (false == tkval.Validate(pathTmpXml, nameTmpFile, pathXml + "layer.xsd", ValidationType.Schema))
                                        {
                                            System.Threading.Thread.Sleep(20);
                                            if (false == tkval.Validate(pathTmpXml, nameTmpFile, pathXml + "layer.xsd", ValidationType.Schema))
                                            {
                                                strError = tk.Items[i].Layers[j].Value + ".xml: ";
                                                strError += tkval.errorString;
                                                ErrorLog(strError);
                                                continue;
                                            }
                                        }

                                        if (false == LoadFromXmlLayer(pathTmpXml + nameTmpFile, i, j))
                                        {
                                            System.Threading.Thread.Sleep(20);
                                            if (false == LoadFromXmlLayer(pathTmpXml + nameTmpFile, i, j))
                                            {
                                                strError = tk.Items[i].Layers[j].Value + ".xml: ";
                                                strError += errorString;
                                                ErrorLog(strError);
                                                continue;
                                            }
                                        }
                                        if (false == SetLCDLayer(par[i].LCDHandle, tr[i][j], false))
                                        {
                                            strError = "Error set Layer: " + par[i].SerialNumber;
                                            ErrorLog(strError);

                                        }
                                    }
                                }
                            }
                        }
                       
                        // The temp copy is deleted only after the pass completes; an exception
                        // goes to the catch below and the copy stays in tmpxml.
                        File.Delete(pathTmpXml + nameTmpFile);
                    }
                    mutTmpFile.ReleaseMutex();
                    
                }
                catch (Exception ex)
                {
                    ErrorLog(ex.Message);
                }
                // The sleep between polls keeps the loop from spinning while the queue is empty.
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Handler for an event on a temp copy in tmpxml, doing the same dispatch as ThreadProc. It
        /// finds the queue entry whose temp name equals the event's file name, reading the queue
        /// without removing anything, and always deletes the temp file in finally. If no entry
        /// matches, nameXML stays empty, no name comparison below succeeds, and only the log line
        /// and the delete run.
        /// </summary>
        private void TmpXMLChanged(object source, System.IO.FileSystemEventArgs e)
        {

            try
            {
                int counter = 0;

                String curDir = System.IO.Directory.GetCurrentDirectory();
                string pathTmpXml = curDir + "\\tmpxml\\";
                string pathXml = curDir + "\\xml\\";
                string strError;

                string[] arrStr = new string[2];


                
                string nameXML = "";
                string nameTmpFile = "";
                // Returns at once on an empty queue; finally still deletes the temp file.
                if (0 == XMLFileChanged.Count)
                {
                    return;
                }
                IEnumerator enumerator = XMLFileChanged.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    arrStr = (string[])enumerator.Current;
                    if (arrStr[1] == e.Name.ToLower())
                    {
                        nameXML = arrStr[0];
                        nameTmpFile = e.Name.ToLower();
                        arrStr[1] = e.Name.ToLower();
                        break;
                    }
                }
                System.IO.FileInfo f = new FileInfo(e.FullPath);
                double lastWriteOffsetMs = f.LastWriteTime.Subtract(DateTime.Now).TotalMilliseconds;
                // Waits while the file's last write time lies in the future, at most 1000 tries,
                // without sleeping.
                while (lastWriteOffsetMs > 0 && counter++ < 1000)
                {
                    f.Refresh();
                    lastWriteOffsetMs = f.LastWriteTime.Subtract(DateTime.Now).TotalMilliseconds;
                }
                // Every handled temp file name is written to the error log.
                ErrorLog(e.Name);
                if (nameXML == "touchkey.xml")
                {
                    // LoadFromXmlGlobal closes the open keyboards; they are opened again after the
                    // restart.
                    bool keyboardsOpen = !(kbPar is null) && Array.Exists(kbPar, kb => kb.KeyboardHandle != 0);
                    // Same touchkey.xml handling as in ThreadProc, with the same retry after 20
                    // ms.
                    if (false == tkval.Validate(pathTmpXml, nameTmpFile, pathXml + "TouchKey.xsd", ValidationType.Schema))
                    {
                        System.Threading.Thread.Sleep(20);
                        if (false == tkval.Validate(pathTmpXml, nameTmpFile, pathXml + "TouchKey.xsd", ValidationType.Schema))
                        {
                            strError = "TouchKey.xml: ";
                            strError += tkval.errorString;
                            ErrorLog(strError);
                        }
                    }
                    if (false == LoadFromXmlGlobal(pathTmpXml + nameTmpFile))
                    {
                        System.Threading.Thread.Sleep(20);
                        if (false == LoadFromXmlGlobal(pathTmpXml + nameTmpFile))
                        {
                            strError = "TouchKey.xml: ";
                            strError += errorString;
                            ErrorLog(strError);
                        }
                    }
                    if (false == RestartTK(true))
                    {
                        System.Threading.Thread.Sleep(20);
                        if (false == RestartTK(true))
                        {
                            strError = "TouchKey.xml: ";
                            strError += errorString;
                            ErrorLog(strError);
                        }
                    }
                    if (keyboardsOpen)
                    {
                        FindKeyboardBySerialnumber(true);
                    }

                }
                else
                {
                    // Same per-device matching as in ThreadProc; each failed entry is skipped with
                    // continue.
                    for (int i = 0; i < par.GetLength(0); i++)
                    {
                        //Read TextFields
                        for (int j = 0; j < par[i].NumberOfTextfields; j++)
                        {
                            if (tk.Items[i].text[j].Value.ToLower() + ".xml" == nameXML)
                            {
                                if (false == tkval.Validate(pathTmpXml, nameTmpFile, pathXml + "Text.xsd", ValidationType.Schema))
                                {
                                    System.Threading.Thread.Sleep(20);
                                    if (false == tkval.Validate(pathTmpXml, nameTmpFile, pathXml + "Text.xsd", ValidationType.Schema))
                                    {
                                        strError = pathTmpXml + nameTmpFile;
                                        strError += tkval.errorString;
                                        ErrorLog(strError);
                                        continue;
                                    }
                                }
                                if (false == LoadFromXmlText(pathTmpXml + nameTmpFile, i, j))
                                {
                                    System.Threading.Thread.Sleep(20);
                                    if (false == LoadFromXmlText(pathTmpXml + nameTmpFile, i, j))
                                    {
                                        strError = tk.Items[i].text[j].Value + ".xml: ";
                                        strError += errorString;
                                        ErrorLog(strError);
                                        continue;
                                    }
                                }
                                if (false == SetTextField(par[i].LCDHandle, trtext[i][j]))
                                {
                                    strError = "Error set Textfield: " + par[i].SerialNumber;
                                    ErrorLog(strError);

                                }
                            }
                        }
                        //Read Graphic
                        for (int j = 0; j < par[i].NumberOfGraphics; j++)
                        {
                            if (tk.Items[i].graphics[j].Value.ToLower() + ".xml" == nameXML)
                            {
                                if (false == tkval.Validate(pathTmpXml, nameTmpFile, pathXml + "Graphic.xsd", ValidationType.Schema))
                                {
                                    System.Threading.Thread.Sleep(20);
                                    if (false == tkval.Validate(pathTmpXml, nameTmpFile, pathXml + "Graphic.xsd", ValidationType.Schema))
                                    {
                                        strError = tk.Items[i].graphics[j].Value + ".xml: ";
                                        strError += tkval.errorString;
                                        ErrorLog(strError);
                                        continue;
                                    }
                                }
                                if (false == LoadFromXmlGraphic(pathTmpXml + nameTmpFile, i, j))
                                {
                                    System.Threading.Thread.Sleep(20);
                                    if (false == LoadFromXmlGraphic(pathTmpXml + nameTmpFile, i, j))
                                    {
                                        strError = tk.Items[i].graphics[j].Value + ".xml: ";
                                        strError += errorString;
                                        ErrorLog(strError);
                                        continue;
                                    }
                                }
                                if (false == SetGraphic(par[i].LCDHandle, trGraphic[i][j]))
                                {
                                    strError = "Error set Graphic: " + par[i].SerialNumber;
                                    ErrorLog(strError);

                                }
                            }
                        }

                        string activeLayout = GetActiveLayout(par[i].SerialNumber);



                        // Same layer handling as in ThreadProc: startlayout.xml shows the active
                        // layer, a changed layer file is reloaded with bshow false.
                        for (int j = 0; j < par[i].NumberOfLayers; j++)
                        {
                            if ((nameXML == "startlayout.xml" && 0 == String.Compare(activeLayout,tk.Items[i].Layers[j].Value)))
                            {
                                if (par[i].LCDHandle != 0)
                                {
                                    if (false == SetLCDLayer(par[i].LCDHandle, tr[i][j], true))
                                    {
                                        strError = "Error set Layer: " + par[i].SerialNumber;
                                        ErrorLog(strError);

                                    }
                                }
                            }

                            if (tk.Items[i].Layers[j].Value.ToLower() + ".xml" == nameXML)
                            {

                                if (false == tkval.Validate(pathTmpXml, nameTmpFile, pathXml + "layer.xsd", ValidationType.Schema))
                                {
                                    System.Threading.Thread.Sleep(20);
                                    if (false == tkval.Validate(pathTmpXml, nameTmpFile, pathXml + "layer.xsd", ValidationType.Schema))
                                    {
                                        strError = tk.Items[i].Layers[j].Value + ".xml: ";
                                        strError += tkval.errorString;
                                        ErrorLog(strError);
                                        continue;
                                    }
                                }

                                if (false == LoadFromXmlLayer(pathTmpXml + nameTmpFile, i, j))
                                {
                                    System.Threading.Thread.Sleep(20);
                                    if (false == LoadFromXmlLayer(pathTmpXml + nameTmpFile, i, j))
                                    {
                                        strError = tk.Items[i].Layers[j].Value + ".xml: ";
                                        strError += errorString;
                                        ErrorLog(strError);
                                        continue;
                                    }
                                }
                                if (false == SetLCDLayer(par[i].LCDHandle, tr[i][j], false))
                                {
                                    strError = "Error set Layer: " + par[i].SerialNumber;
                                    ErrorLog(strError);

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog(ex.Message);
            }
            finally
            {
                // Runs after every path through the handler, including the early return and
                // exceptions.
                File.Delete(e.FullPath);
            }
            
        }


        /// <summary>
        /// Writes a start-layout file called name into the xml folder: a startlayout root with one
        /// device element per par entry, holding the serialnumber attribute and a layout element
        /// with that device's first layer file name. Returns false on any exception, for example
        /// when a device has no Layers entry.
        /// </summary>
        public bool CreateStartLayout(string name)
        {

            System.IO.FileStream stream = null;
            try
            {
                String curDir = System.IO.Directory.GetCurrentDirectory();
                string fileStr = curDir + "\\xml\\" + name;

                // FileMode.Create replaces an existing file; FileShare.ReadWrite lets other
                // handles open it while it is written.
                stream = new System.IO.FileStream(fileStr, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
                System.Xml.XmlTextWriter r = new System.Xml.XmlTextWriter(stream, Encoding.UTF8);
                r.Formatting = System.Xml.Formatting.Indented;
                // The XML declaration written here is what SetStartLayout skips when it takes
                // ChildNodes[1] as the root.
                r.WriteStartDocument();

                r.WriteStartElement("startlayout");
                r.WriteAttributeString("xmlns", null, "http://tempuri.org/startlayout.xsd");

                for (int i = 0; i < par.GetLength(0); i++)
                {
                    r.WriteStartElement("device");
                    r.WriteAttributeString("serialnumber", par[i].SerialNumber);
                    // Layers[0] must exist for every device, or the method throws and returns
                    // false, leaving a partly written file.
                    r.WriteElementString("layout", tk.Items[i].Layers[0].Value);
                    r.WriteEndElement();
                }
                r.WriteEndElement();

                r.WriteEndDocument();
                r.Flush();
                r.Close();

                return true;
            }
            catch (Exception)
            {
            }
            finally
            {
                if (!(stream is null))
                {
                    stream.Close();
                }
            }
            return false;
        }

        /// <summary>
        /// Reads startlayout.xml and returns the text read for the device element whose
        /// serialnumber attribute equals serNum; with several matches the last one wins.
        /// Exceptions, including a missing file, are swallowed, and the value found so far, empty
        /// if none, is returned.
        /// </summary>
        private string GetActiveLayout(string serNum)
        {
            string activeLayout = "";

            String curDir = System.IO.Directory.GetCurrentDirectory();
            string fileStr = curDir + "\\xml\\startlayout.xml";

            XmlTextReader reader = null;
            System.IO.FileStream stream = null;
            try
            {
                // Opened with write access only so the range can be locked, and shared for reading
                // and writing so other handles can still open the file.
                stream = new System.IO.FileStream(fileStr, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite);

                stream.Lock(0, stream.Length);
                reader = new XmlTextReader(stream);
                // Whitespace nodes are skipped, so Read moves straight between elements.
                reader.WhitespaceHandling = WhitespaceHandling.None;

                while (reader.Read())
                {
                    
                    if (reader.IsStartElement() && reader.Name == "device" && reader.GetAttribute("serialnumber") == serNum)
                    {
                        activeLayout = reader.ReadElementString();
                    }
                }

                stream.Unlock(0, stream.Length);
                stream.Close();
                
            }
            catch (Exception)
            {
            }
            finally
            {
                if (!(reader is null))
                {
                    reader.Close();
                }
            }
            return activeLayout;
        }


        /// <summary>
        /// Sets the layout element of the device with serial number serNum in startlayout.xml to
        /// the name of that device's layer lInd, then saves the file in place. If no device in par
        /// has that serial number, the layout is set to an empty string. Exceptions, such as lInd
        /// beyond the device's layers or a missing file, are logged with a startlayout.xml prefix.
        /// </summary>
        private void SetStartLayout(string serNum, ushort lInd)
        {

            String curDir = System.IO.Directory.GetCurrentDirectory();
            string fileStr = curDir + "\\xml\\startlayout.xml";

            string activeLayout = "";
            System.IO.FileStream stream = null;

            try
            {
                int i;
                // Finds the device index by serial number; without a match activeLayout stays
                // empty.
                for (i = 0; i < par.GetLength(0); i++)
                {
                    if (serNum == par[i].SerialNumber)
                    {
                        activeLayout = tr[i][lInd].name;
                        break;
                    }
                }

                System.Xml.XmlNode root;
                XmlDocument xml = new XmlDocument();
                XmlTextReader reader = null;
                    
                stream = new System.IO.FileStream(fileStr, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                reader = new XmlTextReader(stream);
                reader.WhitespaceHandling = WhitespaceHandling.None;

                xml.Load(reader);
                XmlElement elm;



                // ChildNodes[1] relies on the XML declaration coming first, as CreateStartLayout
                // writes it, so the second node is the root.
                root = xml.ChildNodes[1];
                foreach (XmlNode xn in root.ChildNodes)
                {
                    if (xn.Name == "device")
                    {
                        if (xn.Attributes.Count > 0)
                        {
                            // A device matches when any of its attributes has the serial number as
                            // its value, not only serialnumber.
                            foreach (XmlNode xnAttr in xn.Attributes)
                            {
                                if (xnAttr.Value == serNum)
                                {
                                    foreach (XmlNode xnData in xn.ChildNodes)
                                    {
                                        if (xnData.Name == "layout")
                                        {
                                            
                                            // Each layout child is replaced by a newly created
                                            // element rather than edited in place.
                                            elm = xml.CreateElement("layout");
                                            elm.InnerText = activeLayout;
                                            xnData.ParentNode.ReplaceChild(elm, xnData);

                                        }
                                    }

                                }
                            }
                        }

                    }
                }

                // The read stream is closed before Save writes the same file.
                stream.Close();

                // Save rewrites the whole file; when watcher events are on, XMLChanged queues this
                // write like any other edit.
                xml.Save(fileStr);
            
            }
            catch (Exception e)
            {
                ErrorLog("startlayout.xml: " + e.Message);
            }
            finally
            {
                if (!(stream is null))
                {
                    stream.Close();
                }
            }
          
        }
        
       

        /// <summary>
        /// Prepares the tmpxml folder, points the watcher at the xml folder for last-write changes
        /// to .xml files, subscribes XMLChanged and starts the worker thread. Each call adds
        /// another handler and starts another worker.
        /// </summary>
        public void CreateXMLThread()
        {


            String curDir = System.IO.Directory.GetCurrentDirectory();
            string pathXml = curDir + "\\xml\\";
            string pathTmpXml = curDir + "\\tmpxml\\";



            #region tmpFolder
            // tmpxml must exist before the first change event, because XMLChanged copies into it.
            if (false == System.IO.Directory.Exists(pathTmpXml))
            {
                System.IO.Directory.CreateDirectory(pathTmpXml);
            }
            #endregion


            

            watcher.Path = System.IO.Path.Combine(curDir, "xml");

            // Only last-write changes are reported, through the Changed event; subfolders are not
            // watched.
            watcher.NotifyFilter = System.IO.NotifyFilters.LastWrite;
            watcher.Filter = "*.xml";
            watcher.IncludeSubdirectories = false;



            watcher.Changed += new FileSystemEventHandler(XMLChanged);
            watcher.EnableRaisingEvents = true;

            // ThreadProc polls XMLFileChanged, which XMLChanged fills.
            tTempFile = new System.Threading.Thread(ThreadProc);
            tTempFile.Start();
        }

        public void ReadVersion()
        {
            ReadLCDVersion();
        }

        public void SetDebug()
        {
            SetDebugVersion();
        }

        /// <summary>
        /// Appends a blank line, a timestamp and the message to ErrorLog.txt in the current
        /// directory, serialized across threads by the static mutex. The timestamp reads
        /// day.month.year, two spaces, then hour:minute:second, with no zero padding.
        /// </summary>
        public void ErrorLog(string str)
        {
            System.IO.FileStream stream = null;
            try
            {
                mut.WaitOne();
                if (!System.IO.File.Exists("ErrorLog.txt"))
                {
                    // CreateText returns an open writer, which is disposed at once so the append
                    // below can open the file exclusively.
                    System.IO.File.CreateText("ErrorLog.txt").Dispose();
                }

                // FileShare.None holds the file exclusively while writing; if another handle has
                // it open, this throws and goes to the retry.
                stream = new System.IO.FileStream("ErrorLog.txt", System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.None);
                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(stream))
                {
                    writer.WriteLine("");
                    System.DateTime now = System.DateTime.Now;

                    string datetime = now.Day + "." + now.Month + "." + now.Year + "  " + now.Hour + ":" + now.Minute + ":" + now.Second;
                    writer.WriteLine(datetime);
                    writer.WriteLine(str);
                }
                // Released only after the writer has been disposed and the text flushed.
                mut.ReleaseMutex();
            }
            catch (Exception e)
            {
                // On failure the mutex is released and the exception message is logged by a nested
                // call after 5 ms. The counter goes 0, 1, 2, 3 through three nested retries; a
                // fourth failure resets it to 0 and the message is dropped.
                mut.ReleaseMutex();
                if (errorCounter < 3)
                {
                    errorCounter++;
                    System.Threading.Thread.Sleep(5);
                    ErrorLog(e.Message);
                    
                }
                else
                {
                    errorCounter = 0;
                }
            }
        }
        #endregion
    }

}
