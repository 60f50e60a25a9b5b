/*
 * Stand-in for the Windows display, DDC/CI and window calls that src/Native/DisplaySurface.cs and
 * src/Services/ShadeOverlay.cs make through user32, dxva2, gdi32 and kernel32. The test build
 * compiles it once and copies it under each of those names (libuser32.dll.so, ...), the names
 * .NET looks for on Linux.
 *
 * The screens are simulated from the text file named by XTREMLIGHT_SCREENS, read afresh on every
 * call: one screen a line, tab-separated key=value fields (blank lines and '#' lines are skipped):
 *   gdi=\\.\DISPLAY1  bounds=X,Y,W,H  primary=1  name=Friendly name  path=\\?\DISPLAY#...
 *   tech=0x80000000 (internal panel)  ddc=minimum,current,maximum (absent: no DDC/CI)
 *   wmi=InstanceName  wmilevel=N (read by stubs/System.Management.cs)
 * A brightness write rewrites the ddc field in the file. The shade veils (layered windows) are
 * kept here and written after every change to the file beside it, "<screens file>.veils":
 *   hwnd=N  bounds=X,Y,W,H  alpha=A  shown=0|1
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_LINES 64
#define LINE_SIZE 2048
#define MAX_SCREENS 16
#define MONITOR_BASE 0x10000
#define PHYSICAL_BASE 0x20000
#define WINDOW_BASE 0x30000

typedef int32_t BOOL;

typedef struct {
    int line;
    char gdi[64], name[128], path[260];
    int32_t x, y, width, height;
    int primary, has_ddc;
    uint32_t technology, minimum, current, maximum;
} screen;

static char lines[MAX_LINES][LINE_SIZE];
static int line_count;
static screen screens[MAX_SCREENS + 1]; /* the last one is scratch */
static int screen_count;

static const char *field(const char *line, const char *key, char *out, size_t size) {
    size_t length = strlen(key);
    for (const char *at = line; at && *at; at = strchr(at, '\t')) {
        if (*at == '\t') at++;
        if (strncmp(at, key, length) == 0 && at[length] == '=') {
            const char *start = at + length + 1;
            size_t n = strcspn(start, "\t\r\n");
            if (n >= size) n = size - 1;
            memcpy(out, start, n);
            out[n] = 0;
            return out;
        }
    }
    return NULL;
}

static void load(void) {
    line_count = screen_count = 0;
    const char *name = getenv("XTREMLIGHT_SCREENS");
    FILE *file = name ? fopen(name, "r") : NULL;
    if (!file) return;
    while (line_count < MAX_LINES && fgets(lines[line_count], LINE_SIZE, file)) {
        char *line = lines[line_count], value[LINE_SIZE];
        screen *s = &screens[screen_count];
        line[strcspn(line, "\r\n")] = 0;
        memset(s, 0, sizeof *s);
        if (screen_count < MAX_SCREENS && line[0] != '#' && field(line, "gdi", s->gdi, sizeof s->gdi)) {
            screen_count++;
            s->line = line_count;
            field(line, "name", s->name, sizeof s->name);
            field(line, "path", s->path, sizeof s->path);
            if (field(line, "bounds", value, sizeof value)) sscanf(value, "%d,%d,%d,%d", &s->x, &s->y, &s->width, &s->height);
            if (field(line, "primary", value, sizeof value)) s->primary = atoi(value);
            if (field(line, "tech", value, sizeof value)) s->technology = (uint32_t)strtoul(value, NULL, 0);
            if (field(line, "ddc", value, sizeof value))
                s->has_ddc = sscanf(value, "%u,%u,%u", &s->minimum, &s->current, &s->maximum) == 3;
        }
        line_count++;
    }
    fclose(file);
}

/* Writes the new DDC/CI level into the screen's line and the file. */
static void store_ddc(screen *s, uint32_t value) {
    char rebuilt[LINE_SIZE] = "", *line = lines[s->line], *save = NULL;
    for (char *part = strtok_r(line, "\t", &save); part; part = strtok_r(NULL, "\t", &save)) {
        char piece[LINE_SIZE];
        if (strncmp(part, "ddc=", 4) == 0) snprintf(piece, sizeof piece, "ddc=%u,%u,%u", s->minimum, value, s->maximum);
        else snprintf(piece, sizeof piece, "%s", part);
        if (rebuilt[0]) strncat(rebuilt, "\t", sizeof rebuilt - strlen(rebuilt) - 1);
        strncat(rebuilt, piece, sizeof rebuilt - strlen(rebuilt) - 1);
    }
    snprintf(lines[s->line], LINE_SIZE, "%s", rebuilt);
    s->current = value;
    FILE *file = fopen(getenv("XTREMLIGHT_SCREENS"), "w");
    if (!file) return;
    for (int i = 0; i < line_count; i++) fprintf(file, "%s\n", lines[i]);
    fclose(file);
}

static screen *by_handle(intptr_t handle, intptr_t base) {
    load();
    intptr_t index = handle - base;
    return index >= 0 && index < screen_count ? &screens[index] : NULL;
}

/* UTF-8 text into at most size UTF-16 units, NUL-padded. */
static void wide(uint16_t *out, int size, const char *text) {
    const unsigned char *p = (const unsigned char *)text;
    int n = 0;
    memset(out, 0, (size_t)size * 2);
    while (*p && n < size - 1) {
        uint32_t c = *p++;
        if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = ((c & 0x1F) << 6) | (p[0] & 0x3F); p += 1; }
        out[n++] = (uint16_t)c;
    }
}

/* ---- user32: monitors and display paths ---- */

typedef int32_t (*monitor_proc)(intptr_t monitor, intptr_t hdc, intptr_t rect, intptr_t data);

BOOL EnumDisplayMonitors(intptr_t hdc, intptr_t clip, monitor_proc callback, intptr_t data) {
    load();
    int count = screen_count;
    for (int i = 0; i < count; i++)
        if (!callback(MONITOR_BASE + i, hdc, 0, data)) break;
    return 1;
}

BOOL GetMonitorInfoW(intptr_t monitor, uint8_t *info) {
    screen *s = by_handle(monitor, MONITOR_BASE);
    if (!s) return 0;
    int32_t rect[4] = { s->x, s->y, s->x + s->width, s->y + s->height };
    uint32_t flags = s->primary ? 1 : 0;
    memcpy(info + 4, rect, 16);
    memcpy(info + 20, rect, 16);
    memcpy(info + 36, &flags, 4);
    wide((uint16_t *)(info + 40), 32, s->gdi);
    return 1;
}

int32_t GetDisplayConfigBufferSizes(uint32_t flags, uint32_t *paths, uint32_t *modes) {
    load();
    *paths = (uint32_t)screen_count;
    *modes = 0;
    return 0;
}

/* A path is 72 bytes: source (adapter, id) at 0, target (adapter, id) at 20, flags at 68. */
int32_t QueryDisplayConfig(uint32_t flags, uint32_t *path_count, uint8_t *paths, uint32_t *mode_count,
                           uint8_t *modes, intptr_t topology) {
    load();
    if (*path_count < (uint32_t)screen_count) { *path_count = (uint32_t)screen_count; return 122; }
    for (int i = 0; i < screen_count; i++) {
        uint8_t *path = paths + 72 * i;
        uint32_t adapter = 1, source = (uint32_t)i, target = (uint32_t)i + 1, active = 1;
        memset(path, 0, 72);
        memcpy(path, &adapter, 4);
        memcpy(path + 8, &source, 4);
        memcpy(path + 20, &adapter, 4);
        memcpy(path + 28, &target, 4);
        memcpy(path + 68, &active, 4);
    }
    *path_count = (uint32_t)screen_count;
    *mode_count = 0;
    return 0;
}

/* Header: type at 0, size at 4, adapter at 8, id at 16. Source name: GDI name at 20. Target name:
 * output technology at 24, friendly name at 36 (64 units), device path at 164 (128 units). */
int32_t DisplayConfigGetDeviceInfo(uint8_t *request) {
    uint32_t type, id;
    memcpy(&type, request, 4);
    memcpy(&id, request + 16, 4);
    load();
    if (type == 1 && id < (uint32_t)screen_count) {
        wide((uint16_t *)(request + 20), 32, screens[id].gdi);
        return 0;
    }
    if (type == 2 && id >= 1 && id <= (uint32_t)screen_count) {
        screen *s = &screens[id - 1];
        memcpy(request + 24, &s->technology, 4);
        wide((uint16_t *)(request + 36), 64, s->name);
        wide((uint16_t *)(request + 164), 128, s->path);
        return 0;
    }
    return 87;
}

/* ---- dxva2: physical monitors and DDC/CI brightness ---- */

BOOL GetNumberOfPhysicalMonitorsFromHMONITOR(intptr_t monitor, uint32_t *count) {
    *count = by_handle(monitor, MONITOR_BASE) ? 1 : 0;
    return *count == 1;
}

/* An entry is 264 bytes: the handle, then a 128-unit description. */
BOOL GetPhysicalMonitorsFromHMONITOR(intptr_t monitor, uint32_t count, uint8_t *entries) {
    screen *s = by_handle(monitor, MONITOR_BASE);
    if (!s || count < 1) return 0;
    int64_t handle = PHYSICAL_BASE + (s - screens);
    memcpy(entries, &handle, 8);
    wide((uint16_t *)(entries + 8), 128, s->name);
    return 1;
}

BOOL DestroyPhysicalMonitors(uint32_t count, uint8_t *entries) { return 1; }

BOOL GetMonitorBrightness(intptr_t physical, uint32_t *minimum, uint32_t *current, uint32_t *maximum) {
    screen *s = by_handle(physical, PHYSICAL_BASE);
    if (!s || !s->has_ddc) return 0;
    *minimum = s->minimum; *current = s->current; *maximum = s->maximum;
    return 1;
}

BOOL GetMonitorCapabilities(intptr_t physical, uint32_t *capabilities, uint32_t *temperatures) {
    screen *s = by_handle(physical, PHYSICAL_BASE);
    if (!s || !s->has_ddc) return 0;
    *capabilities = 2; *temperatures = 0;
    return 1;
}

BOOL SetMonitorBrightness(intptr_t physical, uint32_t value) {
    screen *s = by_handle(physical, PHYSICAL_BASE);
    if (!s || !s->has_ddc) return 0;
    store_ddc(s, value);
    return 1;
}

BOOL GetVCPFeatureAndVCPFeatureReply(intptr_t physical, uint8_t code, intptr_t type, uint32_t *current, uint32_t *maximum) {
    screen *s = by_handle(physical, PHYSICAL_BASE);
    if (code != 0x10 || !s || !s->has_ddc) return 0;
    *current = s->current; *maximum = s->maximum;
    return 1;
}

BOOL SetVCPFeature(intptr_t physical, uint8_t code, uint32_t value) {
    screen *s = by_handle(physical, PHYSICAL_BASE);
    if (code != 0x10 || !s || !s->has_ddc) return 0;
    store_ddc(s, value);
    return 1;
}

/* ---- user32, gdi32, kernel32: the layered veil windows ---- */

typedef struct { intptr_t hwnd; int32_t x, y, width, height; int alpha, shown, alive; } window;
static window windows[64];
static int window_count;

static window *find_window(intptr_t hwnd) {
    intptr_t index = hwnd - WINDOW_BASE;
    return index >= 0 && index < window_count && windows[index].alive ? &windows[index] : NULL;
}

static void publish(void) {
    const char *name = getenv("XTREMLIGHT_SCREENS");
    char path[1024];
    if (!name) return;
    snprintf(path, sizeof path, "%s.veils", name);
    FILE *file = fopen(path, "w");
    if (!file) return;
    for (int i = 0; i < window_count; i++) {
        window *w = &windows[i];
        if (w->alive)
            fprintf(file, "hwnd=%ld\tbounds=%d,%d,%d,%d\talpha=%d\tshown=%d\n", (long)w->hwnd, w->x, w->y, w->width, w->height, w->alpha, w->shown);
    }
    fclose(file);
}

uint16_t RegisterClassExW(const void *info) { return 0xC001; }

intptr_t CreateWindowExW(int32_t ex_style, const uint16_t *class_name, const uint16_t *window_name, int32_t style,
                         int32_t x, int32_t y, int32_t width, int32_t height, intptr_t parent, intptr_t menu,
                         intptr_t instance, intptr_t param) {
    if (window_count >= 64) return 0;
    window *w = &windows[window_count];
    *w = (window){ WINDOW_BASE + window_count, x, y, width, height, 255, 0, 1 };
    window_count++;
    publish();
    return w->hwnd;
}

BOOL SetLayeredWindowAttributes(intptr_t hwnd, uint32_t key, uint8_t alpha, int32_t flags) {
    window *w = find_window(hwnd);
    if (!w) return 0;
    w->alpha = alpha;
    publish();
    return 1;
}

BOOL SetWindowPos(intptr_t hwnd, int32_t insert_after, int32_t x, int32_t y, int32_t width, int32_t height, uint32_t flags) {
    window *w = find_window(hwnd);
    if (!w) return 0;
    w->x = x; w->y = y; w->width = width; w->height = height;
    if (flags & 0x0040) w->shown = 1;
    publish();
    return 1;
}

BOOL ShowWindow(intptr_t hwnd, int32_t command) {
    window *w = find_window(hwnd);
    if (!w) return 0;
    int was = w->shown;
    w->shown = command != 0;
    publish();
    return was;
}

BOOL DestroyWindow(intptr_t hwnd) {
    window *w = find_window(hwnd);
    if (!w) return 0;
    w->alive = 0;
    publish();
    return 1;
}

intptr_t DefWindowProc(intptr_t hwnd, uint32_t message, intptr_t wparam, intptr_t lparam) { return 0; }

intptr_t GetStockObject(int32_t object) { return 0x50000 + object; }

intptr_t GetModuleHandle(const uint16_t *name) { return 0x400000; }
