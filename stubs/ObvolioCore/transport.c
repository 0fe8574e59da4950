/*
 * ObvolioCore stand-in (plain stand-in for the native audio engine): the transport. It runs on the
 * wall clock: while playing, its position (in samples at the driver's sample rate) grows with the
 * time elapsed since play; tempo and time signature come from its client or its own setters.
 */
#include "core.h"
#include <math.h>
#include <stdlib.h>

enum {
    T_AsITransport = 0, T_SetClient = 1, T_Play = 2, T_Pause = 3, T_Stop = 4, T_GetState = 5, T_GetTimeInfo = 6,
    T_SetPosition = 7, T_GetPosition = 8, T_SetPlayMode = 9, T_GetPlayMode = 10, T_SetOnStateChanged = 11,
    T_SetOnTimeScaleChanged = 12, T_SetOnEndOfTrack = 13, T_RegisterTrigger = 14, T_RevokeTrigger = 15,
    T_PositionToMicros = 16, T_MicrosToPosition = 17, T_SetTempo = 18, T_SetTimeSignature = 19, T_SetSlaveMode = 20,
};

/* Client ids shared by Player, MetronomeSequencer and MidiClockListener. */
#define C_SetTempo 2002
#define C_SetTimeSignature 2003

/* Enums.cs TimeInfoFlags */
#define TI_Playing 0x2
#define TI_PpqValid 0x200
#define TI_TempoValid 0x400
#define TI_BarsValid 0x800
#define TI_TimeSigValid 0x2000
#define TI_BarNumberValid 0x100000
#define TI_NativePositionValid 0x200000

static void scale_changed(Obj* t, int sig);

static Obj* client_of(Obj* t) { return live(vp(t, T_SetClient)); }

static double tempo_of(Obj* t)
{
    Obj* c = client_of(t);
    Val* v = c ? val_find(c, C_SetTempo, 0) : NULL;
    if (v && v->set && v->d > 0) return v->d;
    return vd(t, T_SetTempo, 120.0);
}

static void timesig_of(Obj* t, int* num, int* den)
{
    Obj* c = client_of(t);
    Val* v = c ? val_find(c, C_SetTimeSignature, 0) : NULL;
    int64_t ts = v && v->set ? v->i : vi(t, T_SetTimeSignature, (4 << 16) | 4);
    *num = (int)(ts >> 16) & 0xFFFF;
    *den = (int)(ts & 0xFFFF);
    if (*num <= 0) *num = 4;
    if (*den <= 0) *den = 4;
}

/* Speed of each TransportPlayMode: normal, then fast forward / rewind at two speeds. */
static int mode_speed(int mode)
{
    static const int speeds[] = { 1, 2, -2, 8, -8, 2, -2, 8, -8 };
    return mode >= 0 && mode < 9 ? speeds[mode] : 1;
}

static int64_t position(Obj* t)
{
    if (t->tstate != 1) return t->tbase;
    int64_t p = t->tbase + (int64_t)((now_s() - t->tstart) * node_sample_rate(t) * mode_speed(t->speed));
    return p < 0 ? 0 : p;
}

static void rebase(Obj* t)
{
    t->tbase = position(t);
    t->tstart = now_s();
}

static Obj* master_transport(void)
{
    Obj* e = engine_obj();
    Obj* g = e ? live(vp(e, 9)) : NULL;
    return g ? live(vp(g, 0)) : NULL;
}

static void call_cb(Obj* o, int id)
{
    ActionV cb = (ActionV)vp(o, id);
    if (cb) cb();
}

/* Triggers are checked whenever the position is read: each fires when the position crosses it. */
static void check_triggers(Obj* t, int64_t pos)
{
    int64_t last = t->lastPos;
    for (int i = 0; i < t->nitems; i++) {
        Obj* tr = live(t->items[i]);
        if (!tr || !vi(tr, 4, 1)) continue;
        ActionInt h = (ActionInt)vp(tr, 0);
        int64_t p = vi(tr, 1, 0), e = vi(tr, 2, p);
        int kind = (int)vi(tr, 3, 0);
        if (!h) continue;
        if (kind == 0 || kind == 1) {                          /* Position / CrossPosition */
            if (last < p && pos >= p) h(1);
        } else if (kind == 3) {                                /* BeforeAfter */
            if ((last < p) != (pos < p)) h(pos >= p ? 1 : 0);
        } else {                                               /* Range / Section */
            int was = last >= p && last < e, is = pos >= p && pos < e;
            if (was != is) h(is);
        }
    }
    Obj* c = client_of(t);                                     /* a MIDI player sends the events passed */
    if (c && c->kind == K_MidiPlayer && t->tstate == 1) player_midi(c, pos < last ? 0 : last, pos, node_sample_rate(t), tempo_of(t));
    t->lastPos = pos;
}

static void set_state(Obj* t, int state)
{
    if (t->tstate == state) return;
    if (state == 1) t->tstart = now_s();
    else t->tbase = position(t);
    if (state == 0) t->tbase = 0;
    t->tstate = state;
    call_cb(t, T_SetOnStateChanged);
    /* Clock generators attached to this transport send start/stop to their targets. */
    for (int i = 0; i < obj_count(); i++) {
        Obj* g = obj_at(i);
        if (g->dead || g->kind != K_MidiClockGenerator || vp(g, 0) != (void*)t || vi(g, 1, 0)) continue;
        MIDIEVENT e = { state == 1 ? 0xFA : 0xFC, 0, 0, 0, 0, NULL, 0 };
        for (int j = 0; j < g->nitems; j++) {
            Obj* target = live(g->items[j]);
            if (target) midi_send(target, &e);
        }
    }
}

static void fill_timeinfo(Obj* t, TimeInfo* ti)
{
    int sr = node_sample_rate(t), num, den;
    double tempo = tempo_of(t);
    timesig_of(t, &num, &den);
    int64_t pos = position(t);
    check_triggers(t, pos);
    ti->flags = TI_PpqValid | TI_TempoValid | TI_BarsValid | TI_TimeSigValid | TI_BarNumberValid | TI_NativePositionValid
                | (t->tstate == 1 ? TI_Playing : 0);
    ti->samplePos = pos;
    ti->ppqPos = (double)pos / sr * tempo / 60.0;
    double qpb = num * 4.0 / den;
    int bar = (int)floor(ti->ppqPos / qpb + 1e-9);
    ti->barStartPos = bar * qpb;
    ti->ppqPosNext = ti->barStartPos + qpb;
    ti->tempo = tempo;
    ti->cycleStartPos = ti->cycleEndPos = 0;
    ti->playbackSpeed = mode_speed(t->speed);
    ti->timeSigNumerator = num;
    ti->timeSigDenominator = den;
    ti->barNumber = bar;                /* bars and beats count from 0 */
    ti->playRangeStart = ti->playRangeEnd = 0;
    Obj* c = client_of(t);
    if (c) { ti->playRangeStart = vi(c, 2005, 0); ti->playRangeEnd = vi(c, 2006, 0); }
    ti->nativePosition = pos;
    ti->nativeLength = 0;
    ti->loopIteration = 0;
}

intptr_t transport_invoke(Obj* t, int id, Val* v)
{
    switch (id) {
    case T_AsITransport: return (intptr_t)t;
    case T_Play: set_state(t, 1); return 0;
    case T_Pause: set_state(t, t->tstate == 1 ? 2 : t->tstate); return 0;
    case T_Stop: set_state(t, 0); return 0;
    case T_GetState: return t->tstate;
    case T_GetTimeInfo: if (v->p) fill_timeinfo(t, (TimeInfo*)v->p); return 0;
    case T_SetPosition: t->tbase = t->lastPos = v->i < 0 ? 0 : v->i; t->tstart = now_s(); return 0;
    case T_SetPlayMode: rebase(t); t->speed = (int)v->i; return 0;   /* t->speed: the mode running */
    case T_GetPlayMode: return vi(t, T_SetPlayMode, 0);
    case T_RegisterTrigger: {
        int i = item_index(t, v->p);
        if (i < 0 && v->p) { Interop_InsertItem(t, t->nitems, v->p); }
        return 0;
    }
    case T_RevokeTrigger: {
        int i = item_index(t, v->p);
        if (i >= 0) Interop_RemoveItem(t, i);
        return 0;
    }
    case T_SetTempo: case T_SetTimeSignature:
        scale_changed(t, id == T_SetTimeSignature);
        return 0;
    default: return 0;
    }
}

int64_t transport_get_int64(Obj* t, int id, int64_t arg)
{
    int sr = node_sample_rate(t);
    switch (id) {
    case T_GetPosition: { int64_t p = position(t); return p; }
    case T_PositionToMicros: return (int64_t)((double)arg * 1e6 / sr);
    case T_MicrosToPosition: return (int64_t)((double)arg * sr / 1e6);
    default: return 0;
    }
}


/* The time scale of t changed: its listeners hear of it, and the engine too when t is the master. */
static void scale_changed(Obj* t, int sig)
{
    call_cb(t, T_SetOnTimeScaleChanged);
    Obj* e = engine_obj();
    if (e && t == master_transport()) call_cb(e, sig ? 30 : 29);
}

/* A client's tempo (2002) or time signature (2003) changed: so did its transports' time scale. */
void transport_client_changed(Obj* client, int id)
{
    for (int i = 0; i < obj_count(); i++) {
        Obj* t = obj_at(i);
        if (!t->dead && t->kind == K_Transport && client_of(t) == client) scale_changed(t, id == C_SetTimeSignature);
    }
}

/* MIDI clock reaching a listener drives its transport: start/continue/stop and the tempo. */
void transport_clock(Obj* l, uint8_t status)
{
    for (int i = 0; i < obj_count(); i++) {
        Obj* t = obj_at(i);
        if (t->dead || t->kind != K_Transport || client_of(t) != l) continue;
        if (status == 0xFA) { t->tbase = 0; set_state(t, 1); }
        if (status == 0xFB) set_state(t, 1);
        if (status == 0xFC) set_state(t, 2);
    }
    if (status == 0xFA || status == 0xFC) { l->clocks = 0; return; }
    if (status != 0xF8) return;
    double now = now_s();
    if (l->clocks == 0) l->lastClock = now;
    if (++l->clocks > 24) {                 /* 24 clocks per quarter note */
        double tempo = 60.0 / (now - l->lastClock);
        l->clocks = 1;
        l->lastClock = now;
        Val* v = val_put(l, C_SetTempo, 0);
        if (!v->set || fabs(v->d - tempo) > 0.05) {
            v->set = 1; v->d = tempo; v->i = (int64_t)tempo;
            transport_client_changed(l, C_SetTempo);
        }
    }
}

EXPORT MusicalPosition ConvertPositionToMusicalPosition(void* h, int64_t pos)
{
    MusicalPosition mp = { 0, 0 };
    lock();
    Obj* t = live(h);
    if (t) {
        int num, den;
        timesig_of(t, &num, &den);
        double ppq = (double)pos / node_sample_rate(t) * tempo_of(t) / 60.0;
        double qpb = num * 4.0 / den;
        int bar = (int)floor(ppq / qpb + 1e-9);
        mp.barNumber = bar;
        mp.beat = (ppq - bar * qpb) * den / 4.0;
    }
    unlock();
    return mp;
}

EXPORT int64_t ConvertMusicalPositionToPosition(void* h, MusicalPosition* mp)
{
    int64_t r = 0;
    lock();
    Obj* t = live(h);
    if (t && mp) {
        int num, den;
        timesig_of(t, &num, &den);
        double ppq = mp->barNumber * (num * 4.0 / den) + mp->beat * 4.0 / den;
        r = (int64_t)(ppq * 60.0 / tempo_of(t) * node_sample_rate(t));
    }
    unlock();
    return r;
}

/* The time signature entry layout is not known to the callers here; there are no entries. */
EXPORT uint8_t GetTransportTimeSignatureEntry(void* h, int32_t index, void* out) { return 0; }
