using System;
using System.Xml.Serialization;

namespace TouchKeyData
{
    /// <summary>
    /// touchkey.xml (TouchKey.xsd): one device element per USB LCD keyboard. An optional value has
    /// a Specified flag that tells whether the attribute was present.
    /// </summary>
    [XmlRoot("TouchKey")]
    public class TouchKey
    {
        [XmlElement("device")]
        public TouchKeyDevice[] Items;
    }

    public class TouchKeyDevice
    {
        [XmlAttribute]
        public string Serialnumber;

        [XmlAttribute]
        public UInt16 NumberOfLayers;
        [XmlIgnore]
        public bool NumberOfLayersSpecified;
        [XmlElement("Layers")]
        public FileName[] Layers;

        [XmlAttribute]
        public UInt16 NumberOfGraphics;
        [XmlIgnore]
        public bool NumberOfGraphicsSpecified;
        [XmlElement("graphics")]
        public FileName[] graphics;

        [XmlAttribute]
        public UInt16 NumberOfText;
        [XmlIgnore]
        public bool NumberOfTextSpecified;
        [XmlElement("text")]
        public FileName[] text;

        [XmlAttribute]
        public Byte Backlight;
        [XmlIgnore]
        public bool BacklightSpecified;

        [XmlAttribute]
        public Byte Contrast;
        [XmlIgnore]
        public bool ContrastSpecified;
    }

    /// <summary>
    /// The name of a layer, graphic or text file in the xml folder, without ".xml".
    /// </summary>
    public class FileName
    {
        [XmlText]
        public string Value;
    }

    /// <summary>
    /// A layer file (layer.xsd): the layer's buttons and the keys each button sends.
    /// </summary>
    [XmlRoot("layer")]
    public class Layer
    {
        [XmlAttribute]
        public UInt16 index;
        [XmlIgnore]
        public bool indexSpecified;

        [XmlAttribute]
        public string name;

        [XmlAttribute]
        public UInt16 keytostart;

        [XmlElement("button")]
        public LayerButton[] buttons;
    }

    /// <summary>
    /// Where a button, text field or graphic field starts on the display, in pixels.
    /// </summary>
    public class Position
    {
        [XmlAttribute]
        public UInt16 xpixel;
        [XmlIgnore]
        public bool xpixelSpecified;
        [XmlAttribute]
        public UInt16 ypixel;
        [XmlIgnore]
        public bool ypixelSpecified;
    }

    /// <summary>
    /// Where a button or text field stands on the display and how large it is, in pixels.
    /// </summary>
    public class Area : Position
    {
        [XmlAttribute]
        public UInt16 wpixel;
        [XmlIgnore]
        public bool wpixelSpecified;
        [XmlAttribute]
        public UInt16 hpixel;
        [XmlIgnore]
        public bool hpixelSpecified;
    }

    public class LayerButton : Area
    {
        [XmlAttribute]
        public string text;
        [XmlAttribute]
        public string startlayer;

        [XmlAttribute]
        public bool beep;
        [XmlIgnore]
        public bool beepSpecified;
        [XmlAttribute]
        public UInt16 beepfreq;
        [XmlAttribute]
        public UInt16 beepduration;

        [XmlAttribute]
        public UInt16 font;
        [XmlIgnore]
        public bool fontSpecified;
        [XmlAttribute]
        public Byte textmode;
        [XmlIgnore]
        public bool textmodeSpecified;
        [XmlAttribute]
        public Byte framemode;
        [XmlIgnore]
        public bool framemodeSpecified;

        [XmlAttribute]
        public bool inverse;
        [XmlIgnore]
        public bool inverseSpecified;
        [XmlAttribute]
        public bool keyboardoutput;
        [XmlIgnore]
        public bool keyboardoutputSpecified;
        [XmlAttribute]
        public bool press;
        [XmlIgnore]
        public bool pressSpecified;
        [XmlAttribute]
        public Byte touchindex;
        [XmlIgnore]
        public bool touchindexSpecified;

        [XmlElement("buttonvalue")]
        public ButtonValue[] buttonvalue;
    }

    public class ButtonValue
    {
        [XmlAttribute]
        public bool make;
        [XmlIgnore]
        public bool makeSpecified;
        [XmlAttribute]
        public Byte vk_code;
        [XmlIgnore]
        public bool vk_codeSpecified;

        [XmlElement("scan_code")]
        public ScanCode[] scan_code;
    }

    public class ScanCode
    {
        [XmlText]
        public Byte Value;
    }

    /// <summary>
    /// What a graphic and a text file say of themselves: their name, the layer they are shown in,
    /// whether the display is erased first and the key that starts them.
    /// </summary>
    public class LayerContent
    {
        [XmlAttribute]
        public string name;
        [XmlAttribute]
        public string showinlayer;

        [XmlAttribute]
        public bool erasedisplay;
        [XmlIgnore]
        public bool erasedisplaySpecified;
        [XmlAttribute]
        public UInt16 keytostart;
        [XmlIgnore]
        public bool keytostartSpecified;
    }

    /// <summary>
    /// A graphic file (Graphic.xsd): the pictures shown in a layer.
    /// </summary>
    [XmlRoot("graphic")]
    public class graphic : LayerContent
    {
        [XmlElement]
        public GraphicField[] graphicfield;
    }

    public class GraphicField : Position
    {
        [XmlAttribute]
        public UInt16 index;
        [XmlIgnore]
        public bool indexSpecified;
        [XmlAttribute]
        public bool animated;
        [XmlIgnore]
        public bool animatedSpecified;
    }

    /// <summary>
    /// A text file (Text.xsd): the text fields shown in a layer.
    /// </summary>
    [XmlRoot("text")]
    public class text : LayerContent
    {
        [XmlElement]
        public TextField[] textfield;
    }

    public class TextField : Area
    {
        [XmlAttribute]
        public string textstring;
        [XmlAttribute]
        public Byte textmode;

        [XmlAttribute]
        public Byte font;
        [XmlIgnore]
        public bool fontSpecified;
        [XmlAttribute]
        public bool inverse;
        [XmlIgnore]
        public bool inverseSpecified;
        [XmlAttribute]
        public bool setunderline;
        [XmlIgnore]
        public bool setunderlineSpecified;
    }
}
