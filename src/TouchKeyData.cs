/*
 * Declares sequentially laid out structs with Unicode strings that describe a touch LCD device, a
 * keyboard, and the layers, buttons, graphics and text shown on it. Each collection comes in two
 * forms: a managed struct holding a C# array, and a _TRANS twin whose array field becomes an
 * IntPtr, so the element block can sit outside managed memory. In each pair the other fields keep
 * the same order. The count field next to each array or pointer gives how many elements to read.
 */
using System;
using System.Runtime.InteropServices;

namespace TouchKeyData
{
    /// <summary>
    /// CharSet.Unicode makes name and StartLayer marshal as pointers to UTF-16 text. Each bool
    /// field marshals as a four-byte Win32 BOOL by default, not one byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct BUTTON_DATA
    {
        public bool beep;
        public UInt16 beepfreq;
        public UInt16 beepduration;

        public bool inverse;
        public bool keyboardOutput;

        public UInt16 xPixel;
        public UInt16 yPixel;
        public UInt16 wPixel;
        public UInt16 hPixel;

        public string name;

        public Byte TextMode;
        public Byte RectangleMode;

        public UInt16 Font;

        public Byte TouchIndex;
        public bool press;

        public string StartLayer;

        public UInt16 numberOfKeys;
        /// <summary>
        /// Holds this button's key events, with numberOfKeys as the count kept beside it.
        /// </summary>
        public BUTTON_KEY[] TouchValue;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct BUTTON_DATA_TRANS
    {
        public bool beep;
        public UInt16 beepfreq;
        public UInt16 beepduration;

        public bool inverse;
        public bool keyboardOutput;

        public UInt16 xPixel;
        public UInt16 yPixel;
        public UInt16 wPixel;
        public UInt16 hPixel;

        public string name;

        public Byte TextMode;
        public Byte RectangleMode;

        public UInt16 Font;

        public Byte TouchIndex;
        public bool press;

        public string StartLayer;

        public UInt16 numberOfKeys;
        /// <summary>
        /// Stands in for the TouchValue array of BUTTON_DATA as the address of its BUTTON_KEY
        /// block. numberOfKeys gives the block's length.
        /// </summary>
        public IntPtr TouchValue;

    }

    /// <summary>
    /// Has no StructLayout attribute, but C# structs default to sequential layout, so field order
    /// still fixes the native layout.
    /// </summary>
    public struct BUTTON_KEY
    {
        public bool make;
        public Byte VK_Code;
        /// <summary>
        /// Marshals inline as exactly eight bytes. Assigning an array of any other length makes
        /// marshaling the struct fail.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public Byte[] Scan_Code;
    }

    public struct GRAPHIC_DATA
    {
        public UInt16 xPixel;
        public UInt16 yPixel;
        public UInt16 index;
        public bool isAnimated;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct LCD_DATA
    {
        /// <summary>
        /// Pre-filled to 256 characters by the caller; the driver writes the device's HID path into it.
        /// </summary>
        public string Hid_Path;
        public string SerialNumber;
        public UInt16 NumberOfLayers;
        public UInt16 NumberOfGraphics;
        public UInt16 NumberOfTextfields;
        public Byte Backlight;
        public Byte Contrast;
        /// <summary>
        /// Stored as a 32-bit int, so it keeps that size on both 32-bit and 64-bit processes.
        /// </summary>
        public int LCDHandle;
        public UInt16 activeLayerIndex;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct KEYBOARD_DATA
    {
        public string Hid_Path;
        public string SerialNumber;
        public int KeyboardHandle;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct LAYER_DATA
    {
        public UInt16 index;
        public string name;
        public UInt16 poskey;
        public UInt16 numOfButtons;
        /// <summary>
        /// Managed form of the layer's buttons. numOfButtons is its count, and LAYER_DATA_TRANS
        /// carries the same data through a pointer.
        /// </summary>
        public BUTTON_DATA[] buttonData;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct LAYER_DATA_TRANS
    {
        public UInt16 index;
        public string name;
        public UInt16 poskey;
        public UInt16 numOfButtons;
        /// <summary>
        /// Points to numOfButtons BUTTON_DATA_TRANS entries laid out back to back in unmanaged memory.
        /// </summary>
        public IntPtr buttonData;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct GRAPHIC
    {
        public bool erasedisplay;
        public UInt16 keytostart;
        public string name;
        public string showinlayer;
        public UInt16 NumberOfGraphicData;
        /// <summary>
        /// Managed form of the graphic entries, counted by NumberOfGraphicData.
        /// </summary>
        public GRAPHIC_DATA[] graphic_data;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct GRAPHIC_TRANS
    {
        public bool erasedisplay;
        public UInt16 keytostart;
        public string name;
        public string showinlayer;
        public UInt16 NumberOfGraphicData;
        /// <summary>
        /// Points to NumberOfGraphicData GRAPHIC_DATA entries laid out back to back in unmanaged memory.
        /// </summary>
        public IntPtr graphic_data;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct TEXT
    {
        public bool erasedisplay;
        public UInt16 keytostart;
        public string name;
        public string showinlayer;
        public UInt16 NumberOfTextData;
        /// <summary>
        /// Managed form of the text entries, counted by NumberOfTextData.
        /// </summary>
        public TEXT_DATA[] text_data;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct TEXT_TRANS
    {
        public bool erasedisplay;
        public UInt16 keytostart;
        public string name;
        public string showinlayer;
        public UInt16 NumberOfTextData;
        /// <summary>
        /// Points to NumberOfTextData TEXT_DATA entries laid out back to back in unmanaged memory.
        /// </summary>
        public IntPtr text_data;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct TEXT_DATA
    {
        public UInt16 xPixel;
        public UInt16 yPixel;
        public UInt16 wPixel;
        public UInt16 hPixel;
        /// <summary>
        /// font and textmode are single bytes here, while BUTTON_DATA uses a UInt16 Font and a Byte
        /// TextMode.
        /// </summary>
        public Byte font;
        public Byte textmode;
        public bool inverse;
        public bool setunderline;
        /// <summary>
        /// Marshals as a pointer to UTF-16 text, not as inline characters, so each TEXT_DATA
        /// element in a block holds only that pointer.
        /// </summary>
        public string text;
    }
}
