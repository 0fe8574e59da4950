/*
 * ObvolioCore stand-in (plain stand-in for the native audio engine): the stand-in audio driver and
 * MIDI devices, system information, the log, errors, profiler, UI blocking and sysex helpers.
 */
#include "core.h"
#include <errno.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <sys/resource.h>
#include <sys/times.h>
#include <sys/utsname.h>

static _Thread_local char t_error[256];

void set_error(const char* msg) { snprintf(t_error, sizeof t_error, "%s", msg); }

/* ---- audio drivers ---- */
static const char* kDriverId = "stand-in";
static const int kRates[] = { 44100, 48000, 96000 };
static const int kSizes[] = { 64, 128, 256, 512, 1024 };

static Obj* current_driver(void)
{
    Obj* e = engine_obj();
    Obj* d = e ? live(vp(e, 5)) : NULL;
    if (d) return d;
    for (int i = obj_count() - 1; i >= 0; i--)
        if (!obj_at(i)->dead && obj_at(i)->kind == K_AudioDriver) return obj_at(i);
    return NULL;
}

int engine_sample_rate(void) { Obj* d = current_driver(); return d ? (int)vi(d, 6, 48000) : 48000; }
int engine_buffer_size(void) { Obj* d = current_driver(); return d ? (int)vi(d, 3, 256) : 256; }

/* The driver of the engine that runs o's execution group, else the current one. */
static Obj* driver_of(Obj* o)
{
    Obj* g = o ? live(vp(o, NODE_GROUP)) : NULL;
    Obj* e = g ? live(vp(g, 0)) : NULL;
    Obj* d = e ? live(vp(e, 5)) : NULL;
    return d ? d : current_driver();
}

int node_sample_rate(Obj* o) { Obj* d = driver_of(o); return d ? (int)vi(d, 6, 48000) : 48000; }
int node_buffer_size(Obj* o) { Obj* d = driver_of(o); return d ? (int)vi(d, 3, 256) : 256; }

EXPORT void EnumerateAudioDrivers(void (*cb)(int32_t, const c16*, const c16*))
{
    c16* id = c16from(kDriverId);
    c16* name = c16from("Stand-in Audio");
    if (cb) cb(4, id, name);            /* AudioDriverType.WASAPIOut */
    free(id); free(name);
}

/* The stand-in driver, or a multi driver (the managed "Null Audio"). */
EXPORT void* AudioDriver_construct(void* engine, int32_t type, const c16* id, const c16* name)
{
    char* s = c16utf8(id);
    int ok = type == 2 || (type == 4 && strcmp(s, kDriverId) == 0);
    free(s);
    if (!ok) { set_error("The audio driver is not available"); return NULL; }
    Obj* d = obj_new(K_AudioDriver, type);
    lock();
    Val* v = val_put(d, 1000, 0); v->set = 1; v->s = c16dup(id);
    v = val_put(d, 1001, 0); v->set = 1; v->s = c16dup(name);
    unlock();
    return d;
}

static void enum_channels(void* h, int input, void (*cb)(int32_t, const c16*))
{
    for (int i = 0; cb && i < 2; i++) {
        char buf[32];
        snprintf(buf, sizeof buf, "%s %d", input ? "Input" : "Output", i + 1);
        c16* w = c16from(buf);
        cb(i, w);
        free(w);
    }
}

EXPORT void AudioDriver_EnumInputChannels(void* h, void (*cb)(int32_t, const c16*)) { enum_channels(h, 1, cb); }
EXPORT void AudioDriver_EnumOutputChannels(void* h, void (*cb)(int32_t, const c16*)) { enum_channels(h, 0, cb); }

EXPORT void AudioDriver_EnableChannel(void* h, int32_t input, int32_t index, int32_t enabled)
{
    lock();
    Obj* d = live(h);
    if (d) { Val* v = val_put(d, input ? 2000 : 3000, index); v->set = 1; v->i = enabled; }
    unlock();
}

EXPORT void AudioDriver_EnumSampleRates(void* h, ActionInt cb) { for (int i = 0; cb && i < 3; i++) cb(kRates[i]); }
EXPORT void AudioDriver_EnumBufferSizes(void* h, ActionInt cb) { for (int i = 0; cb && i < 5; i++) cb(kSizes[i]); }

typedef struct { int32_t iMin, iMax, iPreferred, iGranularity; } AUDIOBUFFERRANGE;
EXPORT void AudioDriver_GetBufferSizeRange(void* h, int32_t rate, AUDIOBUFFERRANGE* r)
{
    if (r) { r->iMin = kSizes[0]; r->iMax = kSizes[4]; r->iPreferred = engine_buffer_size(); r->iGranularity = -1; }
}

/* ---- MIDI devices ---- */
EXPORT void EnumerateMidiInDevices(ActionStr cb) { call_ascii(cb, "Stand-in MIDI In"); }
EXPORT void EnumerateMidiOutDevices(ActionStr cb) { call_ascii(cb, "Stand-in MIDI Out"); }

/* ---- system ---- */
EXPORT int32_t GetProcessorVirtualCount(void) { long n = sysconf(_SC_NPROCESSORS_ONLN); return n > 0 ? (int32_t)n : 1; }

EXPORT int32_t GetProcessorCoreCount(void)
{
    /* distinct (physical id, core id) pairs from /proc/cpuinfo */
    FILE* f = fopen("/proc/cpuinfo", "r");
    if (!f) return GetProcessorVirtualCount();
    char line[256];
    int phys = 0, n = 0, keys[1024];
    while (fgets(line, sizeof line, f)) {
        int v;
        if (sscanf(line, "physical id : %d", &v) == 1) phys = v;
        if (sscanf(line, "core id : %d", &v) == 1) {
            int key = phys * 4096 + v, dup = 0;
            for (int i = 0; i < n; i++) if (keys[i] == key) dup = 1;
            if (!dup && n < 1024) keys[n++] = key;
        }
    }
    fclose(f);
    return n > 0 ? n : GetProcessorVirtualCount();
}

EXPORT uint32_t SystemTimeMS(void) { return (uint32_t)(int64_t)(now_s() * 1000.0); }
EXPORT int64_t SystemTimeUS(void) { return (int64_t)(now_s() * 1e6); }

EXPORT uint64_t GetOsBuildNumber(void)
{
    struct utsname u;
    int a = 0, b = 0, c = 0;
    if (uname(&u) == 0) sscanf(u.release, "%d.%d.%d", &a, &b, &c);
    return (uint64_t)a * 10000 + b * 100 + c;
}

typedef struct { uint64_t WorkingSetSize, MemoryUsage; uint32_t PageFaultsTotal; } MEMORYCOUNTERS;
typedef struct { uint64_t SystemIdle, SystemKernel, SystemUser, ProcessKernel, ProcessUser; } CPUTIMES;

EXPORT uint8_t GetMemoryUsage(MEMORYCOUNTERS* m)
{
    FILE* f = fopen("/proc/self/statm", "r");
    unsigned long size = 0, resident = 0;
    if (!f) return 0;
    int ok = fscanf(f, "%lu %lu", &size, &resident) == 2;
    fclose(f);
    long page = sysconf(_SC_PAGESIZE);
    struct rusage ru;
    getrusage(RUSAGE_SELF, &ru);
    m->WorkingSetSize = (uint64_t)resident * page;
    m->MemoryUsage = (uint64_t)size * page;
    m->PageFaultsTotal = (uint32_t)(ru.ru_minflt + ru.ru_majflt);
    return ok;
}

/* Times in 100 ns units; the kernel time includes the idle time. */
EXPORT uint8_t GetCpuTimes(CPUTIMES* t)
{
    FILE* f = fopen("/proc/stat", "r");
    unsigned long long user = 0, nice = 0, sys = 0, idle = 0, iowait = 0, irq = 0, softirq = 0;
    if (!f) return 0;
    int ok = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu", &user, &nice, &sys, &idle, &iowait, &irq, &softirq) >= 4;
    fclose(f);
    double k = 1e7 / sysconf(_SC_CLK_TCK);
    struct tms tm;
    times(&tm);
    t->SystemIdle = (uint64_t)((idle + iowait) * k);
    t->SystemKernel = (uint64_t)((sys + irq + softirq + idle + iowait) * k);
    t->SystemUser = (uint64_t)((user + nice) * k);
    t->ProcessKernel = (uint64_t)(tm.tms_stime * k);
    t->ProcessUser = (uint64_t)(tm.tms_utime * k);
    return ok;
}

/* PlatformKind: 2 (x64) for a module that exists, 0 otherwise. */
EXPORT int32_t GetModulePlatform(const c16* module) { return file_exists_c16(module) ? 2 : 0; }

static int g_pagingMode, g_dpiMode, g_profileLevel;
EXPORT void SetPagingThreadMode(int32_t m) { g_pagingMode = m; }
EXPORT void SetPluginDpiMode(int32_t m) { g_dpiMode = m; }

/* ---- log ---- */
static FILE* g_log;
static char* g_logName;
static int g_debugFlags;
static _Thread_local int t_indent;
static uint32_t g_logBase;

EXPORT void SetLogFileName(const c16* name)
{
    lock();
    if (g_log) { fclose(g_log); g_log = NULL; }
    free(g_logName);
    g_logName = name ? c16utf8(name) : NULL;
    if (!g_logBase) g_logBase = SystemTimeMS();
    unlock();
}

EXPORT void SetDebugFlags(int32_t flags) { g_debugFlags = flags; }
EXPORT int32_t GetLogLevel(void) { return (g_debugFlags & 1) ? 4 : 2; }    /* Verbose with LogVerbose, else Info */
EXPORT uint32_t LogBaseTime(void) { if (!g_logBase) g_logBase = SystemTimeMS(); return g_logBase; }
EXPORT void IndentLog(void) { t_indent++; }
EXPORT void UnindentLog(void) { if (t_indent > 0) t_indent--; }

static void log_line(int level, const char* text)
{
    lock();
    if (!g_log && g_logName) {
        /* a new file each run unless LogAppendFile */
        g_log = fopen(g_logName, (g_debugFlags & 4) ? "a" : "w");
    }
    uint32_t ms = SystemTimeMS() - LogBaseTime();
    char prefix[32];
    snprintf(prefix, sizeof prefix, "%02u:%02u:%02u.%03u ", ms / 3600000, ms / 60000 % 60, ms / 1000 % 60, ms % 1000);
    FILE* outs[2] = { g_log, (g_debugFlags & 0x10) ? stderr : NULL };
    for (int i = 0; i < 2; i++) {
        if (!outs[i]) continue;
        fputs(prefix, outs[i]);
        for (int k = 0; k < t_indent; k++) fputs("  ", outs[i]);
        fputs(text, outs[i]);
        fputc('\n', outs[i]);
        fflush(outs[i]);
    }
    unlock();
}

EXPORT void Interop_WriteLogLineRaw(int32_t level, const c16* text)
{
    char* s = c16utf8(text);
    log_line(level, s);
    free(s);
}

EXPORT void LogOSVersion(void)
{
    struct utsname u;
    char buf[512];
    if (uname(&u) == 0) snprintf(buf, sizeof buf, "OS: %s %s %s (%s)", u.sysname, u.release, u.version, u.machine);
    else snprintf(buf, sizeof buf, "OS: unknown");
    log_line(2, buf);
}

EXPORT void CloseLog(void) { lock(); if (g_log) { fclose(g_log); g_log = NULL; } unlock(); }

/* ---- errors ---- */
EXPORT void Interop_GetErrorString(int32_t err, ActionStr cb) { call_ascii(cb, err ? strerror(err) : "Success"); }
EXPORT void GetErrorMessage(ActionStr cb) { call_ascii(cb, t_error[0] ? t_error : "No error"); }

static void* g_crashShm;
EXPORT void CrashReporting_init(void* shm) { g_crashShm = shm; }
EXPORT void CrashReporting_close(void) { g_crashShm = NULL; }
EXPORT void CrashReporting_throwNativeException(void) { raise(SIGSEGV); }

/* ---- plugin paths ---- */
static void home_path(ActionStr cb, const char* sub)
{
    char buf[1024];
    const char* home = getenv("HOME");
    snprintf(buf, sizeof buf, "%s/%s", home ? home : ".", sub);
    call_ascii(cb, buf);
}

EXPORT void GetDefaultVst2PluginPath(ActionStr cb) { home_path(cb, ".vst"); }
EXPORT void GetDefaultVst3PluginPath(ActionStr cb) { home_path(cb, ".vst3"); }

/* ---- profiler: never running ---- */
EXPORT void SetProfileLevel(int32_t level) { g_profileLevel = level; }
EXPORT uint8_t IsProfilerRunning(void) { return 0; }
EXPORT void* GetProfileData(int32_t* count) { if (count) *count = 0; return NULL; }
EXPORT void GetProfileTimeFactor(int64_t* num, int64_t* den) { if (num) *num = 1; if (den) *den = 1000000; }   /* microseconds */
EXPORT int32_t GetProfilerQueueSize(void) { return 0; }

/* ---- UI blocking: only counted; the callbacks are never called from here ---- */
static int g_uiBlock;
static void (*g_uiBlockCb)(int32_t);
static int32_t (*g_uiBlockFilter)(intptr_t);
EXPORT void EnterUIBlock(void) { __atomic_add_fetch(&g_uiBlock, 1, __ATOMIC_SEQ_CST); }
EXPORT void LeaveUIBlock(void) { __atomic_sub_fetch(&g_uiBlock, 1, __ATOMIC_SEQ_CST); }
EXPORT void SetUIBlockCallback(void (*cb)(int32_t)) { g_uiBlockCb = cb; }
EXPORT void SetUIBlockFilterCallback(int32_t (*cb)(intptr_t)) { g_uiBlockFilter = cb; }

/* ---- misc ---- */
EXPORT void DeleteReapeaksFile(const c16* media)
{
    if (!media) return;
    char* s = c16utf8(media);
    char* p = malloc(strlen(s) + 16);
    sprintf(p, "%s.reapeaks", s);
    unlink(p);
    free(p); free(s);
}

EXPORT int32_t UpdateShellRegistry(int32_t reg, int32_t overwrite, const c16* progId, const c16* appName, const c16* module,
                                   const c16* songExt, const c16* setListExt, const c16* licenseExt, const c16* iconFile)
{
    return 0;       /* no shell registry on this platform: nothing to write */
}

EXPORT void BufferSyncTestDriver_Drive(void* h, int32_t input, int64_t timeStamp)
{
    lock();
    Obj* o = live(h);
    if (o) { Val* v = val_put(o, input ? 100 : 101, 0); v->set = 1; v->i = timeStamp; }
    unlock();
}

/* ---- sysex text: hex bytes, and macros ---- */
EXPORT uint8_t ParseBytes(const c16* s, void (*cb)(int32_t, const void*, const c16*))
{
    char* t = c16utf8(s);
    size_t n = strlen(t);
    uint8_t* out = malloc(n / 2 + 2);
    int len = 0, ok = 1;
    char err[128] = "";
    for (size_t i = 0; i < n && ok;) {
        char c = t[i];
        if (c == ' ' || c == ',' || c == '\t' || c == '\r' || c == '\n') { i++; continue; }
        if (c == '0' && (t[i + 1] == 'x' || t[i + 1] == 'X')) i += 2;
        int digits = 0, v = 0;
        while (i < n && digits < 2) {
            char d = t[i];
            int x = d >= '0' && d <= '9' ? d - '0' : d >= 'a' && d <= 'f' ? d - 'a' + 10 : d >= 'A' && d <= 'F' ? d - 'A' + 10 : -1;
            if (x < 0) break;
            v = v * 16 + x; digits++; i++;
        }
        if (!digits) { snprintf(err, sizeof err, "Invalid character '%c' at position %d", t[i], (int)i + 1); ok = 0; break; }
        out[len++] = (uint8_t)v;
    }
    c16* werr = ok ? NULL : c16from(err);
    static const uint8_t none = 0;
    if (cb) cb(ok ? len : 0, ok && len ? (const void*)out : &none, werr);
    free(werr); free(out); free(t);
    return ok;
}

typedef struct { char* name; char** params; int nparams; char* body; } Macro;
static Macro* g_macros;
static int g_nmacros;

EXPORT void AddMacro(const c16* signature, const c16* definition)
{
    char* sig = c16utf8(signature);
    Macro m = { 0 };
    char* open = strchr(sig, '(');
    if (open) {
        *open = 0;
        char* close = strchr(open + 1, ')');
        if (close) *close = 0;
        for (char* tok = strtok(open + 1, ", "); tok; tok = strtok(NULL, ", ")) {
            m.params = realloc(m.params, (m.nparams + 1) * sizeof(char*));
            m.params[m.nparams++] = strdup(tok);
        }
    }
    m.name = strdup(sig);
    m.body = c16utf8(definition);
    free(sig);
    lock();
    g_macros = realloc(g_macros, (g_nmacros + 1) * sizeof(Macro));
    g_macros[g_nmacros++] = m;
    unlock();
}

typedef struct { char* s; size_t n, c; } Buf;
static void bput(Buf* b, const char* s, size_t n)
{
    if (b->n + n + 1 > b->c) { b->c = (b->n + n + 1) * 2; b->s = realloc(b->s, b->c); }
    memcpy(b->s + b->n, s, n); b->n += n; b->s[b->n] = 0;
}

static int is_word(char c) { return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_'; }

/* One pass: each macro name (with its arguments) is replaced by its body. */
static int expand_once(const char* in, Buf* out, Buf* trace)
{
    int changed = 0;
    for (size_t i = 0; in[i];) {
        int hit = -1;
        size_t nl = 0;
        if (!is_word(in[i]) || i == 0 || !is_word(in[i - 1]))
            for (int m = 0; m < g_nmacros && hit < 0; m++) {
                nl = strlen(g_macros[m].name);
                if (nl && strncmp(in + i, g_macros[m].name, nl) == 0 && !is_word(in[i + nl])) hit = m;
            }
        if (hit < 0) { bput(out, in + i, 1); i++; continue; }
        Macro* m = &g_macros[hit];
        size_t j = i + nl;
        char* args[16] = { 0 };
        int nargs = 0;
        if (m->nparams && in[j] == '(') {
            size_t start = ++j;
            int depth = 0;
            for (; in[j] && !(depth == 0 && in[j] == ')'); j++) {
                if (in[j] == '(') depth++;
                if (in[j] == ')') depth--;
                if (depth == 0 && in[j] == ',' && nargs < 15) { args[nargs++] = strndup(in + start, j - start); start = j + 1; }
            }
            if (nargs < 16) args[nargs++] = strndup(in + start, j - start);
            if (in[j] == ')') j++;
        }
        const char* body = m->body;
        for (size_t k = 0; body[k];) {
            int p = -1;
            size_t pl = 0;
            if (!(k > 0 && is_word(body[k - 1])))
                for (int q = 0; q < m->nparams && p < 0; q++) {
                    pl = strlen(m->params[q]);
                    if (strncmp(body + k, m->params[q], pl) == 0 && !is_word(body[k + pl])) p = q;
                }
            if (p >= 0) {
                const char* a = p < nargs && args[p] ? args[p] : "";
                while (*a == ' ') a++;
                bput(out, a, strlen(a));
                k += pl;
            } else { bput(out, body + k, 1); k++; }
        }
        if (trace->n) bput(trace, "\n", 1);
        bput(trace, in + i, j - i);
        bput(trace, " => ", 4);
        bput(trace, m->body, strlen(m->body));
        for (int a = 0; a < nargs; a++) free(args[a]);
        i = j;
        changed = 1;
    }
    return changed;
}

EXPORT uint8_t ExpandMacros(const c16* s, void (*cb)(const c16*, const c16*))
{
    lock();
    char* cur = c16utf8(s);
    Buf trace = { 0 };
    bput(&trace, "", 0);
    int ok = 1;
    for (int pass = 0;; pass++) {
        if (pass == 32) { ok = 0; break; }               /* recursive macros */
        Buf out = { 0 };
        bput(&out, "", 0);
        int changed = expand_once(cur, &out, &trace);
        free(cur);
        cur = out.s;
        if (!changed) break;
    }
    unlock();
    c16* w = c16from(cur);
    c16* tr = c16from(trace.s);
    if (cb) cb(w, tr);
    free(w); free(tr); free(cur); free(trace.s);
    return ok;
}
