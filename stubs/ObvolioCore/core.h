/*
 * ObvolioCore stand-in: a plain stand-in for the native audio engine, written from the managed
 * callers in Obvolio.Core (see ../../README.md "Stand-ins"). No real audio or MIDI device: one
 * stand-in driver, one stand-in MIDI device, a stand-in plugin. Objects keep what is set on them,
 * the transport runs on the wall clock, injected MIDI walks the object graph.
 */
#ifndef OBVOLIO_CORE_H
#define OBVOLIO_CORE_H

#include <stdint.h>
#include <stddef.h>

#define EXPORT __attribute__((visibility("default")))

typedef uint16_t c16;
typedef void (*ActionStr)(const c16*);
typedef void (*ActionV)(void);
typedef void (*ActionInt)(int32_t);

/* Object kinds: 0..46 are the managed ObjectID values, the rest are made by other calls. */
enum {
    K_CoreEngine = 0, K_AudioLimiter, K_AudioBuffer, K_AudioMixer, K_AudioMixerChannel, K_AudioMixerEntry,
    K_AudioPeakReader, K_AudioRecorder, K_AudioSubDriver, K_MidiFilter, K_MidiFilterItem, K_MidiMonitor,
    K_MidiInjector, K_MidiRouter, K_MidiRouterEntry, K_MidiDeviceIn, K_MidiDeviceOut, K_MidiRecorder,
    K_MidiRecorderHook, K_MetronomeSequencer, K_MetronomeSounds, K_MidiClockListener, K_MidiClockGenerator,
    K_MidiControllerHook, K_MidiControllerHookEntry, K_MidiControllerHookHandler, K_AudioPlayer, K_MidiPlayer,
    K_BufferSyncTestDriver, K_ShellServer, K_MidiBuffer, K_MidiMuxer, K_ServerHost, K_MediaContentRenderer,
    K_RecorderController, K_AudioRecorderHook, K_MidiGate, K_ExecutionGroup, K_Transport, K_TransportGroup,
    K_Curve, K_SysexPattern, K_TempoMap, K_GenericMidiFilterAutomationTarget, K_MidiFilterAutomationRouter,
    K_TransportTrigger, K_MidiControllerDecoder,
    K_AudioDriver = 100, K_PluginHost, K_SourcePort, K_TargetPort, K_Track, K_PluginView
};

#pragma pack(push, 1)
typedef struct { uint8_t b1, b2, b3, b4; uint32_t cbData; void* pData; uint32_t timeStamp; } MIDIEVENT;
#pragma pack(pop)

typedef struct {
    int32_t flags; int64_t samplePos; double ppqPos, ppqPosNext, tempo, barStartPos, cycleStartPos, cycleEndPos,
    playbackSpeed; int32_t timeSigNumerator, timeSigDenominator, barNumber; int64_t playRangeStart, playRangeEnd,
    nativePosition, nativeLength; int32_t loopIteration;
} TimeInfo;

typedef struct { int32_t barNumber; double beat; } MusicalPosition;

/* Decoded controller event; same layout as the managed MidiControllerEvent. */
typedef struct { int32_t kind, channel, controller, value, valueRange; uint32_t timeStampMS; } CtlEvent;

/* Last value set per invoke id (and index, for indexed setters). */
typedef struct {
    int id, index, set;
    int64_t i; double d; void* p; c16* s; uint8_t* b; int blen;
} Val;

typedef struct RecEvent { uint32_t ms; uint8_t bytes[4]; int len; uint8_t* data; int cb; } RecEvent;

typedef struct Obj {
    int kind; intptr_t param; struct Obj* parent; int dead; int childId, childIndex;
    Val* vals; int nvals, cvals;
    void** items; int nitems, citems;
    c16* debugName;
    /* transport */
    int tstate; int64_t tbase, lastPos; double tstart; int speed;
    /* recorder controller / midi recorder hook */
    int recording; double recStart, recElapsed; int recHasTake;
    RecEvent* rec; int nrec, crec;
    void* ext;          /* kind-specific state (plugin) */
    /* controller decoder state per channel */
    int msb[16][32]; int rpn[16], nrpn[16], lastParam[16], dataMsb[16], bankMsb[16], bankLsb[16];
    /* midi clock listener */
    double lastClock; int clocks;
    int blocked, activity, stamp;
} Obj;

/* core.c */
void lock(void);
void unlock(void);
Obj* obj_new(int kind, intptr_t param);
Obj* live(void* h);
Obj* obj_at(int i);
int obj_count(void);
Val* val_find(Obj* o, int id, int index);
Val* val_put(Obj* o, int id, int index);
int64_t vi(Obj* o, int id, int64_t dflt);
double vd(Obj* o, int id, double dflt);
void* vp(Obj* o, int id);
const c16* vs(Obj* o, int id);
const c16* vsx(Obj* o, int id, int index);
Obj* child(Obj* parent, int kind, int id, int index);
int item_index(Obj* o, void* item);
void call_str(ActionStr cb, const c16* s);
void call_ascii(ActionStr cb, const char* s);
Obj* engine_obj(void);

/* util */
c16* c16dup(const c16* s);
size_t c16len(const c16* s);
c16* c16from(const char* s);
char* c16utf8(const c16* s);
double now_s(void);
int file_exists_c16(const c16* path);
uint8_t* file_read(const c16* path, long* len);

/* system.c */
int engine_sample_rate(void);
int engine_buffer_size(void);
int node_sample_rate(Obj* o);
int node_buffer_size(Obj* o);
#define NODE_GROUP (-100)       /* value id where a node keeps the execution group it is in */
#define PLAYER_FILE (-101)      /* value id where a MIDI player keeps the bytes of the file it opened */
void set_error(const char* msg);

/* transport.c */
intptr_t transport_invoke(Obj* o, int id, Val* v);
int64_t transport_get_int64(Obj* o, int id, int64_t arg);
void transport_client_changed(Obj* client, int id);
void transport_clock(Obj* listener, uint8_t status);

/* plugin.c */
intptr_t plugin_invoke(Obj* o, int id, Val* v);
int plugin_get_string(Obj* o, int id, int index, ActionStr cb);
double plugin_get_double(Obj* o, int id, int index);
int plugin_get_bytes(Obj* o, int id, void (*cb)(int32_t, const void*));
int plugin_set_bytes(Obj* o, int id, int len, const void* p);
void plugin_midi(Obj* port, const MIDIEVENT* e);

/* exports used inside */
void Interop_InsertItem(void* h, int32_t pos, void* item);
void Interop_RemoveItem(void* h, int32_t pos);

/* midi.c */
intptr_t midi_invoke(Obj* o, int id, Val* v);
void midi_deliver(Obj* from, const MIDIEVENT* e);
void midi_receive(Obj* o, const MIDIEVENT* e);
void midi_send(Obj* target, const MIDIEVENT* e);
int decode_event(Obj* st, const MIDIEVENT* e, CtlEvent* out, int max);
intptr_t recorder_invoke(Obj* o, int id, Val* v);
int read_activity(Obj* o, int engineOut);
intptr_t handler_invoke(Obj* o, int id, Val* v);
double curve_point(Obj* o, double x);
intptr_t track_invoke(Obj* o, int id);
void player_midi(Obj* player, int64_t from, int64_t to, int sr, double tempo);

#endif
