/* Stand-in for ForgeFrameGen.Native.dll, the mod's native GPU library (DLSS, FSR, frame generation).
 * It stands for one graphics card, described by FORGE_FRAMEGEN_CARD="VENDOR SERIES DRIVER SCHEDULING",
 * e.g. "NVIDIA 40 566.36 on"; unset, it is a card that is not NVIDIA. No pixels: it reports the card's
 * facts, checks each block's Size and Version, counts the events it gets and keeps the states it
 * reports. The choice of upscaler and frame generator is the mod's, in C#. */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

#define ABI_VERSION 3
#define GENERATION_VERSION 2
enum { IDLE, READY, RUNNING, UNAVAILABLE, FAILED, FOREIGN_LIBRARY };
enum { DLSS = 1, FSR = 2 };
static const char *backends[] = { "None", "FSR", "Vulkan" };

typedef struct { uint32_t size, version; void *texture; const char *library, *data; int method; } InitParams;
typedef struct {
    uint32_t size, version; void *color, *depth, *motion, *output;
    uint32_t render_width, render_height, output_width, output_height;
    float jitter_x, jitter_y, motion_x, motion_y;
    int reset, hdr, depth_inverted, quality, exposure, preset;
    float near, far, fov;
} FrameParams;
typedef struct {
    uint32_t size, version; int frame, enabled; void *depth, *motion, *hudless, *hud_on_black, *hud_on_white;
    uint32_t render_width, render_height, output_width, output_height;
    float matrices[64], jitter_x, jitter_y, motion_x, motion_y, camera[12], near, far, fov, aspect;
    int reset, depth_inverted, flip_rows, encode_srgb;
} GenerationParams;

static int state, present, method, backend, generating, reflex, limit, last_frame;
static int inits, evaluations, resets, generated, held, refused, shutdowns, submits, markers[2];
static char messages[16][256];
static int first, next;

static void say(const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vsnprintf(messages[next++ % 16], 256, format, args);
    va_end(args);
    if (next - first > 16) first = next - 16;
}

typedef struct { char vendor[16]; int series, driver, scheduling; } Card;

static Card card(void)
{
    Card c = { "AMD", 0, 0, 1 };
    const char *described = getenv("FORGE_FRAMEGEN_CARD");
    char scheduling[8] = "on";
    double driver = 0;
    if (described && *described) {
        sscanf(described, "%15s %d %lf %7s", c.vendor, &c.series, &driver, scheduling);
        c.driver = (int)(driver * 100 + 0.5);
        c.scheduling = strcasecmp(scheduling, "off") != 0;
    }
    return c;
}

static int accept(const void *block, uint32_t size, uint32_t version, const char *what)
{
    const uint32_t *head = block;
    if (head && head[0] == size && head[1] == version) return 1;
    refused++;
    say("refused the %s block: size %u version %u, this library reads size %u version %u",
        what, head ? head[0] : 0, head ? head[1] : 0, size, version);
    return 0;
}

static void initialize(const InitParams *p)
{
    struct stat folder;
    Card c = card();
    inits++;
    if (!accept(p, sizeof *p, ABI_VERSION, "initialize")) { state = FAILED; return; }
    if (!p->texture || !p->library || stat(p->library, &folder) != 0) {
        say("initialize failed: no device texture or no library folder");
        state = FAILED;
    } else if (p->method != DLSS && p->method != FSR) {
        say("initialize: method %d is not a feature of this library", p->method);
        state = FOREIGN_LIBRARY;
    } else if (p->method == DLSS && (strcasecmp(c.vendor, "NVIDIA") != 0 || c.series < 20)) {
        say("initialize: DLSS is not supported on this %s card", c.vendor);
        state = UNAVAILABLE;
    } else {
        method = p->method;
        state = READY;
        say("initialized %s on the %s %d card, driver %d.%02d", method == DLSS ? "DLSS" : "FSR", c.vendor, c.series, c.driver / 100, c.driver % 100);
    }
}

static void evaluate(const FrameParams *p)
{
    if (!accept(p, sizeof *p, ABI_VERSION, "evaluate")) return;
    if (state != READY && state != RUNNING) { say("evaluate before a successful initialize"); return; }
    if (!p->color || !p->output || p->render_width > p->output_width) { say("evaluate without colour, output or sizes"); return; }
    state = present = RUNNING;
    evaluations++;
    resets += p->reset != 0;
}

static void generate(const GenerationParams *p)
{
    if (!accept(p, sizeof *p, GENERATION_VERSION, "frame generation")) return;
    generating = p->enabled && backend && present == RUNNING;
    last_frame = p->frame;
    if (generating) generated++; else held++;
}

static void on_render_event(int event, void *data)
{
    switch (event) {
    case 1: initialize(data); break;
    case 2: evaluate(data); break;
    case 3:
        state = present = backend = generating = 0;
        shutdowns++;
        say("shut down");
        break;
    case 4: generate(data); break;
    default: say("unknown render event %d", event);
    }
}

static void on_submit_start(int frame) { submits++; last_frame = frame; }

void *ForgeRenderEvent(void) { return (void *)on_render_event; }
void *ForgeSubmitStartEvent(void) { return (void *)on_submit_start; }
void ForgeMarker(int id, int frame) { markers[id & 1]++; last_frame = frame; }

/* The frame generator's backend (0 None ends frame generation), the Reflex mode and the frame limit. */
void ForgeGeneration(int kind, int reflex_mode, int frame_limit)
{
    backend = kind;
    reflex = reflex_mode;
    limit = frame_limit;
    if (!kind) generating = 0;
}

int ForgeRead(int what)
{
    switch (what) {
    case 0: return state;
    case 1: return present;
    case 2: return backend;
    case 3: return generating;
    case 4: return evaluations;
    }
    Card c = card();
    switch (what) {
    case 5: return strcasecmp(c.vendor, "NVIDIA") == 0;
    case 6: return c.series;
    case 7: return c.driver;
    case 8: return c.scheduling;
    }
    return 0;
}

/* 0: the next message (0 when none is left); 1: the counters; 2: frame generation's state. */
int ForgeText(int what, char *buffer, int size)
{
    switch (what) {
    case 0: return first == next ? 0 : snprintf(buffer, size, "%s", messages[first++ % 16]);
    case 1:
        return snprintf(buffer, size, "inits=%d evaluations=%d resets=%d generated=%d held=%d markers=%d/%d submits=%d refused=%d shutdowns=%d",
            inits, evaluations, resets, generated, held, markers[0], markers[1], submits, refused, shutdowns);
    case 2:
        return snprintf(buffer, size, "backend=%s generating=%s reflex=%s limit=%d frame=%d",
            backends[backend % 3], generating ? "yes" : "no", reflex ? "Boost" : "On", limit, last_frame);
    }
    return 0;
}
