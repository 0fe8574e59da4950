/*
 * ObvolioCore stand-in (plain stand-in for the native audio engine): object registry, the generic
 * Interop_* entry points and the per-kind dispatch of invoke ids.
 */
#include "core.h"
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <stdio.h>
#include <time.h>
#include <math.h>
#include <sys/stat.h>
#include <unistd.h>

static pthread_mutex_t g_lock;
static pthread_once_t g_once = PTHREAD_ONCE_INIT;

static void init_lock(void)
{
    pthread_mutexattr_t a;
    pthread_mutexattr_init(&a);
    pthread_mutexattr_settype(&a, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&g_lock, &a);
}

void lock(void) { pthread_once(&g_once, init_lock); pthread_mutex_lock(&g_lock); }
void unlock(void) { pthread_mutex_unlock(&g_lock); }

/* ---- UTF-16 helpers ---- */
size_t c16len(const c16* s) { size_t n = 0; if (s) while (s[n]) n++; return n; }

c16* c16dup(const c16* s)
{
    if (!s) return NULL;
    size_t n = c16len(s);
    c16* r = malloc((n + 1) * sizeof(c16));
    memcpy(r, s, (n + 1) * sizeof(c16));
    return r;
}

/* UTF-8 -> UTF-16 (BMP and surrogate pairs). */
c16* c16from(const char* s)
{
    size_t n = strlen(s);
    c16* r = malloc((n + 1) * 2 * sizeof(c16));
    size_t j = 0;
    const unsigned char* u = (const unsigned char*)s;
    for (size_t i = 0; i < n;) {
        uint32_t c = u[i];
        int len = c < 0x80 ? 1 : (c >> 5) == 6 ? 2 : (c >> 4) == 14 ? 3 : 4;
        if (len == 2) c = ((c & 0x1f) << 6) | (u[i + 1] & 0x3f);
        else if (len == 3) c = ((c & 0x0f) << 12) | ((u[i + 1] & 0x3f) << 6) | (u[i + 2] & 0x3f);
        else if (len == 4) c = ((c & 0x07) << 18) | ((u[i + 1] & 0x3f) << 12) | ((u[i + 2] & 0x3f) << 6) | (u[i + 3] & 0x3f);
        i += len;
        if (c >= 0x10000) { c -= 0x10000; r[j++] = 0xD800 + (c >> 10); r[j++] = 0xDC00 + (c & 0x3ff); }
        else r[j++] = (c16)c;
    }
    r[j] = 0;
    return r;
}

/* UTF-16 -> UTF-8, malloc'd; NULL in gives "". */
char* c16utf8(const c16* s)
{
    size_t n = c16len(s);
    char* r = malloc(n * 4 + 1);
    size_t j = 0;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) { c = 0x10000 + ((c - 0xD800) << 10) + (s[i + 1] - 0xDC00); i++; }
        if (c < 0x80) r[j++] = (char)c;
        else if (c < 0x800) { r[j++] = 0xC0 | (c >> 6); r[j++] = 0x80 | (c & 0x3f); }
        else if (c < 0x10000) { r[j++] = 0xE0 | (c >> 12); r[j++] = 0x80 | ((c >> 6) & 0x3f); r[j++] = 0x80 | (c & 0x3f); }
        else { r[j++] = 0xF0 | (c >> 18); r[j++] = 0x80 | ((c >> 12) & 0x3f); r[j++] = 0x80 | ((c >> 6) & 0x3f); r[j++] = 0x80 | (c & 0x3f); }
    }
    r[j] = 0;
    return r;
}

double now_s(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

int file_exists_c16(const c16* path)
{
    if (!path) return 0;
    char* p = c16utf8(path);
    char* gt = strchr(p, '>');          /* "file.vst3>GUID" names a class inside a file */
    if (gt) *gt = 0;
    struct stat st;
    int ok = stat(p, &st) == 0;
    free(p);
    return ok;
}

/* The whole file, malloc'd (NULL if it can't be opened); its length in *len. */
uint8_t* file_read(const c16* path, long* len)
{
    char* p = c16utf8(path);
    FILE* f = fopen(p, "rb");
    free(p);
    *len = 0;
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    uint8_t* b = malloc(n > 0 ? n : 1);
    *len = (long)fread(b, 1, n > 0 ? n : 0, f);
    fclose(f);
    return b;
}

void call_str(ActionStr cb, const c16* s) { if (cb) cb(s); }

void call_ascii(ActionStr cb, const char* s)
{
    if (!cb) return;
    c16* w = c16from(s);
    cb(w);
    free(w);
}

/* ---- registry: objects are never freed, so a stale handle is only ever a dead object ---- */
static Obj** g_objs;
static int g_nobjs, g_cobjs;

Obj* obj_new(int kind, intptr_t param)
{
    Obj* o = calloc(1, sizeof(Obj));
    o->kind = kind;
    o->param = param;
    o->childId = -1;
    lock();
    if (g_nobjs == g_cobjs) { g_cobjs = g_cobjs ? g_cobjs * 2 : 256; g_objs = realloc(g_objs, g_cobjs * sizeof(Obj*)); }
    g_objs[g_nobjs++] = o;
    unlock();
    return o;
}

Obj* obj_at(int i) { return g_objs[i]; }
int obj_count(void) { return g_nobjs; }

/* A handle is valid if it is in the registry; a live object is one not yet destroyed. */
Obj* live(void* h)
{
    if (!h) return NULL;
    for (int i = g_nobjs - 1; i >= 0; i--)
        if (g_objs[i] == h) return g_objs[i]->dead ? NULL : g_objs[i];
    return NULL;
}

Obj* engine_obj(void)
{
    for (int i = g_nobjs - 1; i >= 0; i--)
        if (g_objs[i]->kind == K_CoreEngine && !g_objs[i]->dead) return g_objs[i];
    return NULL;
}

/* ---- values ---- */
Val* val_find(Obj* o, int id, int index)
{
    if (!o) return NULL;
    for (int i = 0; i < o->nvals; i++)
        if (o->vals[i].id == id && o->vals[i].index == index) return &o->vals[i];
    return NULL;
}

Val* val_put(Obj* o, int id, int index)
{
    Val* v = val_find(o, id, index);
    if (v) return v;
    if (o->nvals == o->cvals) { o->cvals = o->cvals ? o->cvals * 2 : 8; o->vals = realloc(o->vals, o->cvals * sizeof(Val)); }
    v = &o->vals[o->nvals++];
    memset(v, 0, sizeof(*v));
    v->id = id; v->index = index;
    return v;
}

int64_t vi(Obj* o, int id, int64_t dflt) { Val* v = val_find(o, id, 0); return v && v->set ? v->i : dflt; }
double vd(Obj* o, int id, double dflt) { Val* v = val_find(o, id, 0); return v && v->set ? v->d : dflt; }
void* vp(Obj* o, int id) { Val* v = val_find(o, id, 0); return v && v->set ? v->p : NULL; }
const c16* vs(Obj* o, int id) { Val* v = val_find(o, id, 0); return v && v->set ? v->s : NULL; }
const c16* vsx(Obj* o, int id, int index) { Val* v = val_find(o, id, index); return v && v->set ? v->s : NULL; }

static void clear_val(Val* v)
{
    free(v->s); v->s = NULL;
    free(v->b); v->b = NULL; v->blen = 0;
}

/* Child objects (ports, tracks, views) are made once per (parent, id, index). */
Obj* child(Obj* parent, int kind, int id, int index)
{
    for (int i = 0; i < g_nobjs; i++) {
        Obj* c = g_objs[i];
        if (c->parent == parent && c->childId == id && c->childIndex == index && !c->dead) return c;
    }
    Obj* c = obj_new(kind, 0);
    c->parent = parent; c->childId = id; c->childIndex = index;
    return c;
}

int item_index(Obj* o, void* item)
{
    for (int i = 0; i < o->nitems; i++) if (o->items[i] == item) return i;
    return -1;
}

/* ---- per-kind dispatch ---- */
double curve_point(Obj* o, double x)
{
    double inMin = vd(o, 0, 0), inMax = vd(o, 1, 1), outMin = vd(o, 2, 0), outMax = vd(o, 3, 1);
    int kind = (int)vi(o, 4, -1);
    double amount = vd(o, 5, 0);
    double t = inMax != inMin ? (x - inMin) / (inMax - inMin) : 0;
    if (t < 0) t = 0;
    if (t > 1) t = 1;
    double k = pow(2.0, amount * 3.0);
    switch (kind) {
    case 0: t = pow(t, k); break;                       /* ExpandCompress */
    case 1: t = 1 - pow(1 - t, k); break;              /* Enhance */
    case 2: t = pow(t, 1 / k); break;                  /* InverseExpandCompress */
    case 3: t = 1 - pow(1 - t, 1 / k); break;          /* InverseEnhance */
    default: break;
    }
    return outMin + t * (outMax - outMin);
}

/* ---- tempo map: entries are copies of TimeScaleEntry (position in samples, beat in 16ths) ---- */
typedef struct { int64_t timePosition; int32_t beatNumber, num, den; double tempo; } TimeScaleEntry;

static TimeScaleEntry* tse(Obj* m, int i) { return (TimeScaleEntry*)m->items[i]; }

/* Tempo from entry i to the next (the last keeps the one before it); -1 is the tempo before the
 * first entry, running from position 0 at beat 0. */
static double map_tempo(Obj* m, int i)
{
    int n = m->nitems, sr = node_sample_rate(m);
    if (n == 0) return 120.0;
    if (i < 0) {
        TimeScaleEntry* a = tse(m, 0);
        if (a->timePosition <= 0) return map_tempo(m, 0);
        return a->beatNumber / 4.0 / ((double)a->timePosition / sr) * 60.0;
    }
    if (i >= n - 1) return n >= 2 ? map_tempo(m, n - 2) : tse(m, 0)->timePosition > 0 ? map_tempo(m, -1) : 120.0;
    TimeScaleEntry *a = tse(m, i), *b = tse(m, i + 1);
    double secs = (double)(b->timePosition - a->timePosition) / sr;
    return secs > 0 ? (b->beatNumber - a->beatNumber) / 4.0 / secs * 60.0 : 120.0;
}

/* Bars and beats (beats of the running time signature) across the map's signature changes; a
 * change takes effect at the bar line at or after its entry. */
static int map_convert(Obj* m, int value, int toBar)
{
    int num = 4, den = 4, seg16 = 0, segBeat = 0, segBar = 0;
    for (int i = 0; i < m->nitems; i++) {
        TimeScaleEntry* e = tse(m, i);
        if (e->num <= 0 || e->den <= 0) continue;                /* no signature change here */
        int beats = (e->beatNumber - seg16) * den / 16;
        int bars = beats > 0 ? (beats + num - 1) / num : 0;
        int eBeat = segBeat + bars * num, eBar = segBar + bars;
        if (toBar ? value < eBeat : value < eBar) break;
        seg16 += bars * num * 16 / den;
        segBeat = eBeat; segBar = eBar;
        num = e->num; den = e->den;
    }
    return toBar ? segBar + (value - segBeat) / num : segBeat + (value - segBar) * num;
}

static intptr_t engine_invoke(Obj* o, int id, Val* v)
{
    static int rootParallelItem;
    switch (id) {
    case 0: return 1;                                   /* WillStart */
    case 2: o->tstate = 1; o->tstart = now_s(); return 1; /* Start */
    case 3: o->tstate = 0; return 0;                    /* Stop */
    case 13: return (intptr_t)o;                        /* AsIAudioSource */
    case 16: case 17: return read_activity(o, id == 17);  /* ReadMidiIn/OutActivity */
    case 27: {                                          /* GetCoreObjectCount */
        int n = 0;
        for (int i = 0; i < obj_count(); i++) if (!obj_at(i)->dead) n++;
        return n;
    }
    case 28: return 0;                                  /* GetLockedZombieCount: nothing is kept locked */
    case 32: return (intptr_t)&rootParallelItem;
    default: return 0;
    }
}

static intptr_t player_invoke(Obj* o, int id, Val* v)
{
    if (id == 2000) {                                   /* OpenFile */
        if (!file_exists_c16(v->s)) { set_error("The file could not be found"); return 2; }
        if (o->kind == K_MidiPlayer) {                  /* its track plays from the bytes read here */
            Val* fv = val_put(o, PLAYER_FILE, 0);
            long len;
            clear_val(fv);
            fv->b = file_read(v->s, &len);
            fv->blen = (int)len;
        }
        return 0;
    }
    if (o->kind == K_AudioPlayer) {
        switch (id) {
        case 0: return (intptr_t)o;
        case 1: return 2;                              /* stereo */
        case 2: return node_sample_rate(o);
        case 3: return 19;                             /* Float32LSB */
        default: return 0;
        }
    }
    switch (id) {                                       /* MidiPlayer */
    case 0: return 1;                                   /* one track */
    case 1: return (intptr_t)child(o, K_Track, 1, (int)v->i);
    default: return 0;
    }
}

static intptr_t dispatch(Obj* o, int id, Val* v)
{
    switch (o->kind) {
    case K_CoreEngine: return engine_invoke(o, id, v);
    case K_AudioDriver:
        switch (id) {
        case 0: return 0x08;                           /* can set buffer size */
        case 4: case 5: return vi(o, 3, 256);
        case 8: return vi(o, 6, 48000);
        default: return 0;
        }
    case K_AudioBuffer: return id == 1 ? (intptr_t)o : 0;
    case K_AudioLimiter: return id == 3 ? (intptr_t)o : 0;
    case K_AudioMixer: case K_AudioPeakReader: case K_GenericMidiFilterAutomationTarget:
    case K_MidiFilterAutomationRouter: case K_MidiGate:
        if (id == 0) return (intptr_t)o;
        if (o->kind == K_MidiGate) {
            if (id == 2) o->blocked = (int)v->i;
            if (id == 3) { o->blocked = 1; if (v->p) ((ActionV)v->p)(); }   /* BlockAndNotify */
            if (id == 4) o->blocked = 0;
        }
        return 0;
    case K_AudioPlayer: case K_MidiPlayer: return player_invoke(o, id, v);
    case K_Track: return track_invoke(o, id);
    case K_ExecutionGroup:
        if (id == 2 || id == 3) {                       /* AddNode / RemoveNode */
            Obj* n = live(v->p);
            if (n) { Val* g = val_put(n, NODE_GROUP, 0); g->set = 1; g->p = id == 2 ? o : NULL; }
        }
        if (id == 0) o->tstate = 1;
        if (id == 1) { o->tstate = 0; if (v->p) ((ActionV)v->p)(); }      /* Stop: done at once */
        return 0;
    case K_ServerHost:
        return id == 0 || id == 2 || id == 3 ? 1 : 0;
    case K_ShellServer:
        return 0;                                       /* no other instance; registration succeeds */
    case K_MidiControllerHookHandler: return handler_invoke(o, id, v);
    case K_MidiFilterItem:
        return id == 1 ? (intptr_t)o : 0;
    case K_MetronomeSounds:
        if (id == 0) return (intptr_t)o;
        if (id == 8) return 2;                          /* stereo clicks */
        return 0;
    case K_Transport: return transport_invoke(o, id, v);
    case K_MetronomeSequencer: case K_MidiClockListener:
        if (id == 0) return (intptr_t)o;
        if (id == 2002 || id == 2003) transport_client_changed(o, id);
        return 0;
    case K_PluginHost: return plugin_invoke(o, id, v);
    case K_PluginView: return 0;
    case K_TempoMap: return id == 2 || id == 3 ? map_convert(o, (int)v->i, id == 2) : 0;
    case K_RecorderController: return recorder_invoke(o, id, v);
    default:
        return midi_invoke(o, id, v);
    }
}

/* Stores the argument as the last value of (id) and runs the kind's handler. */
static intptr_t invoke(void* h, int id, int t, int64_t i, double d, void* p, const c16* s)
{
    lock();
    Obj* o = live(h);
    intptr_t r = 0;
    if (o) {
        Val* v = val_put(o, id, 0);
        clear_val(v);
        v->set = 1; v->i = i; v->d = d; v->p = p;
        v->s = c16dup(s);
        Val copy = *v;
        r = dispatch(o, id, &copy);
        /* Players forward tempo and time signature to their transport's listeners. */
        if ((o->kind == K_AudioPlayer || o->kind == K_MidiPlayer) && (id == 2002 || id == 2003))
            transport_client_changed(o, id);
    }
    unlock();
    return r;
}

EXPORT void* Interop_Construct(int32_t objectId, intptr_t param)
{
    return obj_new(objectId, param);
}

EXPORT void Interop_destroy(void* h) { lock(); Obj* o = live(h); if (o) o->dead = 1; unlock(); }
EXPORT void Interop_dispose(void* h) { Interop_destroy(h); }

EXPORT intptr_t Interop_invoke(void* h, int32_t id) { return invoke(h, id, 0, 0, 0, NULL, NULL); }
EXPORT intptr_t Interop_InvokeBool(void* h, int32_t id, int32_t v) { return invoke(h, id, 'B', v != 0, v != 0, NULL, NULL); }
EXPORT intptr_t Interop_InvokeInt(void* h, int32_t id, int32_t v) { return invoke(h, id, 'I', v, v, NULL, NULL); }
EXPORT intptr_t Interop_InvokeInt64(void* h, int32_t id, int64_t v) { return invoke(h, id, 'L', v, (double)v, NULL, NULL); }
EXPORT intptr_t Interop_InvokeFloat(void* h, int32_t id, float v) { return invoke(h, id, 'F', (int64_t)v, v, NULL, NULL); }
EXPORT intptr_t Interop_InvokeDouble(void* h, int32_t id, double v) { return invoke(h, id, 'D', (int64_t)v, v, NULL, NULL); }
EXPORT intptr_t Interop_InvokeString(void* h, int32_t id, const c16* v) { return invoke(h, id, 'S', 0, 0, NULL, v); }
EXPORT intptr_t Interop_InvokeObject(void* h, int32_t id, void* v) { return invoke(h, id, 'O', (intptr_t)v, 0, v, NULL); }
EXPORT intptr_t Interop_InvokePtr(void* h, int32_t id, void* v) { return invoke(h, id, 'P', (intptr_t)v, 0, v, NULL); }
EXPORT intptr_t Interop_InvokePtrPtr(void* h, int32_t id, void* a, void* b)
{
    lock();
    intptr_t r = invoke(h, id, 'P', (intptr_t)a, 0, a, NULL);
    Obj* o = live(h);
    if (o) { Val* v = val_put(o, id, 1); v->set = 1; v->p = b; v->i = (intptr_t)b; }
    unlock();
    return r;
}

EXPORT void Interop_GetString(void* h, int32_t id, int32_t index, ActionStr cb)
{
    lock();
    Obj* o = live(h);
    if (o) {
        switch (o->kind) {
        case K_PluginHost:
            plugin_get_string(o, id, index, cb);
            break;
        case K_MidiFilterItem:
            if (id == 61 || id == 65) call_str(cb, vs(o, id - 1));   /* bank A/B controllers read back */
            break;
        case K_AudioPlayer: case K_MidiPlayer:
            if (id == 2001) {
                char buf[256];
                char* f = c16utf8(vs(o, 2000));
                snprintf(buf, sizeof buf, "%s, %d Hz", f, node_sample_rate(o));
                call_ascii(cb, buf);
                free(f);
            }
            if (o->kind == K_MidiPlayer && id == 4) call_ascii(cb, "Standard MIDI File");
            break;
        case K_Track: {
            char buf[64];
            snprintf(buf, sizeof buf, id == 1 ? "Track %d" : "Track %d of the file", o->childIndex + 1);
            if (id == 1 || id == 2) call_ascii(cb, buf);
            break;
        }
        case K_ServerHost: {
            /* the scan helper: a ready line, then one reply per path written */
            if (id != 4) break;
            const c16* path = vs(o, 2);
            if (!path) { call_ascii(cb, "ready"); break; }
            char* p = c16utf8(path);
            size_t n = strlen(p);
            while (n && (p[n - 1] == '\n' || p[n - 1] == '\r' || p[n - 1] == ' ')) p[--n] = 0;
            char* gt = strchr(p, '>');
            if (gt) *gt = 0;
            char name[256];
            const char* base = strrchr(p, '/') ? strrchr(p, '/') + 1 : p;
            const char* end = strrchr(base, '.') && strrchr(base, '.') != base ? strrchr(base, '.') : base + strlen(base);
            size_t k = 0;
            for (const char* q = base; q < end && k < sizeof name - 2; q++) {
                if (*q == '"' || *q == '\\') name[k++] = '\\';
                name[k++] = (unsigned char)*q < 0x20 ? ' ' : *q;
            }
            name[k] = 0;
            unsigned hash = 2166136261u;
            for (const char* q = base; q < end; q++) hash = (hash ^ (unsigned char)*q) * 16777619u;   /* as the plugin's id */
            char buf[1024];
            if (access(p, F_OK) != 0)
                snprintf(buf, sizeof buf, "{\"error\":\"The plugin file could not be found\"}");
            else
                snprintf(buf, sizeof buf, "{\"id\":\"%08X\",\"name\":\"%s\",\"vendor\":\"Stand-in\",\"product\":\"%s\","
                         "\"version\":\"1.0\",\"numInputs\":2,\"numOutputs\":2,\"wantsMidi\":true,\"sendsMidi\":false,"
                         "\"category\":1,\"platform\":\"x64\",\"audio64\":false}", hash, name, name);
            call_ascii(cb, buf);
            free(p);
            break;
        }
        default:
            break;
        }
    }
    unlock();
}

EXPORT float Interop_GetFloat(void* h, int32_t id, int32_t index)
{
    lock();
    Obj* o = live(h);
    float r = 0;
    if (o && o->kind == K_PluginView && (id == 5 || id == 6)) r = (float)vd(o, id - 2, id == 5 ? 400 : 300);
    unlock();
    return r;
}

EXPORT double Interop_GetDouble(void* h, int32_t id, int32_t index)
{
    lock();
    Obj* o = live(h);
    double r = 0;
    if (o && o->kind == K_PluginHost) r = plugin_get_double(o, id, index);
    if (o && o->kind == K_TempoMap && id == 1) r = map_tempo(o, index);
    unlock();
    return r;
}

EXPORT double Interop_ConvertDouble(void* h, int32_t id, double x)
{
    lock();
    Obj* o = live(h);
    double r = x;
    if (o && o->kind == K_Curve && id == 6) r = curve_point(o, x);
    unlock();
    return r;
}

EXPORT int64_t Interop_GetInt64(void* h, int32_t id, int64_t arg)
{
    lock();
    Obj* o = live(h);
    int64_t r = 0;
    if (o && o->kind == K_Transport) r = transport_get_int64(o, id, arg);
    if (o && o->kind == K_CoreEngine && id == 19 && o->tstate) {   /* audio thread calls so far */
        Obj* d = live(vp(o, 5));                                    /* this engine's driver */
        r = (int64_t)((now_s() - o->tstart) * (d ? vi(d, 6, 48000) : 48000) / (d ? vi(d, 3, 256) : 256));
    }
    unlock();
    return r;
}

EXPORT int32_t Interop_GetByteArray(void* h, int32_t id, void (*cb)(int32_t, const void*))
{
    lock();
    Obj* o = live(h);
    int r = 0;
    if (o && o->kind == K_PluginHost) r = plugin_get_bytes(o, id, cb);
    else if (o) {
        Val* v = val_find(o, id, 0);
        static const uint8_t none = 0;
        if (v && v->set) cb(v->blen, v->b ? (const void*)v->b : &none);
    }
    unlock();
    return r;
}

EXPORT int32_t Interop_SetByteArray(void* h, int32_t id, int32_t len, const void* p)
{
    lock();
    Obj* o = live(h);
    int r = 0;
    if (o) {
        Val* v = val_put(o, id, 0);
        clear_val(v);
        v->set = 1;
        v->blen = len;
        if (len > 0 && p) { v->b = malloc(len); memcpy(v->b, p, len); }
        if (o->kind == K_PluginHost) r = plugin_set_bytes(o, id, len, p);
    }
    unlock();
    return r;
}

static void items_insert(Obj* o, int pos, void* item)
{
    if (o->nitems == o->citems) { o->citems = o->citems ? o->citems * 2 : 8; o->items = realloc(o->items, o->citems * sizeof(void*)); }
    if (pos < 0 || pos > o->nitems) pos = o->nitems;
    memmove(&o->items[pos + 1], &o->items[pos], (o->nitems - pos) * sizeof(void*));
    o->items[pos] = item;
    o->nitems++;
}

/* A tempo map keeps its own copy of each entry it is given. */
static void* own_item(Obj* o, void* item)
{
    if (o->kind != K_TempoMap || !item) return item;
    void* copy = malloc(sizeof(TimeScaleEntry));
    memcpy(copy, item, sizeof(TimeScaleEntry));
    return copy;
}

EXPORT void Interop_InsertItem(void* h, int32_t pos, void* item) { lock(); Obj* o = live(h); if (o) items_insert(o, pos, own_item(o, item)); unlock(); }

EXPORT void Interop_UpdateItem(void* h, int32_t pos, void* item)
{
    lock();
    Obj* o = live(h);
    if (o && pos >= 0 && pos < o->nitems) {
        if (o->kind == K_TempoMap) free(o->items[pos]);
        o->items[pos] = own_item(o, item);
    }
    unlock();
}

EXPORT void Interop_RemoveItem(void* h, int32_t pos)
{
    lock();
    Obj* o = live(h);
    if (o && pos >= 0 && pos < o->nitems) {
        if (o->kind == K_TempoMap) free(o->items[pos]);
        memmove(&o->items[pos], &o->items[pos + 1], (o->nitems - pos - 1) * sizeof(void*));
        o->nitems--;
    }
    unlock();
}

EXPORT void Interop_MoveItem(void* h, int32_t from, int32_t to)
{
    lock();
    Obj* o = live(h);
    if (o && from >= 0 && from < o->nitems && to >= 0 && to < o->nitems) {
        void* it = o->items[from];
        memmove(&o->items[from], &o->items[from + 1], (o->nitems - from - 1) * sizeof(void*));
        o->nitems--;
        items_insert(o, to, it);
    }
    unlock();
}

EXPORT void Interop_Start(void* h, void* engine) { lock(); Obj* o = live(h); if (o) o->tstate = 1; unlock(); }
EXPORT void Interop_Stop(void* h, ActionV done) { lock(); Obj* o = live(h); if (o) o->tstate = 0; unlock(); if (done) done(); }

EXPORT intptr_t Interop_SetDebugName(void* h, const c16* name)
{
    lock();
    Obj* o = live(h);
    if (o) { free(o->debugName); o->debugName = c16dup(name); }
    unlock();
    return 0;
}

EXPORT intptr_t Interop_SetDebugFlag(void* h, int32_t flag) { return 0; }
