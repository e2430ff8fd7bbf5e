/* Stands in for the maker's native audio output raldenix_audio, a device that is not rebuilt here.
 * It has one output device, which makes no sound: the frames pushed fill a buffer of a fifth of a
 * second, and the device takes them from it at the sample rate's pace, counting them as played. So the
 * program's audio clock, monitor mix, meters and live loudness run as they would on a real device. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <time.h>

#define API __attribute__((visibility("default")))

static const char DEVICE_NAME[] = "Stand-in output (silent)";

typedef struct {
    int channels, rate, running;
    int64_t capacity, buffered; /* frames */
    uint64_t played;
    double due;                 /* frames the device could have taken but the buffer did not hold yet */
    struct timespec last;
    float gain;
    pthread_mutex_t lock;
} device;

static double seconds_between(const struct timespec *a, const struct timespec *b)
{
    return (double)(b->tv_sec - a->tv_sec) + (double)(b->tv_nsec - a->tv_nsec) / 1e9;
}

/* The device's side: since the last look it has taken rate x elapsed frames, as many as the buffer
 * held; what it wanted beyond that it played as silence, which is not counted. */
static void drain(device *d)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    if (d->running) {
        d->due += seconds_between(&d->last, &now) * d->rate;
        int64_t take = (int64_t)d->due;
        if (take > d->buffered) take = d->buffered;
        d->buffered -= take;
        d->played += (uint64_t)take;
        d->due = d->buffered > 0 ? d->due - (double)take : 0;
    }
    d->last = now;
}

API void *raldenix_audio_create(int channels, int sampleRate)
{
    if (channels < 1 || sampleRate < 1) return NULL;
    device *d = calloc(1, sizeof *d);
    if (!d) return NULL;
    d->channels = channels;
    d->rate = sampleRate;
    d->capacity = sampleRate / 5 > 0 ? sampleRate / 5 : 1;
    d->gain = 1.0f;
    pthread_mutex_init(&d->lock, NULL);
    clock_gettime(CLOCK_MONOTONIC, &d->last);
    return d;
}

API int raldenix_audio_device_count(void) { return 1; }

API int raldenix_audio_device_name(int index, unsigned char *buf, int buflen)
{
    int len = (int)strlen(DEVICE_NAME);
    if (index != 0 || !buf || buflen <= 0) return 0;
    memcpy(buf, DEVICE_NAME, (size_t)(len < buflen ? len : buflen));
    return len;
}

API void *raldenix_audio_create_on_device(int channels, int sampleRate, int deviceIndex)
{
    return deviceIndex == 0 ? raldenix_audio_create(channels, sampleRate) : NULL;
}

API int raldenix_audio_start(void *h)
{
    device *d = h;
    if (!d) return -1;
    pthread_mutex_lock(&d->lock);
    drain(d);
    d->running = 1;
    pthread_mutex_unlock(&d->lock);
    return 0;
}

/* Frames accepted from the interleaved floats: as many as the buffer has room for (0 when full). */
API int raldenix_audio_push(void *h, const float *frames, int frameCount)
{
    device *d = h;
    if (!d || !frames || frameCount <= 0) return 0;
    pthread_mutex_lock(&d->lock);
    drain(d);
    int64_t room = d->capacity - d->buffered;
    int took = (int)(frameCount < room ? frameCount : room);
    d->buffered += took;
    pthread_mutex_unlock(&d->lock);
    return took;
}

API uint64_t raldenix_audio_frames_played(void *h)
{
    device *d = h;
    if (!d) return 0;
    pthread_mutex_lock(&d->lock);
    drain(d);
    uint64_t played = d->played;
    pthread_mutex_unlock(&d->lock);
    return played;
}

API void raldenix_audio_set_volume(void *h, float gain)
{
    device *d = h;
    if (!d) return;
    pthread_mutex_lock(&d->lock);
    d->gain = gain;
    pthread_mutex_unlock(&d->lock);
}

API void raldenix_audio_stop(void *h)
{
    device *d = h;
    if (!d) return;
    pthread_mutex_lock(&d->lock);
    drain(d);
    d->running = 0;
    pthread_mutex_unlock(&d->lock);
}

API void raldenix_audio_destroy(void *h)
{
    device *d = h;
    if (!d) return;
    pthread_mutex_destroy(&d->lock);
    free(d);
}
