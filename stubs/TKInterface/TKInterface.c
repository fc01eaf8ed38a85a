/*
 * Stand-in for TKInterface.dll, the driver of the USB LCD keyboards. It is not the driver and
 * talks to no device: it keeps a table of open handles and writes every call it receives as
 * text, to standard output or, when TKINTERFACE_LOG names a file, appended to that file.
 * The connected devices are the serial numbers listed, comma-separated, in TKINTERFACE_DEVICES.
 * Strings are UTF-16, bool is a 4-byte int, and each struct mirrors src/TouchKeyData.cs.
 * Built with gcc as libTKInterface.so, which Mono loads for DllImport("TKInterface.dll").
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>

typedef uint16_t wchar16;

typedef struct {
    wchar16 *Hid_Path;
    wchar16 *SerialNumber;
    uint16_t NumberOfLayers;
    uint16_t NumberOfGraphics;
    uint16_t NumberOfTextfields;
    uint8_t Backlight;
    uint8_t Contrast;
    int32_t LCDHandle;
    uint16_t activeLayerIndex;
} LCD_DATA;

typedef struct {
    wchar16 *Hid_Path;
    wchar16 *SerialNumber;
    int32_t KeyboardHandle;
} KEYBOARD_DATA;

typedef struct {
    int32_t make;
    uint8_t VK_Code;
    uint8_t Scan_Code[8];
} BUTTON_KEY;

typedef struct {
    int32_t beep;
    uint16_t beepfreq;
    uint16_t beepduration;
    int32_t inverse;
    int32_t keyboardOutput;
    uint16_t xPixel, yPixel, wPixel, hPixel;
    wchar16 *name;
    uint8_t TextMode;
    uint8_t RectangleMode;
    uint16_t Font;
    uint8_t TouchIndex;
    int32_t press;
    wchar16 *StartLayer;
    uint16_t numberOfKeys;
    BUTTON_KEY *TouchValue;
} BUTTON_DATA_TRANS;

typedef struct {
    uint16_t index;
    wchar16 *name;
    uint16_t poskey;
    uint16_t numOfButtons;
    BUTTON_DATA_TRANS *buttonData;
} LAYER_DATA_TRANS;

typedef struct {
    uint16_t xPixel, yPixel, index;
    int32_t isAnimated;
} GRAPHIC_DATA;

typedef struct {
    int32_t erasedisplay;
    uint16_t keytostart;
    wchar16 *name;
    wchar16 *showinlayer;
    uint16_t NumberOfGraphicData;
    GRAPHIC_DATA *graphic_data;
} GRAPHIC_TRANS;

typedef struct {
    uint16_t xPixel, yPixel, wPixel, hPixel;
    uint8_t font;
    uint8_t textmode;
    int32_t inverse;
    int32_t setunderline;
    wchar16 *text;
} TEXT_DATA;

typedef struct {
    int32_t erasedisplay;
    uint16_t keytostart;
    wchar16 *name;
    wchar16 *showinlayer;
    uint16_t NumberOfTextData;
    TEXT_DATA *text_data;
} TEXT_TRANS;

#define MAX_HANDLES 1024

/* One entry per handle given out: what kind it is, whether it is open, and the counts that
   OpenLCD was handed, which tell the SetAll calls how long their arrays are. */
static struct {
    int open;
    int keyboard;
    uint16_t layers, graphics, texts;
} handles[MAX_HANDLES];
static int next_handle = 1;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* UTF-16 to UTF-8, cut to fit out. */
static const char *utf8(const wchar16 *s, char *out, size_t size)
{
    size_t n = 0;
    out[0] = 0;
    if (!s)
        return out;
    for (; *s && n + 5 < size; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00);
            s++;
        }
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | c >> 18);
            out[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
    return out;
}

static void say(const char *format, ...)
{
    const char *path = getenv("TKINTERFACE_LOG");
    FILE *f = (path && *path) ? fopen(path, "a") : stdout;
    va_list args;
    if (!f)
        return;
    va_start(args, format);
    vfprintf(f, format, args);
    va_end(args);
    fputc('\n', f);
    if (f == stdout)
        fflush(f);
    else
        fclose(f);
}

static int connected(const char *serial)
{
    const char *list = getenv("TKINTERFACE_DEVICES");
    size_t len = strlen(serial);
    while (list && *list) {
        const char *end = strchr(list, ',');
        size_t n = end ? (size_t)(end - list) : strlen(list);
        if (n == len && strncmp(list, serial, n) == 0)
            return 1;
        list = end ? end + 1 : NULL;
    }
    return 0;
}

/* Writes path into the caller's buffer, which holds as many characters as its current text. */
static void write_path(wchar16 *buffer, const char *path)
{
    size_t room = 0, i;
    if (!buffer)
        return;
    while (buffer[room])
        room++;
    for (i = 0; i < room && path[i]; i++)
        buffer[i] = (wchar16)(unsigned char)path[i];
    buffer[i] = 0;
}

static int open_handle(int keyboard, const wchar16 *serial_text, wchar16 *hid_path, const char *kind)
{
    char serial[256], path[300];
    int handle;
    utf8(serial_text, serial, sizeof serial);
    if (!connected(serial) || next_handle >= MAX_HANDLES) {
        say("Open%s serial=%s failed", kind, serial);
        return 0;
    }
    handle = next_handle++;
    handles[handle].open = 1;
    handles[handle].keyboard = keyboard;
    snprintf(path, sizeof path, "tkinterface/%s/%s", serial, keyboard ? "keyboard" : "lcd");
    write_path(hid_path, path);
    say("Open%s serial=%s handle=%d hid=%s", kind, serial, handle, path);
    return handle;
}

static int is_open(int handle, int keyboard)
{
    return handle > 0 && handle < MAX_HANDLES && handles[handle].open && handles[handle].keyboard == keyboard;
}

/* Takes the lock and writes the call's line; true when handle is an open display. The caller
   writes what it received while ok, then unlocks. */
static int begin(int handle, const char *call)
{
    int ok;
    pthread_mutex_lock(&lock);
    ok = is_open(handle, 0);
    say("%s handle=%d%s", call, handle, ok ? "" : " not open");
    return ok;
}

static void say_layer(const LAYER_DATA_TRANS *layer)
{
    char name[256], start[256];
    int b, k;
    say("  layer index=%u name=\"%s\" keytostart=%u buttons=%u", layer->index,
        utf8(layer->name, name, sizeof name), layer->poskey, layer->numOfButtons);
    for (b = 0; b < layer->numOfButtons && layer->buttonData; b++) {
        const BUTTON_DATA_TRANS *button = &layer->buttonData[b];
        say("    button name=\"%s\" x=%u y=%u w=%u h=%u font=%u textmode=%u framemode=%u inverse=%d "
            "keyboard=%d press=%d beep=%d beepfreq=%u beepduration=%u touchindex=%u startlayer=\"%s\" keys=%u",
            utf8(button->name, name, sizeof name), button->xPixel, button->yPixel, button->wPixel,
            button->hPixel, button->Font, button->TextMode, button->RectangleMode, button->inverse,
            button->keyboardOutput, button->press, button->beep, button->beepfreq, button->beepduration,
            button->TouchIndex, utf8(button->StartLayer, start, sizeof start), button->numberOfKeys);
        for (k = 0; k < button->numberOfKeys && button->TouchValue; k++) {
            const uint8_t *s = button->TouchValue[k].Scan_Code;
            say("      key make=%d vk=%u scan=%02x,%02x,%02x,%02x,%02x,%02x,%02x,%02x",
                button->TouchValue[k].make, button->TouchValue[k].VK_Code,
                s[0], s[1], s[2], s[3], s[4], s[5], s[6], s[7]);
        }
    }
}

static void say_graphic(const GRAPHIC_TRANS *graphic)
{
    char name[256], layer[256];
    int i;
    say("  graphic name=\"%s\" showinlayer=\"%s\" erasedisplay=%d keytostart=%u fields=%u",
        utf8(graphic->name, name, sizeof name), utf8(graphic->showinlayer, layer, sizeof layer),
        graphic->erasedisplay, graphic->keytostart, graphic->NumberOfGraphicData);
    for (i = 0; i < graphic->NumberOfGraphicData && graphic->graphic_data; i++) {
        const GRAPHIC_DATA *field = &graphic->graphic_data[i];
        say("    graphicfield index=%u x=%u y=%u animated=%d", field->index, field->xPixel,
            field->yPixel, field->isAnimated);
    }
}

static void say_text(const TEXT_TRANS *text)
{
    char name[256], layer[256];
    int i;
    say("  text name=\"%s\" showinlayer=\"%s\" erasedisplay=%d keytostart=%u fields=%u",
        utf8(text->name, name, sizeof name), utf8(text->showinlayer, layer, sizeof layer),
        text->erasedisplay, text->keytostart, text->NumberOfTextData);
    for (i = 0; i < text->NumberOfTextData && text->text_data; i++) {
        const TEXT_DATA *field = &text->text_data[i];
        say("    textfield text=\"%s\" x=%u y=%u w=%u h=%u font=%u textmode=%u inverse=%d underline=%d",
            utf8(field->text, name, sizeof name), field->xPixel, field->yPixel, field->wPixel,
            field->hPixel, field->font, field->textmode, field->inverse, field->setunderline);
    }
}

int FindTouchkeyDevices(uint16_t touchkeyVID, uint16_t touchkeyPID, uint16_t obvizaVID, uint16_t obvizaPID)
{
    const char *list = getenv("TKINTERFACE_DEVICES");
    int found = list && *list;
    pthread_mutex_lock(&lock);
    say("FindTouchkeyDevices vid=%04x pid=%04x vid=%04x pid=%04x found=%s", touchkeyVID, touchkeyPID,
        obvizaVID, obvizaPID, found ? list : "");
    pthread_mutex_unlock(&lock);
    return found;
}

int FindTouchkeyDeviceBySerialnumber(const wchar16 *serialNum)
{
    char serial[256];
    int found = connected(utf8(serialNum, serial, sizeof serial));
    pthread_mutex_lock(&lock);
    say("FindTouchkeyDeviceBySerialnumber %s connected=%d", serial, found);
    pthread_mutex_unlock(&lock);
    return found;
}

int OpenLCD(LCD_DATA *lcd)
{
    int handle;
    pthread_mutex_lock(&lock);
    handle = open_handle(0, lcd->SerialNumber, lcd->Hid_Path, "LCD");
    if (handle) {
        handles[handle].layers = lcd->NumberOfLayers;
        handles[handle].graphics = lcd->NumberOfGraphics;
        handles[handle].texts = lcd->NumberOfTextfields;
        say("  layers=%u graphics=%u texts=%u backlight=%u contrast=%u", lcd->NumberOfLayers,
            lcd->NumberOfGraphics, lcd->NumberOfTextfields, lcd->Backlight, lcd->Contrast);
    }
    pthread_mutex_unlock(&lock);
    return handle;
}

int OpenKeyboardBySerialnumber(KEYBOARD_DATA *keyboard)
{
    int handle;
    pthread_mutex_lock(&lock);
    handle = open_handle(1, keyboard->SerialNumber, keyboard->Hid_Path, "Keyboard");
    pthread_mutex_unlock(&lock);
    return handle;
}

int SetAllLCDLayer(int handle, const LAYER_DATA_TRANS *layers)
{
    int ok, i;
    ok = begin(handle, "SetAllLCDLayer");
    for (i = 0; ok && i < handles[handle].layers; i++)
        say_layer(&layers[i]);
    pthread_mutex_unlock(&lock);
    return ok;
}

int SetLCDLayer(int handle, LAYER_DATA_TRANS layer, int show)
{
    char name[256];
    int ok;
    ok = begin(handle, "SetLCDLayer");
    if (ok) {
        say_layer(&layer);
        if (show)
            say("  shown layer=\"%s\"", utf8(layer.name, name, sizeof name));
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int SetAllGraphics(int handle, const GRAPHIC_TRANS *graphics)
{
    int ok, i;
    ok = begin(handle, "SetAllGraphics");
    for (i = 0; ok && i < handles[handle].graphics; i++)
        say_graphic(&graphics[i]);
    pthread_mutex_unlock(&lock);
    return ok;
}

int SetGraphic(int handle, GRAPHIC_TRANS graphic)
{
    int ok;
    ok = begin(handle, "SetGraphic");
    if (ok)
        say_graphic(&graphic);
    pthread_mutex_unlock(&lock);
    return ok;
}

int SetAllTextFields(int handle, const TEXT_TRANS *texts)
{
    int ok, i;
    ok = begin(handle, "SetAllTextFields");
    for (i = 0; ok && i < handles[handle].texts; i++)
        say_text(&texts[i]);
    pthread_mutex_unlock(&lock);
    return ok;
}

int SetTextField(int handle, TEXT_TRANS text)
{
    int ok;
    ok = begin(handle, "SetTextField");
    if (ok)
        say_text(&text);
    pthread_mutex_unlock(&lock);
    return ok;
}

static int close_handle(int handle, int keyboard, const char *call)
{
    int ok;
    pthread_mutex_lock(&lock);
    ok = is_open(handle, keyboard);
    if (ok)
        handles[handle].open = 0;
    say("%s handle=%d%s", call, handle, ok ? "" : " not open");
    pthread_mutex_unlock(&lock);
    return ok;
}

int CloseLCD(int handle)
{
    return close_handle(handle, 0, "CloseLCD");
}

int CloseKB(int handle)
{
    return close_handle(handle, 1, "CloseKB");
}

int ReadLCDVersion(void)
{
    pthread_mutex_lock(&lock);
    say("ReadLCDVersion TKInterface stand-in 1.0");
    pthread_mutex_unlock(&lock);
    return 1;
}

int SetDebugVersion(void)
{
    pthread_mutex_lock(&lock);
    say("SetDebugVersion debug output on");
    pthread_mutex_unlock(&lock);
    return 1;
}
