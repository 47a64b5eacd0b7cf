/* Stand-in for ws_native_image, the project's native library (image codecs, audio devices, log and profiler
 * hooks). Images are decoded and encoded for real by Debian's libjpeg(-turbo) and libpng. Audio is a plain
 * stand-in device: one input that plays back the raw float samples of the file named by WS_AUDIO_INPUT_FILE
 * (a .wav's 44-byte header skipped) or silence, and one output that keeps what it was sent (appended to the
 * file named by WS_AUDIO_OUTPUT_FILE when set). Build: see README / .ci/run. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <setjmp.h>
#include <pthread.h>
#include <time.h>
#include <unistd.h>
#include <jpeglib.h>
#include <png.h>

#define EXPORT __attribute__((visibility("default")))

/* ---- log and profiler hooks ---- */
typedef void (*log_cb)(uint32_t level, const char *msg);
static log_cb g_log;
static void wslog(uint32_t level, const char *msg) { if (g_log) g_log(level, msg); }
EXPORT void WSNativeImage_Initialize(log_cb cb) { g_log = cb; }

typedef struct { void *threadBegin, *threadEnd, *eventBegin, *eventEnd; } prof_hooks;
static prof_hooks g_prof;
EXPORT void WSNativeSetProfHooks(const prof_hooks *hooks) { g_prof = *hooks; }

EXPORT void ws_native_window_info(void) { wslog(0, "ws_native_window_info: no native window (stand-in)"); }

/* ---- image reader ---- */
typedef struct { uint32_t width, height, components; } ws_header;
typedef struct { ws_header h; uint8_t *rgba; } ws_image;
enum { FMT_UNKNOWN = 0, FMT_JPEG = 1, FMT_PNG = 2 };
enum { TEX_RGBA32 = 0, TEX_RGB24 = 1, TEX_BGRA32 = 2 };

struct jerr { struct jpeg_error_mgr mgr; jmp_buf jump; };
static void jerr_exit(j_common_ptr cinfo) { longjmp(((struct jerr *)cinfo->err)->jump, 1); }
static void jerr_quiet(j_common_ptr cinfo) { (void)cinfo; }

static ws_image *decode_jpeg(const uint8_t *buf, uint32_t size) {
    struct jpeg_decompress_struct cinfo;
    struct jerr err;
    ws_image *img = NULL;
    cinfo.err = jpeg_std_error(&err.mgr);
    err.mgr.error_exit = jerr_exit;
    err.mgr.output_message = jerr_quiet;
    if (setjmp(err.jump)) {
        jpeg_destroy_decompress(&cinfo);
        if (img) { free(img->rgba); free(img); }
        return NULL;
    }
    jpeg_create_decompress(&cinfo);
    jpeg_mem_src(&cinfo, (unsigned char *)buf, size);
    jpeg_read_header(&cinfo, TRUE);
    cinfo.out_color_space = JCS_RGB;
    jpeg_start_decompress(&cinfo);
    img = calloc(1, sizeof *img);
    img->h.width = cinfo.output_width;
    img->h.height = cinfo.output_height;
    img->h.components = 3;
    img->rgba = malloc((size_t)img->h.width * img->h.height * 4);
    uint8_t *row = malloc((size_t)img->h.width * 3);
    while (cinfo.output_scanline < cinfo.output_height) {
        uint8_t *dst = img->rgba + (size_t)cinfo.output_scanline * img->h.width * 4;
        jpeg_read_scanlines(&cinfo, &row, 1);
        for (uint32_t x = 0; x < img->h.width; x++) {
            dst[x * 4] = row[x * 3]; dst[x * 4 + 1] = row[x * 3 + 1]; dst[x * 4 + 2] = row[x * 3 + 2]; dst[x * 4 + 3] = 255;
        }
    }
    free(row);
    jpeg_finish_decompress(&cinfo);
    jpeg_destroy_decompress(&cinfo);
    return img;
}

static ws_image *decode_png(const uint8_t *buf, uint32_t size) {
    png_image pimg;
    memset(&pimg, 0, sizeof pimg);
    pimg.version = PNG_IMAGE_VERSION;
    if (!png_image_begin_read_from_memory(&pimg, buf, size)) return NULL;
    ws_image *img = calloc(1, sizeof *img);
    img->h.width = pimg.width;
    img->h.height = pimg.height;
    img->h.components = (pimg.format & PNG_FORMAT_FLAG_ALPHA) ? 4 : 3;
    pimg.format = PNG_FORMAT_RGBA;
    img->rgba = malloc(PNG_IMAGE_SIZE(pimg));
    if (!png_image_finish_read(&pimg, NULL, img->rgba, 0, NULL)) {
        free(img->rgba); free(img);
        png_image_free(&pimg);
        return NULL;
    }
    return img;
}

EXPORT ws_image *WSNativeImageReader_CreateFromBuffer(const uint8_t *buf, uint32_t size, uint32_t formatHint) {
    ws_image *img = NULL;
    if (!buf || size < 4) { wslog(2, "WSNativeImageReader: empty buffer"); return NULL; }
    int isPng = size >= 8 && memcmp(buf, "\x89PNG\r\n\x1a\n", 8) == 0;
    int isJpeg = buf[0] == 0xFF && buf[1] == 0xD8;
    if (isPng || (!isJpeg && formatHint == FMT_PNG)) img = decode_png(buf, size);
    else if (isJpeg || formatHint == FMT_JPEG) img = decode_jpeg(buf, size);
    if (!img) wslog(2, "WSNativeImageReader: undecodable image");
    return img;
}

EXPORT ws_header WSNativeImageReader_GetHeader(const ws_image *img) {
    ws_header none = {0, 0, 0};
    return img ? img->h : none;
}

EXPORT void WSNativeImageReader_Decompress(const ws_image *img, uint32_t dstFormat, uint8_t *pixels, uint32_t rowStride) {
    if (!img || !pixels) return;
    for (uint32_t y = 0; y < img->h.height; y++) {
        const uint8_t *src = img->rgba + (size_t)y * img->h.width * 4;
        uint8_t *dst = pixels + (size_t)y * rowStride;
        for (uint32_t x = 0; x < img->h.width; x++, src += 4) {
            switch (dstFormat) {
            case TEX_RGB24: dst[0] = src[0]; dst[1] = src[1]; dst[2] = src[2]; dst += 3; break;
            case TEX_BGRA32: dst[0] = src[2]; dst[1] = src[1]; dst[2] = src[0]; dst[3] = src[3]; dst += 4; break;
            default: memcpy(dst, src, 4); dst += 4; break;
            }
        }
    }
}

EXPORT void WSNativeImageReader_Destroy(ws_image *img) {
    if (!img) return;
    free(img->rgba);
    free(img);
}

/* ---- encoders ---- */
typedef struct { void *ptr; uint32_t size; } buffer_info;
enum { FLUSH_NONE = 0, FLUSH_START = 1, FLUSH_END = 2 };
typedef uint32_t (*flush_cb)(void *data, buffer_info *buffer, uint32_t flags);
typedef uint32_t (*write_cb)(void *data, buffer_info buffer);

static uint32_t src_components(uint32_t fmt) { return fmt == TEX_RGB24 ? 3 : 4; }

struct jdest { struct jpeg_destination_mgr mgr; flush_cb cb; void *data; buffer_info buf; int failed; };
static void jd_init(j_compress_ptr c) {
    struct jdest *d = (struct jdest *)c->dest;
    d->buf.ptr = NULL; d->buf.size = 0;
    if (d->cb(d->data, &d->buf, FLUSH_START) != 0 || !d->buf.ptr) { d->failed = 1; c->err->error_exit((j_common_ptr)c); }
    d->mgr.next_output_byte = d->buf.ptr;
    d->mgr.free_in_buffer = d->buf.size;
}
static boolean jd_empty(j_compress_ptr c) {
    struct jdest *d = (struct jdest *)c->dest;
    uint32_t full = d->buf.size;
    d->buf.size = full;
    if (d->cb(d->data, &d->buf, FLUSH_NONE) != 0) { d->failed = 1; c->err->error_exit((j_common_ptr)c); }
    d->mgr.next_output_byte = d->buf.ptr;
    d->mgr.free_in_buffer = d->buf.size;
    return TRUE;
}
static void jd_term(j_compress_ptr c) {
    struct jdest *d = (struct jdest *)c->dest;
    d->buf.size = (uint32_t)(d->mgr.next_output_byte - (JOCTET *)d->buf.ptr);
    if (d->cb(d->data, &d->buf, FLUSH_END) != 0) d->failed = 1;
}

EXPORT int32_t JpegCompressToStream(const ws_header *info, uint32_t srcFormat, const uint8_t *data, void *cbData, flush_cb cb) {
    struct jpeg_compress_struct cinfo;
    struct jerr err;
    struct jdest dest;
    if (!info || !data || !cb || !info->width || !info->height) return -1;
    uint32_t comps = src_components(srcFormat);
    uint8_t *row = malloc((size_t)info->width * 3);
    memset(&dest, 0, sizeof dest);
    cinfo.err = jpeg_std_error(&err.mgr);
    err.mgr.error_exit = jerr_exit;
    err.mgr.output_message = jerr_quiet;
    if (setjmp(err.jump)) {
        jpeg_destroy_compress(&cinfo);
        free(row);
        wslog(2, "JpegCompressToStream failed");
        return -1;
    }
    jpeg_create_compress(&cinfo);
    dest.mgr.init_destination = jd_init;
    dest.mgr.empty_output_buffer = jd_empty;
    dest.mgr.term_destination = jd_term;
    dest.cb = cb;
    dest.data = cbData;
    cinfo.dest = &dest.mgr;
    cinfo.image_width = info->width;
    cinfo.image_height = info->height;
    cinfo.input_components = 3;
    cinfo.in_color_space = JCS_RGB;
    jpeg_set_defaults(&cinfo);
    jpeg_set_quality(&cinfo, 90, TRUE);
    jpeg_start_compress(&cinfo, TRUE);
    while (cinfo.next_scanline < cinfo.image_height) {
        const uint8_t *src = data + (size_t)cinfo.next_scanline * info->width * comps;
        for (uint32_t x = 0; x < info->width; x++) memcpy(row + x * 3, src + x * comps, 3);
        jpeg_write_scanlines(&cinfo, &row, 1);
    }
    jpeg_finish_compress(&cinfo);
    jpeg_destroy_compress(&cinfo);
    free(row);
    return dest.failed ? -1 : 0;
}

EXPORT int32_t PNGCompressToStream(const ws_header *info, uint32_t srcFormat, const uint8_t *data, void *cbData, write_cb cb) {
    png_image pimg;
    png_alloc_size_t size = 0;
    if (!info || !data || !cb || !info->width || !info->height) return -1;
    memset(&pimg, 0, sizeof pimg);
    pimg.version = PNG_IMAGE_VERSION;
    pimg.width = info->width;
    pimg.height = info->height;
    pimg.format = srcFormat == TEX_RGB24 ? PNG_FORMAT_RGB : PNG_FORMAT_RGBA;
    if (!png_image_write_get_memory_size(pimg, size, 0, data, 0, NULL)) return -1;
    void *mem = malloc(size);
    if (!png_image_write_to_memory(&pimg, mem, &size, 0, data, 0, NULL)) { free(mem); wslog(2, "PNGCompressToStream failed"); return -1; }
    buffer_info b = { mem, (uint32_t)size };
    uint32_t r = cb(cbData, b);
    free(mem);
    return r == 0 ? 0 : -1;
}

/* ---- audio ---- */
enum { WSA_OK = 0, WSA_ERROR = 1, WSA_NOT_INITIALIZED = 2, WSA_INVALID_HANDLE = 3, WSA_INVALID_ARGUMENT = 4, WSA_TOO_MANY_STREAMS = 8 };
enum { DEV_INPUT = 1, DEV_OUTPUT = 2 };
#define INPUT_HANDLE 1u
#define OUTPUT_HANDLE 2u
#define MAX_STREAMS 8
#define MAX_QUEUE 64

typedef struct { uint32_t sampleRate, channelCount; } ws_format;
typedef struct { void *ptr; int32_t size; } ws_buffer;
typedef struct { uint16_t *name, *guid; uint8_t type; } ws_device_info;
typedef void (*notify_cb)(uint32_t);
typedef void (*stream_cb)(void);
typedef void (*stream_cb2)(uint32_t);

typedef struct {
    int used, running, quit;
    uint32_t device;
    ws_format fmt;
    stream_cb cb;
    stream_cb2 cb2;
    ws_buffer queue[MAX_QUEUE];
    int head, count;
    pthread_t thread;
    pthread_mutex_t lock;
    FILE *file;
} ws_stream;

static int g_audio_init;
static notify_cb g_notify;
static ws_stream g_streams[MAX_STREAMS];
static uint32_t g_output_hint = OUTPUT_HANDLE;

EXPORT int32_t ws_audio_init(void) {
    if (!g_audio_init) { g_audio_init = 1; if (g_notify) g_notify(1); }
    return WSA_OK;
}
EXPORT int32_t ws_audio_set_notification_callback(notify_cb cb) { g_notify = cb; return WSA_OK; }
EXPORT int32_t ws_audio_update(void) { return g_audio_init ? WSA_OK : WSA_NOT_INITIALIZED; }

static int32_t device_list(uint32_t handle, uint32_t **out, uint32_t *count) {
    if (!g_audio_init) { *out = NULL; *count = 0; return WSA_NOT_INITIALIZED; }
    *out = malloc(sizeof(uint32_t)); /* freed by the caller with FreeCoTaskMem (free) */
    **out = handle;
    *count = 1;
    return WSA_OK;
}
EXPORT int32_t ws_audio_get_inputs(uint32_t **devs, uint32_t *count) { return device_list(INPUT_HANDLE, devs, count); }
EXPORT int32_t ws_audio_get_outputs(uint32_t **devs, uint32_t *count) { return device_list(OUTPUT_HANDLE, devs, count); }

static uint16_t *utf16(const char *s) {
    size_t n = strlen(s);
    uint16_t *w = malloc((n + 1) * 2);
    for (size_t i = 0; i <= n; i++) w[i] = (unsigned char)s[i];
    return w;
}

EXPORT int32_t ws_audio_device_get_info(uint32_t handle, ws_device_info *info) {
    if (handle != INPUT_HANDLE && handle != OUTPUT_HANDLE) return WSA_INVALID_HANDLE;
    info->name = utf16(handle == INPUT_HANDLE ? "Stand-in Microphone" : "Stand-in Speakers");
    info->guid = utf16(handle == INPUT_HANDLE ? "standin-input-0" : "standin-output-0");
    info->type = handle == INPUT_HANDLE ? DEV_INPUT : DEV_OUTPUT;
    return WSA_OK;
}

EXPORT int32_t ws_audio_set_output_device_handle(uint32_t handle) {
    if (handle != OUTPUT_HANDLE) return WSA_INVALID_HANDLE;
    g_output_hint = handle;
    return WSA_OK;
}

static ws_stream *stream_of(uint32_t h) { return h >= 1 && h <= MAX_STREAMS && g_streams[h - 1].used ? &g_streams[h - 1] : NULL; }

EXPORT int32_t ws_audio_device_open_stream(uint32_t device, uint32_t *stream) {
    if (!g_audio_init) return WSA_NOT_INITIALIZED;
    if (device != INPUT_HANDLE && device != OUTPUT_HANDLE) return WSA_INVALID_HANDLE;
    for (uint32_t i = 0; i < MAX_STREAMS; i++) {
        if (g_streams[i].used) continue;
        memset(&g_streams[i], 0, sizeof g_streams[i]);
        g_streams[i].used = 1;
        g_streams[i].device = device;
        g_streams[i].fmt.sampleRate = 48000;
        g_streams[i].fmt.channelCount = 1;
        pthread_mutex_init(&g_streams[i].lock, NULL);
        *stream = i + 1;
        return WSA_OK;
    }
    return WSA_TOO_MANY_STREAMS;
}

EXPORT int32_t ws_audio_get_default_format(uint32_t h, ws_format *fmt) {
    ws_stream *s = stream_of(h);
    if (!s) return WSA_INVALID_HANDLE;
    fmt->sampleRate = 48000;
    fmt->channelCount = 1;
    return WSA_OK;
}

static int32_t stream_setup(uint32_t h, const ws_format *fmt, uint32_t bufferCount) {
    ws_stream *s = stream_of(h);
    if (!s) return WSA_INVALID_HANDLE;
    if (!fmt || !fmt->sampleRate || !fmt->channelCount || bufferCount > MAX_QUEUE) return WSA_INVALID_ARGUMENT;
    s->fmt = *fmt;
    return WSA_OK;
}
EXPORT int32_t ws_audio_stream_init(uint32_t h, const ws_format *fmt, uint32_t bufferCount, stream_cb cb) {
    int32_t r = stream_setup(h, fmt, bufferCount);
    if (r == WSA_OK) stream_of(h)->cb = cb;
    return r;
}
EXPORT int32_t ws_audio_stream_initv2(uint32_t h, const ws_format *fmt, uint32_t bufferCount, uint32_t *enableAEC, stream_cb2 cb) {
    int32_t r = stream_setup(h, fmt, bufferCount);
    if (r != WSA_OK) return r;
    stream_of(h)->cb2 = cb;
    if (enableAEC) *enableAEC = 0; /* no echo cancellation here */
    return WSA_OK;
}

EXPORT int32_t ws_audio_stream_enqueue_buffer(uint32_t h, const ws_buffer *b) {
    ws_stream *s = stream_of(h);
    if (!s) return WSA_INVALID_HANDLE;
    if (!b || !b->ptr || b->size <= 0) return WSA_INVALID_ARGUMENT;
    pthread_mutex_lock(&s->lock);
    int32_t r = WSA_OK;
    if (s->count == MAX_QUEUE) r = 9; /* BufferOverflow */
    else { s->queue[(s->head + s->count) % MAX_QUEUE] = *b; s->count++; }
    pthread_mutex_unlock(&s->lock);
    return r;
}

/* one buffer a period: the input fills it from its file (or silence), the output keeps it */
static void *stream_thread(void *arg) {
    ws_stream *s = arg;
    while (!s->quit) {
        ws_buffer b = {0, 0};
        pthread_mutex_lock(&s->lock);
        if (s->count > 0) { b = s->queue[s->head]; s->head = (s->head + 1) % MAX_QUEUE; s->count--; }
        pthread_mutex_unlock(&s->lock);
        if (!b.ptr) { usleep(2000); continue; }
        if (s->device == INPUT_HANDLE) {
            size_t got = s->file ? fread(b.ptr, 1, (size_t)b.size, s->file) : 0;
            if (got < (size_t)b.size) memset((uint8_t *)b.ptr + got, 0, (size_t)b.size - got);
        } else if (s->file) {
            fwrite(b.ptr, 1, (size_t)b.size, s->file);
            fflush(s->file);
        }
        double seconds = (double)b.size / (4.0 * s->fmt.sampleRate * s->fmt.channelCount);
        struct timespec ts = { (time_t)seconds, (long)((seconds - (time_t)seconds) * 1e9) };
        nanosleep(&ts, NULL);
        if (s->cb2) s->cb2((uint32_t)(s - g_streams) + 1);
        else if (s->cb) s->cb();
    }
    return NULL;
}

EXPORT int32_t ws_audio_stream_start(uint32_t h) {
    ws_stream *s = stream_of(h);
    if (!s) return WSA_INVALID_HANDLE;
    if (s->running) return WSA_OK;
    const char *path = getenv(s->device == INPUT_HANDLE ? "WS_AUDIO_INPUT_FILE" : "WS_AUDIO_OUTPUT_FILE");
    if (path && *path) {
        s->file = fopen(path, s->device == INPUT_HANDLE ? "rb" : "ab");
        if (s->file && s->device == INPUT_HANDLE && strstr(path, ".wav")) fseek(s->file, 44, SEEK_SET);
    }
    s->quit = 0;
    s->running = 1;
    pthread_create(&s->thread, NULL, stream_thread, s);
    return WSA_OK;
}

EXPORT int32_t ws_audio_stream_stop(uint32_t h) {
    ws_stream *s = stream_of(h);
    if (!s) return WSA_INVALID_HANDLE;
    if (!s->running) return WSA_OK;
    s->quit = 1;
    pthread_join(s->thread, NULL);
    s->running = 0;
    if (s->file) { fclose(s->file); s->file = NULL; }
    return WSA_OK;
}

EXPORT int32_t ws_audio_stream_close(uint32_t h) {
    ws_stream *s = stream_of(h);
    if (!s) return WSA_INVALID_HANDLE;
    ws_audio_stream_stop(h);
    pthread_mutex_destroy(&s->lock);
    s->used = 0;
    return WSA_OK;
}

EXPORT void ws_audio_shutdown(void) {
    for (uint32_t i = 0; i < MAX_STREAMS; i++) if (g_streams[i].used) ws_audio_stream_close(i + 1);
    g_audio_init = 0;
}
