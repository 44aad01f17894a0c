/* Stand-in for Windows' COM activation (ole32's CoCreateInstance) and for installed WMP
   visualization plug-ins: three stand-in effects, with only the members that selection calls. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EFFECT_WINDOWEDONLY 0x8

typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

static const GUID IID_IUnknown = {0, 0, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IWMPEffects = {0xD3984C13, 0xC3CB, 0x48E2, {0x8B, 0xE5, 0x51, 0x68, 0x34, 0x0B, 0x4F, 0x35}};
static const GUID IID_IWMPEffects2 = {0x695386EC, 0xAA3C, 0x4618, {0xA5, 0xE1, 0xDD, 0x9A, 0x8B, 0x98, 0x76, 0x32}};

typedef struct {
    GUID clsid;
    int isEffect2;
    uint32_t capabilities;
    int presetCount;
    const char *presets[3];
} Kind;

/* Their registry entries are written by stubs/register-effects. */
static const Kind kinds[] = {
    {{0x7A1C0001, 0x5E2B, 0x4D3A, {0x9F, 0x10, 0, 0, 0, 0, 0, 1}}, 0, 0, 2, {"Bars", "Peaks"}},
    {{0x7A1C0002, 0x5E2B, 0x4D3A, {0x9F, 0x10, 0, 0, 0, 0, 0, 2}}, 1, 0, 3, {"Line", "Dots", "Fill"}},
    {{0x7A1C0003, 0x5E2B, 0x4D3A, {0x9F, 0x10, 0, 0, 0, 0, 0, 3}}, 1, EFFECT_WINDOWEDONLY, 1, {"Glow"}},
};

typedef struct { void **vtable; const Kind *kind; uint32_t refs; } Effect;

static HRESULT NotImplemented(void) { return 0x80004001; }

static uint32_t AddRef(Effect *self) { return ++self->refs; }

static uint32_t Release(Effect *self)
{
    uint32_t refs = --self->refs;
    if (refs == 0)
        free(self);
    return refs;
}

static HRESULT QueryInterface(Effect *self, const GUID *riid, void **ppv)
{
    if (!memcmp(riid, &IID_IUnknown, sizeof(GUID)) || !memcmp(riid, &IID_IWMPEffects, sizeof(GUID))
        || (self->kind->isEffect2 && !memcmp(riid, &IID_IWMPEffects2, sizeof(GUID)))) {
        AddRef(self);
        *ppv = self;
        return 0;
    }
    *ppv = NULL;
    return 0x80004002;
}

static HRESULT GetCapabilities(Effect *self, uint32_t *capabilities)
{
    *capabilities = self->kind->capabilities;
    return 0;
}

/* The title is laid out as a BSTR: its byte length, then the UTF-16 text. */
static HRESULT GetPresetTitle(Effect *self, int preset, uint16_t **title)
{
    if (preset < 0 || preset >= self->kind->presetCount)
        return 0x80070057;
    const char *text = self->kind->presets[preset];
    uint32_t length = strlen(text);
    uint32_t *block = malloc(4 + 2 * length + 2);
    block[0] = 2 * length;
    *title = (uint16_t *)(block + 1);
    for (uint32_t i = 0; i <= length; i++)
        (*title)[i] = (unsigned char)text[i];
    return 0;
}

static HRESULT GetPresetCount(Effect *self, int *count)
{
    *count = self->kind->presetCount;
    return 0;
}

/* A windowed-only effect has no window to live in without a parent. */
static HRESULT Create(Effect *self, void *parent)
{
    return (self->kind->capabilities & EFFECT_WINDOWEDONLY) && !parent ? 0x80004005 : 0;
}

static void *vtable[20] = {
    [0 ... 19] = NotImplemented, [0] = QueryInterface, [1] = AddRef, [2] = Release, [5] = GetCapabilities,
    [7] = GetPresetTitle, [8] = GetPresetCount, [15] = Create,
};

HRESULT CoCreateInstance(const GUID *rclsid, void *outer, uint32_t context, const GUID *riid, void **ppv)
{
    *ppv = NULL;
    for (size_t i = 0; i < sizeof kinds / sizeof kinds[0]; i++) {
        if (memcmp(rclsid, &kinds[i].clsid, sizeof(GUID)))
            continue;
        Effect *effect = malloc(sizeof(Effect));
        *effect = (Effect){vtable, &kinds[i], 1};
        HRESULT hr = QueryInterface(effect, riid, ppv);
        Release(effect);
        return hr;
    }
    return 0x80040154;
}
