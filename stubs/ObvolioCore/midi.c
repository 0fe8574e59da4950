/*
 * ObvolioCore stand-in (plain stand-in for the native audio engine): MIDI. Injected events walk the
 * object graph synchronously (sources set on nodes, muxer inputs, router entries, monitor ports),
 * reaching monitors, controller hooks, recorder hooks and clock listeners. Also the blobs, the
 * controller decoder and the recorder controller with its WAV / MIDI files and MIDI auto-record.
 */
#include "core.h"
#include <stdlib.h>
#include <string.h>
#include <stdio.h>

/* ---- blobs: a reference count in front of the copied bytes ---- */
typedef struct { int32_t refs; int32_t cb; } BlobHdr;

EXPORT void* BlobAlloc(const void* data, int32_t cb)
{
    BlobHdr* h = malloc(sizeof(BlobHdr) + (cb > 0 ? cb : 0) + 16);
    h->refs = 1; h->cb = cb;
    if (cb > 0 && data) memcpy(h + 1, data, cb);
    return h + 1;
}

EXPORT void BlobRetain(void* p) { if (p) __atomic_add_fetch(&((BlobHdr*)p - 1)->refs, 1, __ATOMIC_SEQ_CST); }

EXPORT void BlobRelease(void* p)
{
    if (p && __atomic_sub_fetch(&((BlobHdr*)p - 1)->refs, 1, __ATOMIC_SEQ_CST) == 0) free((BlobHdr*)p - 1);
}

/* ---- controller decoding ---- */
enum {
    CK_Note = 1, CK_Controller = 2, CK_ProgramChange = 3, CK_PitchBend = 4, CK_ChannelPressure = 5, CK_NoteOff = 6,
    CK_NoteSwitch = 7, CK_ControllerButton = 8, CK_ControllerNonEdgeButton = 9, CK_ControllerSwitch = 10,
    CK_FineController = 11, CK_BankedProgramChange = 12, CK_RpnCoarse = 13, CK_RpnFine = 14, CK_NRpnCoarse = 15,
    CK_NRpnFine = 16, CK_MasterVolume = 17, CK_MasterBalance = 18, CK_MmcBase = 0x13, CK_SongSelect = 0x28,
    CK_ClockStart = 0x29, CK_ClockContinue = 0x2A, CK_ClockStop = 0x2B, CK_KeyAftertouch = 0x2C,
};

static void put(CtlEvent* out, int* n, int max, int kind, int ch, int ctl, int value, int range, uint32_t ts)
{
    if (*n >= max) return;
    CtlEvent e = { kind, ch, ctl, value, range, ts };
    out[(*n)++] = e;
}

/* Decodes one event into controller events, keeping MSB / RPN / bank state in st. */
int decode_event(Obj* st, const MIDIEVENT* e, CtlEvent* out, int max)
{
    int n = 0, ch = e->b1 & 0x0F, d1 = e->b2 & 0x7F, d2 = e->b3 & 0x7F;
    uint32_t ts = e->timeStamp;
    switch (e->b1 & 0xF0) {
    case 0x80: put(out, &n, max, CK_NoteOff, ch, d1, d2, 127, ts); break;
    case 0x90: put(out, &n, max, d2 ? CK_Note : CK_NoteOff, ch, d1, d2, 127, ts); break;
    case 0xB0:
        put(out, &n, max, CK_Controller, ch, d1, d2, 127, ts);
        if (d1 < 32) st->msb[ch][d1] = d2;
        else if (d1 < 64) put(out, &n, max, CK_FineController, ch, d1 - 32, (st->msb[ch][d1 - 32] << 7) | d2, 16383, ts);
        if (d1 == 0) st->bankMsb[ch] = d2;
        if (d1 == 32) st->bankLsb[ch] = d2;
        if (d1 == 101) { st->rpn[ch] = (d2 << 7) | (st->rpn[ch] & 0x7F); st->lastParam[ch] = 1; }
        if (d1 == 100) { st->rpn[ch] = (st->rpn[ch] & ~0x7F) | d2; st->lastParam[ch] = 1; }
        if (d1 == 99) { st->nrpn[ch] = (d2 << 7) | (st->nrpn[ch] & 0x7F); st->lastParam[ch] = 2; }
        if (d1 == 98) { st->nrpn[ch] = (st->nrpn[ch] & ~0x7F) | d2; st->lastParam[ch] = 2; }
        if ((d1 == 6 || d1 == 38) && st->lastParam[ch]) {
            int rpn = st->lastParam[ch] == 1, param = rpn ? st->rpn[ch] : st->nrpn[ch];
            if (d1 == 6) {
                st->dataMsb[ch] = d2;
                put(out, &n, max, rpn ? CK_RpnCoarse : CK_NRpnCoarse, ch, param, d2, 127, ts);
            } else {
                put(out, &n, max, rpn ? CK_RpnFine : CK_NRpnFine, ch, param, (st->dataMsb[ch] << 7) | d2, 16383, ts);
            }
        }
        break;
    case 0xC0:
        put(out, &n, max, CK_ProgramChange, ch, d1, d1, 127, ts);
        put(out, &n, max, CK_BankedProgramChange, ch, d1, (st->bankMsb[ch] << 14) | (st->bankLsb[ch] << 7) | d1, 2097151, ts);
        break;
    case 0xA0: put(out, &n, max, CK_KeyAftertouch, ch, d1, d2, 127, ts); break;
    case 0xD0: put(out, &n, max, CK_ChannelPressure, ch, -1, d1, 127, ts); break;
    case 0xE0: put(out, &n, max, CK_PitchBend, ch, -1, d1 | (d2 << 7), 16383, ts); break;
    case 0xF0:
        if (e->b1 == 0xF0 && e->pData && e->cbData >= 6) {
            const uint8_t* p = e->pData;
            if (p[0] == 0xF0 && p[1] == 0x7F && p[3] == 0x06 && ((p[4] >= 1 && p[4] <= 0x0B) || p[4] == 0x0F))
                put(out, &n, max, CK_MmcBase + p[4], 0, p[2], 0, 0, ts);
            if (e->cbData >= 8 && p[0] == 0xF0 && p[1] == 0x7F && p[3] == 0x04 && (p[4] == 1 || p[4] == 2))
                put(out, &n, max, p[4] == 1 ? CK_MasterVolume : CK_MasterBalance, 0, p[2], p[5] | (p[6] << 7), 16383, ts);
        }
        if (e->b1 == 0xF3) put(out, &n, max, CK_SongSelect, 0, d1, d1, 127, ts);
        if (e->b1 == 0xFA) put(out, &n, max, CK_ClockStart, 0, -1, 0, 0, ts);
        if (e->b1 == 0xFB) put(out, &n, max, CK_ClockContinue, 0, -1, 0, 0, ts);
        if (e->b1 == 0xFC) put(out, &n, max, CK_ClockStop, 0, -1, 0, 0, ts);
        break;
    }
    return n;
}

typedef void (*CtlCallback)(CtlEvent);

/* ---- direct MIDI-to-MIDI mapping of a hook handler (MidiControllerHookHandler.cs) ---- */
typedef struct {
    int32_t mappingKind, latchMode, inverted, controllerKind, channel, controller;
    float sourceMin, sourceMax, targetMin, targetMax;
    void* curve;
    int32_t outOfRangeMode, op1; float operand1; int32_t op2; float operand2;
} MAPPING;

typedef struct { MAPPING map; int hasMap; float* seq; int nseq; } Handler;

intptr_t handler_invoke(Obj* o, int id, Val* v)
{
    if (!o->ext) o->ext = calloc(1, sizeof(Handler));
    Handler* h = o->ext;
    switch (id) {
    case 0: if (v->p) { memcpy(&h->map, v->p, sizeof h->map); h->hasMap = 1; } return 0;   /* SetMapping: copied */
    case 3: h->seq = realloc(h->seq, (h->nseq + 1) * sizeof(float)); h->seq[h->nseq++] = (float)v->d; return 0;
    case 4: return vi(o, 5, 0);                                    /* GetSequenceIndex */
    default: return 0;
    }
}

static int compare(int op, float a, float b)
{
    switch (op) {
    case 1: return a != b;
    case 2: return a == b;
    case 3: return a < b;
    case 4: return a <= b;
    case 5: return a > b;
    case 6: return a >= b;
    default: return 1;
    }
}

/* The handler turns the matched controller event into its target's kind, channel, controller
 * and range, and sends it to its target as a new event. */
static void handler_deliver(Obj* hd, const CtlEvent* ce, const MIDIEVENT* orig)
{
    Handler* h = hd->ext;
    Obj* target = live(vp(hd, 2));
    if (!target) return;
    if (!h || !h->hasMap) { midi_send(target, orig); return; }
    MAPPING* m = &h->map;
    float v = (float)ce->value;
    if (!compare(m->op1, v, m->operand1) || !compare(m->op2, v, m->operand2)) return;
    int kind = m->controllerKind, wide = kind == CK_PitchBend || kind == CK_FineController;
    double out;
    if (h->nseq > 0) {                                             /* target sequence: next value per press */
        if (ce->value == 0) return;
        Val* idx = val_put(hd, 5, 0);
        int i = (int)(idx->set ? idx->i : 0) % h->nseq;
        out = h->seq[i < 0 ? 0 : i];
        idx->set = 1; idx->i = (i + 1) % h->nseq;
    } else {
        double smin = m->sourceMin, smax = m->sourceMax, tmin = m->targetMin, tmax = m->targetMax;
        if (smin == smax) { smin = 0; smax = ce->valueRange; }
        if (tmin == tmax) { tmin = 0; tmax = wide ? 16383 : 127; }
        double t = (v - smin) / (smax - smin);
        if ((t < 0 || t > 1) && m->outOfRangeMode == 0) return;    /* Discard */
        t = t < 0 ? 0 : t > 1 ? 1 : t;
        if (m->inverted) t = 1 - t;
        Obj* curve = live(m->curve);
        if (curve) t = curve_point(curve, t);
        out = tmin + t * (tmax - tmin);
    }
    int val = (int)(out + 0.5), max = wide ? 16383 : 127;
    val = val < 0 ? 0 : val > max ? max : val;
    int ch = m->channel >= 0 && m->channel < 16 ? m->channel : ce->channel & 0x0F;
    int ctl = (m->controller >= 0 ? m->controller : ce->controller) & 0x7F;
    MIDIEVENT e = { 0, 0, 0, 0, 0, NULL, orig->timeStamp };
    switch (kind) {
    case CK_Note: case CK_NoteSwitch: e.b1 = 0x90 | ch; e.b2 = ctl; e.b3 = val; break;
    case CK_NoteOff: e.b1 = 0x80 | ch; e.b2 = ctl; e.b3 = val; break;
    case CK_Controller: case CK_ControllerButton: case CK_ControllerNonEdgeButton: case CK_ControllerSwitch:
        e.b1 = 0xB0 | ch; e.b2 = ctl; e.b3 = val; break;
    case CK_FineController:
        e.b1 = 0xB0 | ch; e.b2 = ctl; e.b3 = val >> 7;
        midi_send(target, &e);                                     /* MSB, then the LSB below */
        e.b2 = (ctl + 32) & 0x7F; e.b3 = val & 0x7F; break;
    case CK_ProgramChange: e.b1 = 0xC0 | ch; e.b2 = val; break;
    case CK_ChannelPressure: e.b1 = 0xD0 | ch; e.b2 = val; break;
    case CK_PitchBend: e.b1 = 0xE0 | ch; e.b2 = val & 0x7F; e.b3 = val >> 7; break;
    default: midi_send(target, orig); return;
    }
    midi_send(target, &e);
}

/* Entry ids: see MidiControllerHookEntry.cs */
enum { E_Kind, E_Controller, E_Channel, E_SortOrder1, E_SortOrder2, E_TriggerPeriod, E_RoutingMode, E_Callback, E_Handler };

static int family(int kind)
{
    if (kind == CK_NoteSwitch) return CK_Note;
    if (kind == CK_ControllerButton || kind == CK_ControllerNonEdgeButton || kind == CK_ControllerSwitch) return CK_Controller;
    return kind;
}

static int entry_matches(Obj* en, const CtlEvent* ce)
{
    int kind = (int)vi(en, E_Kind, 0), ctl = (int)vi(en, E_Controller, -1), ch = (int)vi(en, E_Channel, -1);
    if (family(kind) != ce->kind) return 0;
    if (ch >= 0 && ch <= 15 && ch != ce->channel) return 0;
    if (kind == CK_ProgramChange) return ctl < 0 || ctl == 0x808080 || ctl == ce->value;
    if (kind == CK_BankedProgramChange) {   /* the entry names bank MSB, LSB and program in 8-bit fields */
        int v = ce->value, given = ((v >> 14) & 0x7F) << 16 | ((v >> 7) & 0x7F) << 8 | (v & 0x7F);
        return ctl < 0 || (ctl & 0x808080) || ctl == given;
    }
    return ctl < 0 || ce->controller < 0 || ctl == ce->controller;
}

static int g_stamp, g_stamps; /* one per sending: marks the objects on its current path */
static int g_depth;
static int g_engineIn, g_engineOut;

static int level(const MIDIEVENT* e) { return e->b1 >= 0xF8 ? 1 : 2; }

/* Activity since the last read: 0 none, 1 sensed (clock, active sensing), 2 data. */
int read_activity(Obj* o, int engineOut)
{
    int* a = o->kind == K_CoreEngine ? (engineOut ? &g_engineOut : &g_engineIn) : &o->activity;
    int r = *a;
    *a = 0;
    return r;
}

/* Controller hook: matching entries get the decoded event, in sort order; a suppressing entry
 * keeps the event from going further. */
static int hook_process(Obj* hook, const MIDIEVENT* e)
{
    CtlEvent ce[4];
    int n = decode_event(hook, e, ce, 4), pass = 1;
    int order[256], m = 0;
    for (int i = 0; i < hook->nitems && m < 256; i++) if (live(hook->items[i])) order[m++] = i;
    for (int a = 1; a < m; a++)                     /* stable insertion sort on (SortOrder1, SortOrder2) */
        for (int b = a; b > 0; b--) {
            Obj* x = hook->items[order[b - 1]]; Obj* y = hook->items[order[b]];
            int64_t kx = vi(x, E_SortOrder1, 0) * 1000000 + vi(x, E_SortOrder2, 0);
            int64_t ky = vi(y, E_SortOrder1, 0) * 1000000 + vi(y, E_SortOrder2, 0);
            if (kx <= ky) break;
            int t = order[b]; order[b] = order[b - 1]; order[b - 1] = t;
        }
    for (int k = 0; k < m; k++) {
        Obj* en = hook->items[order[k]];
        for (int i = 0; i < n; i++) {
            if (!entry_matches(en, &ce[i])) continue;
            CtlEvent out = ce[i];
            out.kind = (int)vi(en, E_Kind, out.kind);
            /* "any note" entries take the note number as their value */
            if ((ce[i].kind == CK_Note || ce[i].kind == CK_NoteOff) && vi(en, E_Controller, -1) < 0) out.value = out.controller;
            /* a button entry takes the press (64 and up), not the release */
            int press = !(vi(en, E_Kind, 0) == CK_ControllerButton && ce[i].value < 64);
            CtlCallback cb = (CtlCallback)vp(en, E_Callback);
            if (cb && press) cb(out);
            Obj* handler = live(vp(en, E_Handler));
            if (handler && press) handler_deliver(handler, &ce[i], e);
            int mode = (int)vi(en, E_RoutingMode, 0);
            if (mode == 2) hook->blocked = 1;        /* Blocking: held until ReleaseBlock */
            if (mode == 1 || mode >= 3) pass = 0;
            break;
        }
    }
    return pass;
}

/* ---- recording ---- */
static Obj* controller_of_recorder(Obj* r)
{
    for (int i = 0; i < obj_count(); i++) {
        Obj* c = obj_at(i);
        if (!c->dead && c->kind == K_RecorderController && item_index(c, r) >= 0) return c;
    }
    return NULL;
}

static Obj* recorder_of_hook(Obj* h)
{
    for (int i = 0; i < obj_count(); i++) {
        Obj* r = obj_at(i);
        if (!r->dead && (r->kind == K_MidiRecorder || r->kind == K_AudioRecorder) && item_index(r, h) >= 0) return r;
    }
    return NULL;
}

static void clear_take(Obj* c);

/* Auto-record: MIDI through a hook flagged AutoRecord (its id 0) starts its controller recording
 * when the controller is armed (id 1). Once the timeout (id 0, in ms) has passed with no more
 * such MIDI, the recording ends at the next call on the controller (a read of its state or
 * length) or at the next event reaching it, on that caller's thread. */
enum { AUTO_LAST = 1000, AUTO_ON = 1001 };

static void auto_expire(Obj* c)
{
    if (!c->recording || !vi(c, AUTO_ON, 0)) return;
    if (now_s() - vd(c, AUTO_LAST, 0) < vi(c, 0, 5000) / 1000.0) return;
    val_put(c, AUTO_ON, 0)->i = 0;
    c->recElapsed = now_s() - c->recStart;
    c->recording = 0;
    ActionV cb = (ActionV)vp(c, 8);
    if (cb) cb();
}

static void auto_record(Obj* hook, Obj* c, const MIDIEVENT* e)
{
    if (!c) return;
    auto_expire(c);
    if (!vi(hook, 0, 0) || !vi(c, 1, 0) || e->b1 >= 0xF8) return;
    Val* last = val_put(c, AUTO_LAST, 0);
    last->set = 1; last->d = now_s();
    if (c->recording) return;
    clear_take(c);
    c->recording = 1; c->recStart = now_s(); c->recElapsed = 0; c->recHasTake = 1;
    Val* on = val_put(c, AUTO_ON, 0);
    on->set = 1; on->i = 1;
    ActionV cb = (ActionV)vp(c, 8);
    if (cb) cb();
}

static void record_event(Obj* hook, const MIDIEVENT* e)
{
    Obj* r = recorder_of_hook(hook);
    Obj* c = r ? controller_of_recorder(r) : NULL;
    auto_record(hook, c, e);
    if (!c || !c->recording) return;
    if (hook->nrec == hook->crec) { hook->crec = hook->crec ? hook->crec * 2 : 64; hook->rec = realloc(hook->rec, hook->crec * sizeof(RecEvent)); }
    RecEvent* re = &hook->rec[hook->nrec++];
    memset(re, 0, sizeof *re);
    re->ms = (uint32_t)((now_s() - c->recStart) * 1000);
    re->bytes[0] = e->b1; re->bytes[1] = e->b2; re->bytes[2] = e->b3;
    int t = e->b1 & 0xF0;
    re->len = (t == 0xC0 || t == 0xD0 || e->b1 == 0xF3) ? 2 : e->b1 >= 0xF0 ? 1 : 3;
    if (e->b1 == 0xF0 && e->pData && e->cbData) { re->cb = e->cbData; re->data = malloc(re->cb); memcpy(re->data, e->pData, re->cb); }
}

/* ---- the graph walk ---- */
static int source_id(int kind)
{
    switch (kind) {
    case K_MidiMonitor: case K_MidiGate: case K_MidiRecorderHook: case K_TargetPort: case K_MidiBuffer:
    case K_MidiControllerHook: return 1;
    case K_MidiRouter: case K_MidiFilter: return 0;
    case K_MidiDeviceOut: return 2;
    default: return -1;
    }
}

static void forward(Obj* x, const MIDIEVENT* e)
{
    int n = obj_count();
    for (int i = 0; i < n; i++) {
        Obj* o = obj_at(i);
        if (o->dead || o == x) continue;
        int sid = source_id(o->kind);
        if ((sid >= 0 && vp(o, sid) == (void*)x) ||
            (o->kind == K_MidiMuxer && item_index(o, x) >= 0) ||
            (o->kind == K_SourcePort && o->parent == x))
            midi_receive(o, e);
    }
    if (x->kind == K_MidiRouter)
        for (int i = 0; i < x->nitems; i++) { Obj* en = live(x->items[i]); if (en) midi_receive(en, e); }
}

/* o receives e: it acts on it, then passes it (or what it made of it) downstream. */
static void receive(Obj* o, const MIDIEVENT* in)
{
    MIDIEVENT ev = *in;
    int ch = ev.b1 & 0x0F, type = ev.b1 & 0xF0, chanMsg = ev.b1 >= 0x80 && ev.b1 < 0xF0;
    switch (o->kind) {
    case K_MidiMonitor: {
        void (*cb)(MIDIEVENT) = (void (*)(MIDIEVENT))vp(o, 0);
        if (cb) cb(ev);
        break;
    }
    case K_MidiGate:
        if (o->blocked) return;
        break;
    case K_MidiRouterEntry:
        if (!vi(o, 0, 1)) return;                                   /* Enabled */
        if (ev.b1 >= 0xF8 && !vi(o, 1, 1)) return;                  /* RouteMidiClock */
        if (chanMsg && !(vi(o, 4, 0xFFFF) & (1 << ch))) return;     /* SourceChannelMask */
        if (vi(o, 18, 0) && chanMsg && type != 0x80 && type != 0x90 && type != 0xA0) return;   /* NotesOnly */
        if (chanMsg && (type == 0x80 || type == 0x90 || type == 0xA0)) {
            int lo = (int)vi(o, 6, -1), hi = (int)vi(o, 7, -1), note = ev.b2 + (int)vi(o, 8, 0);
            if ((lo >= 0 && ev.b2 < lo) || (hi >= 0 && ev.b2 > hi) || note < 0 || note > 127) return;
            ev.b2 = (uint8_t)note;
        }
        if (chanMsg && vi(o, 10, -1) >= 0) ev.b1 = (uint8_t)(type | (vi(o, 10, 0) & 0x0F));   /* TargetChannel */
        break;
    case K_MidiMuxer:
        if (chanMsg && !(vi(o, 3, 0xFFFF) & (1 << ch))) return;     /* ChannelMask */
        break;
    case K_MidiControllerHook:
        if (!hook_process(o, &ev)) return;
        break;
    case K_MidiRecorderHook:
        record_event(o, &ev);
        break;
    case K_MidiClockListener:
        if (ev.b1 >= 0xF8) {
            transport_clock(o, ev.b1);
            Obj* gen = live(vp(o, 2));                              /* PassthroughDevice */
            if (gen && vi(gen, 1, 0))                               /* its PassThrough */
                for (int i = 0; i < gen->nitems; i++) midi_receive(live(gen->items[i]), &ev);
        }
        return;
    case K_TargetPort:
        plugin_midi(o, &ev);
        break;
    case K_MidiDeviceOut:
        if (g_engineOut < level(&ev)) g_engineOut = level(&ev);
        break;
    default:
        break;
    }
    if (o->activity < level(&ev)) o->activity = level(&ev);
    g_depth++;
    forward(o, &ev);
    g_depth--;
}

/* An object on the current path is not entered again: that would be a loop. */
void midi_receive(Obj* o, const MIDIEVENT* in)
{
    if (!o || o->dead || g_depth > 32 || o->stamp == g_stamp) return;
    int prev = o->stamp;
    o->stamp = g_stamp;
    receive(o, in);
    o->stamp = prev;
}

void midi_deliver(Obj* from, const MIDIEVENT* e)
{
    g_depth++;
    forward(from, e);
    g_depth--;
}

/* Sends e into target as one new sending. */
void midi_send(Obj* target, const MIDIEVENT* e)
{
    lock();
    int saved = g_stamp;
    g_stamp = ++g_stamps;
    midi_receive(target, e);
    g_stamp = saved;
    unlock();
}

/* target: an interface handle (muxer, device out, plugin input port...), or NULL for the injector's
 * own output. A device input's clock messages also go to its clock target. */
EXPORT void InjectMidi(void* injector, void* target, int32_t blocking, MIDIEVENT* e)
{
    lock();
    int saved = g_stamp;         /* a monitor may inject again from its callback */
    g_stamp = ++g_stamps;
    Obj* inj = live(injector);
    Obj* t = live(target);
    if (t) midi_receive(t, e);
    else if (inj && !vi(inj, 5, 0)) {
        if (g_engineIn < level(e)) g_engineIn = level(e);
        midi_deliver(inj, e);
        if (e->b1 >= 0xF8)
            for (int i = 0; i < obj_count(); i++) {
                Obj* d = obj_at(i);
                if (!d->dead && d->kind == K_MidiDeviceIn && vp(d, 3) == injector) midi_receive(live(vp(d, 1)), e);
            }
    }
    g_stamp = saved;
    unlock();
    BlobRelease(e->pData);
}

EXPORT void InjectCallback(void* injector, uint32_t timestamp, int32_t blocking, ActionV cb)
{
    if (cb) cb();
}

/* ---- invoke ids of the MIDI kinds ---- */
intptr_t midi_invoke(Obj* o, int id, Val* v)
{
    switch (o->kind) {
    case K_MidiInjector:
        if (id == 0) return (intptr_t)o;
        return id == 7 ? 1 : 0;                                     /* nothing is ever queued */
    case K_MidiMonitor: return id == 2 ? (intptr_t)o : 0;
    case K_MidiRouter: return id == 2 ? (intptr_t)child(o, K_SourcePort, 2, 0) : id == 1 ? read_activity(o, 0) : 0;
    case K_MidiRouterEntry:
        if (id == 2 && v->p) ((ActionV)v->p)();                     /* BlockAndNotify */
        if (id == 14 || id == 15) return read_activity(o, 0);
        return id == 9 ? (intptr_t)o : 0;
    case K_MidiMuxer: return id == 0 || id == 1 ? (intptr_t)o : id == 2 ? read_activity(o, 0) : 0;
    case K_MidiDeviceOut: return id >= 3 && id <= 5 ? (intptr_t)o : 0;
    case K_MidiFilter:
        if (id == 1) return (intptr_t)o;
        if (id >= 2 && id <= 4) return (intptr_t)child(o, K_SourcePort, id, 0);
        return id == 8 || id == 9 ? read_activity(o, 0) : 0;
    case K_SourcePort: case K_TargetPort: return id == 0 ? (intptr_t)o : 0;
    case K_MidiRecorderHook: return id == 3 ? (intptr_t)o : 0;
    case K_MidiBuffer: return id == 0 ? (intptr_t)o : 0;
    case K_MidiControllerHook:
        if (id == 2) o->blocked = 0;                                /* ReleaseBlock */
        return id == 0 ? (intptr_t)o : 0;
    case K_MidiClockGenerator: return 0;
    case K_MidiControllerDecoder: {
        if (id == 1 && v->p) {                                      /* Decode(MIDIEVENT*) */
            CtlEvent ce[4];
            int n = decode_event(o, (const MIDIEVENT*)v->p, ce, 4);
            CtlCallback cb = (CtlCallback)vp(o, 0);
            for (int i = 0; cb && i < n; i++) cb(ce[i]);
        }
        return 0;
    }
    default: return 0;
    }
}

/* ---- recorder controller ---- */
static int sample_bits(int fmt) { return fmt == 17 ? 24 : fmt == 18 || fmt == 19 ? 32 : 16; }

static void le16(FILE* f, unsigned v) { fputc(v & 0xFF, f); fputc((v >> 8) & 0xFF, f); }
static void le32(FILE* f, uint32_t v) { le16(f, v & 0xFFFF); le16(f, v >> 16); }
static void be16(FILE* f, unsigned v) { fputc((v >> 8) & 0xFF, f); fputc(v & 0xFF, f); }
static void be32(FILE* f, uint32_t v) { be16(f, v >> 16); be16(f, v & 0xFFFF); }

static int write_wav(const char* path, Obj* c, Obj* rec, int64_t frames)
{
    FILE* f = fopen(path, "wb");
    if (!f) return 1;
    int channels = 2 * rec->nitems, fmt = (int)vi(rec, 0, 16), bits = sample_bits(fmt), sr = node_sample_rate(c);
    int block = channels * bits / 8;
    uint32_t data = (uint32_t)(frames * block);
    fwrite("RIFF", 1, 4, f); le32(f, 36 + data); fwrite("WAVEfmt ", 1, 8, f);
    le32(f, 16); le16(f, fmt == 19 ? 3 : 1); le16(f, channels); le32(f, sr); le32(f, sr * block); le16(f, block); le16(f, bits);
    fwrite("data", 1, 4, f); le32(f, data);
    static const uint8_t zero[4096];
    for (uint32_t left = data; left > 0;) { uint32_t k = left < sizeof zero ? left : sizeof zero; fwrite(zero, 1, k, f); left -= k; }
    return fclose(f) != 0;
}

static void vlq(uint8_t* buf, int* n, uint32_t v)
{
    uint8_t tmp[5]; int k = 0;
    tmp[k++] = v & 0x7F;
    while (v >>= 7) tmp[k++] = 0x80 | (v & 0x7F);
    while (k) buf[(*n)++] = tmp[--k];
}

static int write_mid(const char* path, Obj* rec, double tempo)
{
    FILE* f = fopen(path, "wb");
    if (!f) return 1;
    const int ppq = 480;
    fwrite("MThd", 1, 4, f); be32(f, 6); be16(f, 1); be16(f, 1 + rec->nitems); be16(f, ppq);
    uint32_t uspq = (uint32_t)(60000000.0 / tempo);
    uint8_t t0[] = { 0, 0xFF, 0x51, 3, uspq >> 16, uspq >> 8, uspq, 0, 0xFF, 0x2F, 0 };
    fwrite("MTrk", 1, 4, f); be32(f, sizeof t0); fwrite(t0, 1, sizeof t0, f);
    for (int h = 0; h < rec->nitems; h++) {
        Obj* hook = live(rec->items[h]);
        int cap = 64 + (hook ? hook->nrec * 16 : 0), n = 0;
        if (hook) for (int i = 0; i < hook->nrec; i++) cap += hook->rec[i].cb;
        uint8_t* buf = malloc(cap + 256);
        char* name = hook && vs(hook, 2) ? c16utf8(vs(hook, 2)) : strdup("");
        int nl = (int)strlen(name) > 200 ? 200 : (int)strlen(name);
        buf[n++] = 0; buf[n++] = 0xFF; buf[n++] = 0x03; vlq(buf, &n, nl); memcpy(buf + n, name, nl); n += nl;
        free(name);
        uint32_t lastTick = 0;
        for (int i = 0; hook && i < hook->nrec; i++) {
            RecEvent* re = &hook->rec[i];
            if (re->bytes[0] >= 0xF1) continue;             /* realtime / system common are not stored */
            uint32_t tick = (uint32_t)(re->ms / 1000.0 * tempo / 60.0 * ppq);
            vlq(buf, &n, tick - lastTick);
            lastTick = tick;
            if (re->bytes[0] == 0xF0) {
                if (!re->data || re->cb < 1) { buf[n++] = 0xF0; vlq(buf, &n, 1); buf[n++] = 0xF7; continue; }
                buf[n++] = 0xF0; vlq(buf, &n, re->cb - 1); memcpy(buf + n, re->data + 1, re->cb - 1); n += re->cb - 1;
            } else {
                memcpy(buf + n, re->bytes, re->len); n += re->len;
            }
        }
        buf[n++] = 0; buf[n++] = 0xFF; buf[n++] = 0x2F; buf[n++] = 0;
        fwrite("MTrk", 1, 4, f); be32(f, n); fwrite(buf, 1, n, f);
        free(buf);
    }
    return fclose(f) != 0;
}

static double rec_elapsed(Obj* c) { return c->recording ? now_s() - c->recStart : c->recElapsed; }

static void clear_take(Obj* c)
{
    for (int i = 0; i < c->nitems; i++) {
        Obj* r = live(c->items[i]);
        for (int j = 0; r && j < r->nitems; j++) {
            Obj* h = live(r->items[j]);
            if (!h) continue;
            for (int k = 0; k < h->nrec; k++) free(h->rec[k].data);
            h->nrec = 0;
        }
    }
}

/* Ids: see RecorderController.cs */
intptr_t recorder_invoke(Obj* c, int id, Val* v)
{
    auto_expire(c);
    ActionV cb = (ActionV)vp(c, 8);
    switch (id) {
    case 2:                                                         /* StartRecording */
        if (c->recording) return 0;
        clear_take(c);
        c->recording = 1; c->recStart = now_s(); c->recElapsed = 0; c->recHasTake = 1;
        if (cb) cb();
        return 0;
    case 3:                                                         /* StopRecording */
        if (!c->recording) return 0;
        c->recElapsed = now_s() - c->recStart;
        c->recording = 0;
        if (cb) cb();
        return 0;
    case 4: {                                                       /* SaveRecording(base name) */
        if (!v->s) return 1;
        char* base = c16utf8(v->s);
        size_t bl = strlen(base);
        char* path = malloc(bl + 8);
        int err = 0;
        int64_t frames = (int64_t)(rec_elapsed(c) * node_sample_rate(c));
        for (int i = 0; i < c->nitems; i++) {
            Obj* r = live(c->items[i]);
            if (!r || r->nitems == 0) continue;
            if (r->kind == K_AudioRecorder) { sprintf(path, "%s.wav", base); err |= write_wav(path, c, r, frames); }
            if (r->kind == K_MidiRecorder) { sprintf(path, "%s.mid", base); err |= write_mid(path, r, 120.0); }
        }
        if (err) set_error("Failed to write the recording");
        free(path); free(base);
        return err;
    }
    case 5:                                                         /* DiscardRecording */
        clear_take(c);
        c->recHasTake = 0; c->recElapsed = 0;
        return 0;
    case 6: return (intptr_t)(rec_elapsed(c) * node_sample_rate(c) / node_buffer_size(c));   /* GetRecordedCycles */
    case 7: return c->recording;                                   /* GetIsRecording */
    default: return 0;
    }
}

/* ---- MIDI file player: its one track is the whole file (every MTrk chunk), timed at the transport's tempo ---- */
static uint32_t read_vlq(const uint8_t* b, long* q, long end)
{
    uint32_t v = 0;
    while (*q < end) { uint8_t c = b[(*q)++]; v = v << 7 | (c & 0x7F); if (!(c & 0x80)) break; }
    return v;
}

/* Counts the channel events of the track's file that fall in [from, to) samples, sending them when send is set. */
static int file_events(Obj* track, int64_t from, int64_t to, int sr, double tempo, int send)
{
    Val* fv = track->parent ? val_find(track->parent, PLAYER_FILE, 0) : NULL;
    if (!fv || !fv->b) return 0;
    const uint8_t* b = fv->b;
    long len = fv->blen;
    int n = 0, ppq = len >= 14 ? b[12] << 8 | b[13] : 0;
    if (ppq <= 0 || ppq >= 0x8000) ppq = 480;
    for (long p = len >= 14 && memcmp(b, "MThd", 4) == 0 ? 8 + (long)(b[4] << 24 | b[5] << 16 | b[6] << 8 | b[7]) : len; p + 8 <= len;) {
        long end = p + 8 + (long)((uint32_t)b[p + 4] << 24 | b[p + 5] << 16 | b[p + 6] << 8 | b[p + 7]), q = p + 8;
        if (end > len || end < q) end = len;
        uint64_t tick = 0;
        uint8_t status = 0;
        while (memcmp(b + p, "MTrk", 4) == 0 && q < end) {
            tick += read_vlq(b, &q, end);
            if (q >= end) break;
            uint8_t s = b[q] < 0x80 ? status : b[q++];
            if (s == 0xFF || s == 0xF0 || s == 0xF7) {              /* meta and sysex: skipped */
                if (s == 0xFF) q++;
                uint32_t k = read_vlq(b, &q, end);
                q += k;
                status = 0;
                continue;
            }
            if (s < 0x80 || s > 0xEF) break;
            status = s;
            int nb = (s & 0xE0) == 0xC0 ? 1 : 2;                    /* program change, channel pressure */
            if (q + nb > end) break;
            int64_t at = (int64_t)(tick * 60.0 * sr / (ppq * tempo));
            if (at >= from && at < to) {
                n++;
                MIDIEVENT e = { s, b[q], nb > 1 ? b[q + 1] : 0, 0, 0, NULL, 0 };
                if (send) midi_send(track, &e);
            }
            q += nb;
        }
        p = end;
    }
    return n;
}

intptr_t track_invoke(Obj* o, int id)
{
    if (id == 0) return (intptr_t)o;                                /* AsIMidiSource */
    if (id == 3) return file_events(o, 0, INT64_MAX, 48000, 120.0, 0) > 0;   /* GetShouldRoute: it holds events */
    return 0;
}

/* The player's transport moved from 'from' to 'to' (samples): its tracks send the events in between. */
void player_midi(Obj* player, int64_t from, int64_t to, int sr, double tempo)
{
    for (int i = 0; i < obj_count(); i++) {
        Obj* t = obj_at(i);
        if (!t->dead && t->kind == K_Track && t->parent == player) file_events(t, from, to, sr, tempo, 1);
    }
}
