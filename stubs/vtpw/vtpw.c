// Stand-in of the native library libvtpw.so (the program's bridge to PipeWire and v4l2 devices),
// not its code. No PipeWire here: video nodes and the virtual webcam keep frame counters and never
// have a consumer, device lists are empty, the audio sink takes frames, and audio capture reads the
// 16-bit PCM WAV named by VTPW_CAPTURE_WAV at the wall-clock pace (silence when unset).
// VTPW_CAPTURE_LOOP=0 gives silence after the end of the file; by default it loops.
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <math.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))

static const char *last_error = "";
static int inited;

static double now_s(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec + t.tv_nsec * 1e-9; }

EXPORT void vtpw_init(void) { if (!inited) inited = 1; }
EXPORT const char *vtpw_version(void) { return "stand-in 1.0"; }
EXPORT const char *vtpw_last_error(void) { return last_error; }

// ---- video source nodes ----
typedef struct { int w, h, fps, kind; uint32_t id; long frames; } video_t;
static uint32_t next_id = 100;

EXPORT void *vtpw_video_create_ex(const char *name, int w, int h, int fps, int kind)
{
    (void)name;
    video_t *v = calloc(1, sizeof *v);
    if (!v) { last_error = "out of memory"; return NULL; }
    v->w = w; v->h = h; v->fps = fps; v->kind = kind; v->id = next_id++;
    return v;
}
EXPORT void *vtpw_video_create(const char *name, int w, int h, int fps) { return vtpw_video_create_ex(name, w, h, fps, 0); }
EXPORT int vtpw_video_push(void *v, const uint8_t *rgba, int stride, int flipY)
{ (void)rgba; (void)stride; (void)flipY; if (!v) return -1; ((video_t *)v)->frames++; return 0; }
EXPORT int vtpw_video_is_connected(void *v) { (void)v; return 0; }
EXPORT uint32_t vtpw_video_node_id(void *v) { return v ? ((video_t *)v)->id : 0; }
EXPORT void vtpw_video_destroy(void *v) { free(v); }

// ---- virtual webcam ----
typedef struct { int w, h, fps, frames; } vcam_t;
EXPORT void *vtpw_vcam_open(const char *dev, int w, int h, int fps)
{
    (void)dev;
    vcam_t *c = calloc(1, sizeof *c);
    if (!c) { last_error = "out of memory"; return NULL; }
    c->w = w; c->h = h; c->fps = fps;
    return c;
}
EXPORT int vtpw_vcam_push(void *c, const uint8_t *rgba, int stride, int flipY, uint32_t bg)
{ (void)rgba; (void)stride; (void)flipY; (void)bg; if (!c) return -1; ((vcam_t *)c)->frames++; return 0; }
EXPORT int vtpw_vcam_frames(void *c) { return c ? ((vcam_t *)c)->frames : 0; }
EXPORT void vtpw_vcam_close(void *c) { free(c); }

// ---- device lists: success, no devices ----
static int empty_list(uint8_t *buf, int len) { if (buf && len > 0) buf[0] = 0; return 0; }
EXPORT int vtpw_list_audio_apps(uint8_t *buf, int len) { return empty_list(buf, len); }
EXPORT int vtpw_list_vcams(uint8_t *buf, int len) { return empty_list(buf, len); }
EXPORT int vtpw_list_audio_sources(uint8_t *buf, int len) { return empty_list(buf, len); }

// ---- audio capture ----
typedef struct {
    int rate, ch;          // what the caller asked for
    float *src; long src_frames; int src_rate, src_ch; // the WAV, as floats
    double t0; long done;  // output frames handed out or skipped since t0
    int loop; float level;
} capture_t;

static uint32_t rd32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static uint16_t rd16(const uint8_t *p) { return p[0] | p[1] << 8; }

static void load_wav(capture_t *a, const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) { last_error = "VTPW_CAPTURE_WAV: cannot open the file"; return; }
    fseek(f, 0, SEEK_END); long n = ftell(f); fseek(f, 0, SEEK_SET);
    uint8_t *b = n > 12 ? malloc(n) : NULL;
    if (!b || fread(b, 1, n, f) != (size_t)n || memcmp(b, "RIFF", 4) || memcmp(b + 8, "WAVE", 4))
    { last_error = "VTPW_CAPTURE_WAV: not a WAV file"; free(b); fclose(f); return; }
    fclose(f);
    int fmt = 0, bits = 0;
    for (long p = 12; p + 8 <= n;) {
        uint32_t sz = rd32(b + p + 4); const uint8_t *d = b + p + 8;
        if (!memcmp(b + p, "fmt ", 4) && sz >= 16) { fmt = rd16(d); a->src_ch = rd16(d + 2); a->src_rate = rd32(d + 4); bits = rd16(d + 14); }
        else if (!memcmp(b + p, "data", 4)) {
            if ((fmt != 1 && fmt != 0xFFFE) || bits != 16 || a->src_ch <= 0 || a->src_rate <= 0)
            { last_error = "VTPW_CAPTURE_WAV: only 16-bit PCM is read"; break; }
            if (sz > (uint32_t)(n - (p + 8))) sz = n - (p + 8);
            a->src_frames = sz / (2 * a->src_ch);
            a->src = malloc(sizeof(float) * (a->src_frames * a->src_ch + 1));
            for (long i = 0; i < a->src_frames * a->src_ch; i++) a->src[i] = (int16_t)rd16(d + 2 * i) / 32768.0f;
            break;
        }
        p += 8 + sz + (sz & 1);
    }
    free(b);
}

EXPORT void *vtpw_audio_create_ex(const char *target, int rate, int channels, int captureSink, const char *nodeName, const char *description)
{
    (void)target; (void)captureSink; (void)nodeName; (void)description;
    capture_t *a = calloc(1, sizeof *a);
    if (!a) { last_error = "out of memory"; return NULL; }
    a->rate = rate > 0 ? rate : 48000; a->ch = channels > 0 ? channels : 1;
    const char *loop = getenv("VTPW_CAPTURE_LOOP");
    a->loop = !(loop && !strcmp(loop, "0"));
    const char *path = getenv("VTPW_CAPTURE_WAV");
    if (path && *path) load_wav(a, path);
    a->t0 = now_s();
    return a;
}
EXPORT void *vtpw_audio_create(const char *target, int rate) { return vtpw_audio_create_ex(target, rate, 1, 0, "", ""); }

// One output sample of channel c at output frame i: linear resampling, mono by averaging,
// more channels than the file has repeat its last one.
static float sample_at(const capture_t *a, long i, int c)
{
    if (!a->src || a->src_frames == 0) return 0;
    double pos = (double)i * a->src_rate / a->rate;
    long k = (long)pos; double fr = pos - k;
    if (a->loop) k %= a->src_frames; else if (k >= a->src_frames) return 0;
    long k2 = k + 1 < a->src_frames ? k + 1 : (a->loop ? 0 : k);
    float s0 = 0, s1 = 0;
    if (a->ch == 1 && a->src_ch > 1) {
        for (int j = 0; j < a->src_ch; j++) { s0 += a->src[k * a->src_ch + j]; s1 += a->src[k2 * a->src_ch + j]; }
        s0 /= a->src_ch; s1 /= a->src_ch;
    } else {
        int j = c < a->src_ch ? c : a->src_ch - 1;
        s0 = a->src[k * a->src_ch + j]; s1 = a->src[k2 * a->src_ch + j];
    }
    return (float)(s0 + (s1 - s0) * fr);
}

// Returns the number of floats written (whole frames, interleaved): the frames due since the last
// read by the wall clock, the newest `max` of them when more are due.
EXPORT int vtpw_audio_read(void *h, float *out, int max)
{
    capture_t *a = h;
    if (!a || !out || max <= 0) return 0;
    long due = (long)((now_s() - a->t0) * a->rate) - a->done;
    long room = max / a->ch;
    if (due <= 0 || room <= 0) return 0;
    if (due > room) { a->done += due - room; due = room; }
    double sum = 0;
    for (long i = 0; i < due; i++)
        for (int c = 0; c < a->ch; c++) { float s = sample_at(a, a->done + i, c); out[i * a->ch + c] = s; sum += s * s; }
    a->done += due;
    a->level = (float)sqrt(sum / (due * a->ch));
    return (int)(due * a->ch);
}
EXPORT float vtpw_audio_level(void *h) { return h ? ((capture_t *)h)->level : 0; }
EXPORT void vtpw_audio_destroy(void *h) { capture_t *a = h; if (a) { free(a->src); free(a); } }

// ---- audio sink node ----
typedef struct { int rate, ch; long frames; } sink_t;
EXPORT void *vtpw_sink_create(const char *name, const char *description, int rate, int channels)
{
    (void)name; (void)description;
    sink_t *s = calloc(1, sizeof *s);
    if (!s) { last_error = "out of memory"; return NULL; }
    s->rate = rate; s->ch = channels;
    return s;
}
EXPORT int vtpw_sink_write(void *s, const float *interleaved, int frames)
{ (void)interleaved; if (!s || frames < 0) return -1; ((sink_t *)s)->frames += frames; return frames; }
EXPORT int vtpw_sink_underruns(void *s) { (void)s; return 0; }
EXPORT void vtpw_sink_destroy(void *s) { free(s); }
