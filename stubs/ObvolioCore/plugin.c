/*
 * ObvolioCore stand-in (plain stand-in for the native audio engine): the plugin host. Any existing
 * file loads as a stand-in plugin with a few named parameters, programs holding their own values,
 * one stereo audio input and output and one MIDI input. Banks and programs save to and load from
 * fxb/fxp-style chunks.
 */
#include "core.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define NPARAM 8
#define MAXPROG 128

typedef struct {
    int tech;                       /* 0 VST2, 1 VST3 */
    uint32_t uid;
    char idText[40];
    c16* path;
    int nprog, program;
    double values[MAXPROG][NPARAM];
    c16* names[MAXPROG];
    uint8_t used[MAXPROG], locked[MAXPROG];
} Plugin;

static const char* kParamNames[NPARAM] = { "Gain", "Pan", "Cutoff", "Resonance", "Attack", "Decay", "Sustain", "Release" };
static const char* kParamLabels[NPARAM] = { "dB", "%", "Hz", "%", "ms", "ms", "%", "ms" };
static const double kDefaults[NPARAM] = { 0.5, 0.5, 1.0, 0.0, 0.0, 0.5, 1.0, 0.2 };

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef struct { int32_t category; uint32_t uniqueId; int32_t vstVersion; const c16 *vendor, *product, *version; } VST2INFO;
typedef struct { uint32_t uniqueId; const c16* name; } VST2SHELLINFO;
typedef struct { GUID cid; const c16 *vendor, *name, *category, *version, *sdkVersion; } VST3INFO;
typedef struct { const c16* Name; int32_t ChannelCount; uint64_t Speakers; int32_t BaseChannelIndex; } AudioPortInfo;
typedef struct { const c16* Name; } MidiPortInfo;
typedef struct { int32_t id; double value; } PARAMENTRY;

static Plugin* P(Obj* o) { return (Plugin*)o->ext; }

/* VST2 parameter ids are the indices; VST3 ids are their own numbers. */
static int param_id(Plugin* p, int index) { return p->tech ? 0x1000 + index : index; }
static int param_index(Plugin* p, int id)
{
    int i = p->tech ? id - 0x1000 : id;
    return i >= 0 && i < NPARAM ? i : -1;
}

static char* stem(const c16* path)
{
    char* s = c16utf8(path);
    char* gt = strchr(s, '>');
    if (gt) *gt = 0;
    char* base = strrchr(s, '/') ? strrchr(s, '/') + 1 : s;
    char* r = strdup(base);
    char* dot = strrchr(r, '.');
    if (dot && dot != r) *dot = 0;
    free(s);
    return r;
}

static uint32_t hash_name(const c16* path)
{
    char* s = stem(path);
    uint32_t h = 2166136261u;
    for (char* q = s; *q; q++) h = (h ^ (unsigned char)*q) * 16777619u;
    free(s);
    return h;
}

static Obj* make_plugin(const c16* file, uint32_t flags, int tech, int32_t* err)
{
    if (!file_exists_c16(file)) {
        set_error("The plugin file could not be found");
        if (err) *err = 2;
        return NULL;
    }
    lock();
    Obj* o = obj_new(K_PluginHost, 0);
    Plugin* p = calloc(1, sizeof(Plugin));
    o->ext = p;
    p->tech = tech;
    p->path = c16dup(file);
    p->uid = hash_name(file);
    snprintf(p->idText, sizeof p->idText, "%08X", p->uid);
    p->nprog = 16;
    for (int i = 0; i < MAXPROG; i++) {
        p->used[i] = 1;
        memcpy(p->values[i], kDefaults, sizeof kDefaults);
    }
    Val* v = val_put(o, 7, 0);
    v->set = 1; v->i = flags;
    unlock();
    if (err) *err = 0;
    return o;
}

EXPORT void* Vst2Plugin_construct(const c16* file, uint32_t flags, int32_t* err) { return make_plugin(file, flags, 0, err); }

EXPORT void* Vst3Plugin_construct(const c16* file, GUID cid, uint32_t flags, int32_t* err)
{
    Obj* o = make_plugin(file, flags, 1, err);
    if (o)
        snprintf(P(o)->idText, sizeof P(o)->idText, "%08X%04X%04X%02X%02X%02X%02X%02X%02X%02X%02X", cid.a, cid.b, cid.c,
                 cid.d[0], cid.d[1], cid.d[2], cid.d[3], cid.d[4], cid.d[5], cid.d[6], cid.d[7]);
    return o;
}

EXPORT int32_t Vst3Plugin_enumerateClasses(const c16* file, void (*cb)(VST3INFO))
{
    if (!file_exists_c16(file)) { set_error("The plugin file could not be found"); return 2; }
    uint32_t h = hash_name(file);
    char* name = stem(file);
    VST3INFO info = { { h, (uint16_t)(h >> 16), (uint16_t)h, { 0x53, 0x54, 0x41, 0x4E, 0x44, 0x49, 0x4E, 0x31 } }, 0 };
    info.vendor = c16from("Stand-in");
    info.name = c16from(name);
    info.category = c16from("Fx");
    info.version = c16from("1.0.0");
    info.sdkVersion = c16from("VST 3.7");
    if (cb) cb(info);
    free((void*)info.vendor); free((void*)info.name); free((void*)info.category); free((void*)info.version); free((void*)info.sdkVersion);
    free(name);
    return 0;
}

EXPORT uint8_t Vst2Plugin_GetPluginInfo(void* h, void (*cb)(VST2INFO))
{
    lock();
    Obj* o = live(h);
    if (!o || o->kind != K_PluginHost) { unlock(); return 0; }
    char* name = stem(P(o)->path);
    VST2INFO info = { 1, P(o)->uid, 2400, c16from("Stand-in"), c16from(name), c16from("1.0") };
    if (cb) cb(info);
    free((void*)info.vendor); free((void*)info.product); free((void*)info.version); free(name);
    unlock();
    return 1;
}

/* The stand-in plugin is never a shell. */
EXPORT uint8_t Vst2Plugin_EnumShellPlugins(void* h, void (*cb)(VST2SHELLINFO)) { return 0; }

static void fire(Obj* o, int id) { ActionV cb = (ActionV)vp(o, id); if (cb) cb(); }

static void select_program(Obj* o, int program)
{
    Plugin* p = P(o);
    if (program < 0 || program >= p->nprog || program == p->program) return;
    p->program = program;
    fire(o, 38);                    /* OnProgramChanged */
    fire(o, 37);                    /* OnUpdateDisplay */
}

EXPORT void Plugin_SetParameterValue(void* h, int32_t id, double value)
{
    lock();
    Obj* o = live(h);
    if (o && o->kind == K_PluginHost) {
        int i = param_index(P(o), id);
        if (i >= 0) P(o)->values[P(o)->program][i] = value < 0 ? 0 : value > 1 ? 1 : value;
    }
    unlock();
}

EXPORT uint8_t Plugin_GetAudioPortInfo(void* h, int32_t input, int32_t port, void (*cb)(AudioPortInfo))
{
    if (port != 0) return 0;
    AudioPortInfo info = { c16from(input ? "Input" : "Output"), 2, 3, 0 };
    if (cb) cb(info);
    free((void*)info.Name);
    return 1;
}

EXPORT uint8_t Plugin_GetMidiPortInfo(void* h, int32_t input, int32_t port, void (*cb)(MidiPortInfo))
{
    if (!input || port != 0) return 0;
    MidiPortInfo info = { c16from("MIDI In") };
    if (cb) cb(info);
    free((void*)info.Name);
    return 1;
}

EXPORT void Plugin_GetAllParametersForProgram(void* h, int32_t program, int32_t count, PARAMENTRY* buf)
{
    lock();
    Obj* o = live(h);
    if (o && o->kind == K_PluginHost && program >= 0 && program < MAXPROG)
        for (int i = 0; i < count && i < NPARAM; i++) { buf[i].id = param_id(P(o), i); buf[i].value = P(o)->values[program][i]; }
    unlock();
}

/* ---- chunks: 'CcnK' size 'FBCh'/'FPCh' version id fxVersion count, then our data ---- */
static void put32(uint8_t* b, uint32_t v) { b[0] = v >> 24; b[1] = v >> 16; b[2] = v >> 8; b[3] = v; }
static uint32_t get32(const uint8_t* b) { return (uint32_t)b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]; }

static int put_program(Plugin* p, int prog, uint8_t* b)
{
    int n = 0;
    memcpy(b + n, p->values[prog], sizeof p->values[prog]); n += sizeof p->values[prog];
    size_t len = c16len(p->names[prog]);
    put32(b + n, (uint32_t)len); n += 4;
    memcpy(b + n, p->names[prog] ? p->names[prog] : (c16*)"", len * 2); n += (int)len * 2;
    b[n++] = p->used[prog];
    return n;
}

static int get_program(Plugin* p, int prog, const uint8_t* b, int avail)
{
    int need = sizeof p->values[prog] + 4;
    if (avail < need) return -1;
    memcpy(p->values[prog], b, sizeof p->values[prog]);
    uint32_t len = get32(b + sizeof p->values[prog]);
    if (avail < need + (int)len * 2 + 1) return -1;
    free(p->names[prog]);
    p->names[prog] = NULL;
    if (len) {
        p->names[prog] = calloc(len + 1, 2);
        memcpy(p->names[prog], b + need, len * 2);
    }
    p->used[prog] = b[need + len * 2];
    return need + (int)len * 2 + 1;
}

static uint8_t* make_chunk(Obj* o, int bank, int* size)
{
    Plugin* p = P(o);
    int cap = 36 + (bank ? p->nprog : 1) * (int)(sizeof p->values[0] + 8 + 2 * 256) + 8;
    for (int i = 0; i < p->nprog; i++) cap += (int)c16len(p->names[i]) * 2;
    uint8_t* b = calloc(1, cap);
    memcpy(b, "CcnK", 4);
    memcpy(b + 8, bank ? "FBCh" : "FPCh", 4);
    put32(b + 12, 1);
    put32(b + 16, p->uid);
    put32(b + 20, 1);
    put32(b + 24, bank ? p->nprog : 1);
    int n = 28;
    put32(b + n, p->program); n += 4;
    if (bank) for (int i = 0; i < p->nprog; i++) n += put_program(p, i, b + n);
    else n += put_program(p, p->program, b + n);
    put32(b + 4, n - 8);
    *size = n;
    return b;
}

static int load_chunk(Obj* o, const uint8_t* b, int len, int bank)
{
    Plugin* p = P(o);
    if (len < 32 || memcmp(b, "CcnK", 4) != 0) return 1;
    if (memcmp(b + 8, "FPCh", 4) == 0) bank = 0;        /* a program given to a bank load: the current program */
    else if (!bank || memcmp(b + 8, "FBCh", 4) != 0) return 1;
    int count = (int)get32(b + 24), program = (int)get32(b + 28), n = 32;
    if (count < 1 || count > MAXPROG || program < 0 || program >= MAXPROG) return 1;
    if (bank) {
        for (int i = 0; i < count; i++) { int k = get_program(p, i, b + n, len - n); if (k < 0) return 1; n += k; }
        p->nprog = count;
        p->program = program < count ? program : 0;
    } else if (get_program(p, p->program, b + n, len - n) < 0) return 1;
    fire(o, 36);                    /* OnParameterSetChanged */
    fire(o, 38);
    fire(o, 37);
    return 0;
}

static int file_save(Obj* o, const c16* file, int bank)
{
    int size;
    uint8_t* b = make_chunk(o, bank, &size);
    char* path = c16utf8(file);
    FILE* f = fopen(path, "wb");
    int err = !f || fwrite(b, 1, size, f) != (size_t)size;
    if (f && fclose(f) != 0) err = 1;
    if (err) set_error("Failed to write the file");
    free(path); free(b);
    return err;
}

static int file_load(Obj* o, const c16* file, int bank)
{
    long got;
    uint8_t* b = file_read(file, &got);
    if (!b) { set_error("The file could not be found"); return 2; }
    int r = load_chunk(o, b, (int)got, bank);
    if (r) set_error("The file is not a bank or program of this plugin");
    free(b);
    return r;
}

intptr_t plugin_invoke(Obj* o, int id, Val* v)
{
    Plugin* p = P(o);
    if (!p) return 0;
    switch (id) {
    case 0: case 1: return (intptr_t)o;
    case 4: case 5: return 2;                           /* stereo in / out */
    case 6: return 0;                                   /* no editor */
    case 7: return vi(o, 7, 0);
    case 8: case 74: return p->nprog;
    case 9: if (v->i >= 1 && v->i <= MAXPROG) { p->nprog = (int)v->i; if (p->program >= p->nprog) p->program = 0; } return 0;
    case 10: return p->program;
    case 11: select_program(o, (int)v->i); return 0;
    case 12: return NPARAM;
    case 13: return v->i >= 0 && v->i < NPARAM ? param_id(p, (int)v->i) : -1;
    case 15: {                                          /* FireParameterChanged(id) */
        int i = param_index(p, (int)v->i);
        void (*cb)(int32_t, double) = (void (*)(int32_t, double))vp(o, 35);
        if (i >= 0 && cb) cb((int32_t)v->i, p->values[p->program][i]);
        return 0;
    }
    case 16: return param_index(p, (int)v->i) >= 0;
    case 17: return 0;                                  /* continuous */
    case 18: case 19: return file_save(o, v->s, id == 18);
    case 22: case 23: return file_load(o, v->s, id == 22);
    case 29: return p->tech;
    case 32: case 33: case 34: case 41: return 0;
    case 40: return 0;                                  /* no view */
    case 43:                                            /* SetPresetName: names the selected program */
        free(p->names[p->program]);
        p->names[p->program] = c16dup(v->s);
        p->used[p->program] = 1;
        return 0;
    case 47:                                            /* ClearPreset(i) */
        if (v->i >= 0 && v->i < p->nprog) {
            free(p->names[v->i]); p->names[v->i] = NULL;
            p->used[v->i] = 0;
            memcpy(p->values[v->i], kDefaults, sizeof kDefaults);
        }
        return 0;
    case 48: return v->i >= 0 && v->i < p->nprog ? p->used[v->i] : 0;
    case 49: return p->locked[p->program];
    case 50: p->locked[p->program] = v->i != 0; return 0;
    case 51: case 52: for (int i = 0; i < p->nprog; i++) p->locked[i] = id == 51; return 0;
    case 54: return 1;
    case 55: return 0;
    case 56: case 57: return 1;
    case 58: return (intptr_t)child(o, K_SourcePort, 58, (int)v->i);
    case 59: return (intptr_t)child(o, K_TargetPort, 59, (int)v->i);
    case 71: return vi(o, 72, 0);
    case 75: return vi(o, 76, p->program);
    default: return 0;
    }
}

static void program_name(Plugin* p, int i, ActionStr cb)
{
    if (i < 0 || i >= MAXPROG) return;
    if (p->names[i]) { cb(p->names[i]); return; }
    char buf[32];
    snprintf(buf, sizeof buf, "Program %d", i + 1);
    call_ascii(cb, buf);
}

int plugin_get_string(Obj* o, int id, int index, ActionStr cb)
{
    Plugin* p = P(o);
    char buf[64];
    int pi;
    if (!p || !cb) return 0;
    switch (id) {
    case 26: cb(p->path); break;
    case 27: call_ascii(cb, p->idText); break;
    case 30: call_ascii(cb, "Stand-in"); break;
    case 31: { char* s = stem(p->path); call_ascii(cb, s); free(s); break; }
    case 61: program_name(p, p->program, cb); break;
    case 62: case 77: program_name(p, index, cb); break;
    case 78: program_name(p, (int)vi(o, 76, p->program), cb); break;
    case 63: case 64: case 65: case 66:
        pi = param_index(p, index);
        if (pi < 0) { call_ascii(cb, ""); break; }
        if (id == 63) call_ascii(cb, kParamNames[pi]);
        else if (id == 64 || id == 65) call_ascii(cb, kParamLabels[pi]);
        else { snprintf(buf, sizeof buf, "%.2f", p->values[p->program][pi]); call_ascii(cb, buf); }
        break;
    case 67: case 68:
        snprintf(buf, sizeof buf, "%s %d", id == 67 ? "In" : "Out", index + 1);
        call_ascii(cb, buf);
        break;
    case 69: call_ascii(cb, "fxb"); break;
    case 70: call_ascii(cb, "fxp"); break;
    default: break;
    }
    return 0;
}

double plugin_get_double(Obj* o, int id, int index)
{
    Plugin* p = P(o);
    int i = p ? param_index(p, index) : -1;
    return id == 14 && i >= 0 ? p->values[p->program][i] : 0;
}

int plugin_get_bytes(Obj* o, int id, void (*cb)(int32_t, const void*))
{
    if (id != 20 && id != 21) return 1;
    int size;
    uint8_t* b = make_chunk(o, id == 20, &size);
    if (cb) cb(size, b);
    free(b);
    return 0;
}

int plugin_set_bytes(Obj* o, int id, int len, const void* data)
{
    if (id != 24 && id != 25) return 0;
    if (!data || len <= 0) return 1;
    return load_chunk(o, data, len, id == 24);
}

/* A program change reaching the plugin's MIDI input selects that program. */
void plugin_midi(Obj* port, const MIDIEVENT* e)
{
    Obj* o = port->parent;
    if (o && o->kind == K_PluginHost && !o->dead && (e->b1 & 0xF0) == 0xC0) select_program(o, e->b2 & 0x7F);
}
