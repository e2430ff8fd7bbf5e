/* Stands in for the maker's native MXF reader raldenix_asdcp (ABI version 3), which can't be had.
 * Reads SMPTE and Interop MXF track files by their KLV structure: JPEG 2000 picture frames, PCM
 * sound, timed-text XML with its ancillary resources, and the key id of an encrypted track.
 * With a key set, encrypted triplets (SMPTE 429-6, AES-128-CBC) are decrypted through OpenSSL. */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <unistd.h>
#include <openssl/evp.h>

#define API __attribute__((visibility("default")))
enum { OK = 0, E_OPEN = -1, E_FORMAT = -2, E_RANGE = -3, E_BUFFER = -4, E_ARG = -5, E_INTERNAL = -6 };
enum { K_PIC = 0x15, K_SND = 0x16, K_TT = 0x17, K_GS = 0x100 };

static __thread char g_err[512];

static int fail(int rc, const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(g_err, sizeof g_err, fmt, ap);
    va_end(ap);
    return rc;
}

typedef struct { int64_t off, len, srclen, start; int enc; uint32_t sid; } elem; /* value offset/length */
typedef struct { uint16_t tag; uint8_t ul[16]; } primer_entry;
typedef struct { uint32_t id; char sym[64]; } label;
typedef struct { uint8_t uuid[16]; uint32_t sid; } resdesc;

typedef struct {
    int kind, smpte, encrypted, has_key_id, has_key, track; /* track: element count/type/number of the first element */
    int fd;
    pthread_mutex_t lock;
    elem *el; int nel, cel;
    elem *gs; int ngs, cgs;
    primer_entry *pr; int npr;
    label lab[64]; int nlab;
    resdesc rd[256]; int nrd;
    double er; int64_t duration;
    int channels, bits, block_align; double sample_rate;
    uint8_t key_id[16], key[16];
    int64_t cache_idx; uint8_t *cache;
} mxf;

static const uint8_t UL_PREFIX[4] = { 0x06, 0x0e, 0x2b, 0x34 };

static int64_t rd(const mxf *m, int64_t off, void *buf, int64_t n)
{
    int64_t got = 0;
    while (got < n) {
        ssize_t r = pread(m->fd, (uint8_t *)buf + got, (size_t)(n - got), (off_t)(off + got));
        if (r < 0 && errno == EINTR) continue;
        if (r <= 0) break;
        got += r;
    }
    return got;
}

static int tail_is(const uint8_t *k, const char *tail8)
{
    return memcmp(k, UL_PREFIX, 4) == 0 && memcmp(k + 8, tail8, 8) == 0;
}

static uint64_t be(const uint8_t *p, int n)
{
    uint64_t v = 0;
    while (n--) v = (v << 8) | *p++;
    return v;
}

static const uint8_t *ber(const uint8_t *p, const uint8_t *end, uint64_t *len)
{
    if (p >= end) return NULL;
    if (*p < 0x80) { *len = *p; return p + 1; }
    int n = *p & 0x7f;
    if (n > 8 || p + 1 + n > end) return NULL;
    *len = be(p + 1, n);
    return p + 1 + n;
}


static int push(elem **a, int *n, int *cap, elem e)
{
    if (*n == *cap) {
        int c = *cap ? *cap * 2 : 256;
        elem *p = realloc(*a, (size_t)c * sizeof(elem));
        if (!p) return -1;
        *a = p; *cap = c;
    }
    (*a)[(*n)++] = e;
    return 0;
}

static const uint8_t *primer_ul(const mxf *m, uint16_t tag)
{
    for (int i = 0; i < m->npr; i++)
        if (m->pr[i].tag == tag) return m->pr[i].ul;
    return NULL;
}

/* Triplet value: ContextID, PlaintextOffset, SourceKey, SourceLength, then the encrypted source value. */
static int parse_triplet(const uint8_t *v, uint64_t n, uint64_t *ptoff, const uint8_t **srckey,
                         uint64_t *srclen, const uint8_t **esv, uint64_t *esvlen)
{
    const uint8_t *p = v, *end = v + n;
    uint64_t l;
    if (!(p = ber(p, end, &l)) || l != 16 || (p += 16) > end) return -1;
    if (!(p = ber(p, end, &l)) || l != 8 || p + 8 > end) return -1;
    *ptoff = be(p, 8); p += 8;
    if (!(p = ber(p, end, &l)) || l != 16 || p + 16 > end) return -1;
    *srckey = p; p += 16;
    if (!(p = ber(p, end, &l)) || l != 8 || p + 8 > end) return -1;
    *srclen = be(p, 8); p += 8;
    if (!(p = ber(p, end, &l))) return -1;
    *esv = p;
    *esvlen = l <= (uint64_t)(end - p) ? l : (uint64_t)(end - p);
    return 0;
}

/* Only the first essence track of the kind is read, e.g. the left eye of a stereoscopic picture file. */
static int same_track(mxf *m, const uint8_t *k)
{
    int t = (k[13] << 16) | (k[14] << 8) | k[15];
    if (m->track < 0) m->track = t;
    return m->track == t;
}

static void parse_set(mxf *m, const uint8_t *k, const uint8_t *v, int64_t n)
{
    int type = k[14];
    int desc = memcmp(k + 8, "\x0d\x01\x01\x01\x01\x01", 6) == 0;
    int crypto = memcmp(k + 8, "\x0d\x01\x04\x01\x02\x02\x00\x00", 8) == 0;
    int wanted = desc && ((m->kind == K_PIC && (type == 0x27 || type == 0x28 || type == 0x29))
                       || (m->kind == K_SND && (type == 0x42 || type == 0x47 || type == 0x48))
                       || (m->kind == K_TT && type == 0x64));
    label lb = { 0, "" };
    resdesc rd;
    int have_uuid = 0, have_sid = 0;
    memset(&rd, 0, sizeof rd);
    if (crypto) m->encrypted = 1;
    for (int64_t p = 0; p + 4 <= n;) {
        uint16_t tag = (uint16_t)be(v + p, 2);
        int64_t len = (int64_t)be(v + p + 2, 2);
        const uint8_t *x = v + p + 4;
        if (p + 4 + len > n) break;
        const uint8_t *ul = tag >= 0x8000 ? primer_ul(m, tag) : NULL;
        if (wanted) {
            if (tag == 0x3001 && len == 8 && be(x + 4, 4)) m->er = (double)(int32_t)be(x, 4) / (double)(int32_t)be(x + 4, 4);
            else if (tag == 0x3002 && len == 8) m->duration = (int64_t)be(x, 8);
            else if (tag == 0x3d03 && len == 8 && be(x + 4, 4)) m->sample_rate = (double)(int32_t)be(x, 4) / (double)(int32_t)be(x + 4, 4);
            else if (tag == 0x3d07 && len == 4) m->channels = (int)be(x, 4);
            else if (tag == 0x3d01 && len == 4) m->bits = (int)be(x, 4);
            else if (tag == 0x3d0a && len == 2) m->block_align = (int)be(x, 2);
        }
        if (crypto && ul && len == 16 && tail_is(ul, "\x02\x09\x03\x01\x02\x00\x00\x00")) {
            memcpy(m->key_id, x, 16);
            m->has_key_id = 1;
        }
        if (desc && type == 0x6b && ul) {
            if (tail_is(ul, "\x01\x03\x07\x01\x02\x00\x00\x00")) {
                int j = 0;
                for (int64_t i = 0; i + 1 < len && j < 63; i += 2) /* UTF-16BE, ASCII symbols */
                    if (x[i] == 0 && x[i + 1]) lb.sym[j++] = (char)x[i + 1];
                lb.sym[j] = 0;
            } else if (tail_is(ul, "\x01\x03\x04\x0a\x00\x00\x00\x00") && len == 4) lb.id = (uint32_t)be(x, 4);
        }
        if (desc && type == 0x65 && tag != 0x3c0a) {
            int utf16 = 1;
            for (int i = 0; i < 16 && len == 16; i += 2) utf16 &= x[i] == 0;
            if (len == 16 && !utf16 && !have_uuid) { memcpy(rd.uuid, x, 16); have_uuid = 1; }
            else if (len == 4 && !have_sid) { rd.sid = (uint32_t)be(x, 4); have_sid = 1; }
        }
        p += 4 + len;
    }
    if (desc && type == 0x6b && m->kind == K_SND && m->nlab < 64) m->lab[m->nlab++] = lb;
    if (desc && type == 0x65 && m->kind == K_TT && m->nrd < 256) m->rd[m->nrd++] = rd;
}

static void mxf_free(mxf *m)
{
    if (!m) return;
    if (m->fd >= 0) close(m->fd);
    pthread_mutex_destroy(&m->lock);
    free(m->el); free(m->gs); free(m->pr); free(m->cache);
    OPENSSL_cleanse(m->key, sizeof m->key);
    free(m);
}

static int scan(mxf *m)
{
    uint8_t k[25], buf[256];
    int64_t pos = 0, len = 0;
    int in_header = 0, first = 1;
    uint32_t sid = 0;
    /* A run-in of up to 64 KiB may come before the header partition pack. */
    for (int64_t i = 0; i < 65536; i++) {
        if (rd(m, i, k, 16) != 16) break;
        if (memcmp(k, UL_PREFIX, 4) == 0 && k[4] == 0x02 && k[5] == 0x05 && memcmp(k + 8, "\x0d\x01\x02\x01\x01\x02", 6) == 0) { pos = i; first = 0; break; }
    }
    if (first) return fail(E_OPEN, "not an MXF file: no header partition pack");
    for (;;) {
        int64_t got = rd(m, pos, k, 25);
        uint64_t l;
        const uint8_t *vp = got >= 17 ? ber(k + 16, k + got, &l) : NULL;
        if (!vp || memcmp(k, UL_PREFIX, 4) != 0 || (int64_t)l < 0) break;
        int64_t off = pos + (vp - k);
        len = (int64_t)l;
        if (k[4] == 0x02 && k[5] == 0x05 && memcmp(k + 8, "\x0d\x01\x02\x01\x01", 5) == 0 && k[13] >= 2 && k[13] <= 4) {
            got = rd(m, off, buf, len < 88 ? len : 88);
            if (got >= 64) sid = (uint32_t)be(buf + 60, 4);
            if (k[13] == 0x02 && in_header == 0 && got >= 80) m->smpte = !(buf[64 + 7] == 0x01 && buf[64 + 12] == 0x10); /* MXF Interop writes the version-1 OPAtom label */
            in_header = k[13] == 0x02 && in_header >= 0 ? 1 : -1;
        } else if (in_header == 1 && k[4] == 0x02 && k[5] == 0x05 && tail_is(k, "\x0d\x01\x02\x01\x01\x05\x01\x00")) {
            if (len >= 8 && len < (1 << 24)) {
                uint8_t *v = malloc((size_t)len);
                if (!v) return fail(E_INTERNAL, "out of memory");
                if (rd(m, off, v, len) == len) {
                    uint32_t cnt = (uint32_t)be(v, 4), isz = (uint32_t)be(v + 4, 4);
                    free(m->pr);
                    m->pr = calloc(cnt ? cnt : 1, sizeof(primer_entry));
                    m->npr = 0;
                    for (uint32_t i = 0; m->pr && isz == 18 && i < cnt && 8 + (int64_t)(i + 1) * 18 <= len; i++) {
                        m->pr[i].tag = (uint16_t)be(v + 8 + i * 18, 2);
                        memcpy(m->pr[i].ul, v + 10 + i * 18, 16);
                        m->npr++;
                    }
                }
                free(v);
            }
        } else if (in_header == 1 && k[4] == 0x02 && k[5] == 0x53) {
            if (len < (1 << 20)) {
                uint8_t *v = malloc(len ? (size_t)len : 1);
                if (!v) return fail(E_INTERNAL, "out of memory");
                if (rd(m, off, v, len) == len) parse_set(m, k, v, len);
                free(v);
            }
        } else if (k[4] == 0x01 && k[5] == 0x02 && memcmp(k + 8, "\x0d\x01\x03\x01", 4) == 0) {
            elem e = { off, len, len, 0, 0, sid };
            if (k[12] == m->kind && same_track(m, k) && push(&m->el, &m->nel, &m->cel, e)) return fail(E_INTERNAL, "out of memory");
        } else if (k[4] == 0x01 && tail_is(k, "\x0d\x01\x05\x09\x01\x00\x00\x00")) {
            elem e = { off, len, len, 0, 0, sid };
            if (push(&m->gs, &m->ngs, &m->cgs, e)) return fail(E_INTERNAL, "out of memory");
        } else if (k[4] == 0x02 && k[5] == 0x04 && tail_is(k, "\x0d\x01\x03\x01\x02\x7e\x01\x00")) {
            got = rd(m, off, buf, len < (int64_t)sizeof buf ? len : (int64_t)sizeof buf);
            uint64_t ptoff, srclen, esvlen;
            const uint8_t *srckey, *esv;
            if (parse_triplet(buf, (uint64_t)got, &ptoff, &srckey, &srclen, &esv, &esvlen))
                return fail(E_OPEN, "malformed encrypted triplet at offset %lld", (long long)pos);
            elem e = { off, len, (int64_t)srclen, 0, 1, sid };
            m->encrypted = 1;
            if (tail_is(srckey, "\x0d\x01\x05\x09\x01\x00\x00\x00")) {
                if (push(&m->gs, &m->ngs, &m->cgs, e)) return fail(E_INTERNAL, "out of memory");
            } else if (memcmp(srckey + 8, "\x0d\x01\x03\x01", 4) == 0 && srckey[12] == m->kind && same_track(m, srckey)) {
                if (push(&m->el, &m->nel, &m->cel, e)) return fail(E_INTERNAL, "out of memory");
            }
        }
        pos = off + len;
    }
    int64_t start = 0;
    for (int i = 0; i < m->nel; i++) { m->el[i].start = start; start += m->el[i].srclen; }
    return OK;
}

static int decrypt(const uint8_t key[16], const uint8_t *v, int64_t n, uint8_t *out, int64_t outcap)
{
    uint64_t ptoff, srclen, esvlen;
    const uint8_t *srckey, *esv;
    if (parse_triplet(v, (uint64_t)n, &ptoff, &srckey, &srclen, &esv, &esvlen) || esvlen < 32 + ptoff
        || (esvlen - 32 - ptoff) % 16 || srclen > (uint64_t)outcap || srclen < ptoff || srclen - ptoff > esvlen - 32 - ptoff)
        return fail(E_FORMAT, "malformed encrypted triplet");
    EVP_CIPHER_CTX *c = EVP_CIPHER_CTX_new();
    uint8_t chk[32];
    int o = 0, rc = OK;
    int64_t ctlen = (int64_t)(esvlen - 32 - ptoff);
    uint8_t *tmp = malloc(ctlen ? (size_t)ctlen + 16 : 16);
    if (!c || !tmp || !EVP_DecryptInit_ex(c, EVP_aes_128_cbc(), NULL, key, esv) || !EVP_CIPHER_CTX_set_padding(c, 0)
        || !EVP_DecryptUpdate(c, chk, &o, esv + 16, 16)) rc = fail(E_INTERNAL, "AES-128-CBC setup failed");
    else if (memcmp(chk, "CHUKCHUKCHUKCHUK", 16) != 0) rc = fail(E_FORMAT, "the key does not decrypt this essence (check value mismatch)");
    else if (ctlen && !EVP_DecryptUpdate(c, tmp, &o, esv + 32 + ptoff, (int)ctlen)) rc = fail(E_INTERNAL, "AES-128-CBC decryption failed");
    else {
        memcpy(out, esv + 32, ptoff);
        memcpy(out + ptoff, tmp, srclen - ptoff);
    }
    if (tmp) { OPENSSL_cleanse(tmp, (size_t)ctlen); free(tmp); }
    EVP_CIPHER_CTX_free(c);
    return rc;
}

/* Reads an element's plaintext into out (capacity srclen). */
static int load(mxf *m, const elem *e, uint8_t *out)
{
    if (e->enc && !m->has_key) return fail(E_FORMAT, "the essence is encrypted and no key is set");
    uint8_t *v = e->enc ? malloc(e->len ? (size_t)e->len : 1) : out;
    if (!v) return fail(E_INTERNAL, "out of memory");
    int rc = OK;
    if (rd(m, e->off, v, e->len) != e->len)
        rc = fail(E_INTERNAL, "read error at offset %lld", (long long)e->off);
    else if (e->enc) rc = decrypt(m->key, v, e->len, out, e->srclen);
    if (e->enc) free(v);
    return rc;
}

static int check_key(mxf *m, const uint8_t *key16)
{
    elem *e = m->nel ? &m->el[0] : m->ngs ? &m->gs[0] : NULL;
    memcpy(m->key, key16, 16);
    m->has_key = 1;
    if (!e || !e->enc) return OK;
    uint8_t *tmp = malloc(e->srclen ? (size_t)e->srclen : 1);
    if (!tmp) return fail(E_INTERNAL, "out of memory");
    int rc = load(m, e, tmp);
    free(tmp);
    if (rc != OK) m->has_key = 0;
    return rc;
}

static int open_kind(const char *path, int kind, mxf **out)
{
    static const char *names[] = { "JPEG 2000 picture", "PCM sound", "timed text" };
    if (!path || !out) return fail(E_ARG, "null path or handle pointer");
    *out = NULL;
    mxf *m = calloc(1, sizeof *m);
    if (!m) return fail(E_INTERNAL, "out of memory");
    m->kind = kind;
    m->cache_idx = -1;
    m->track = -1;
    pthread_mutex_init(&m->lock, NULL);
    if ((m->fd = open(path, O_RDONLY | O_CLOEXEC)) < 0) { int err = errno; mxf_free(m); return fail(E_OPEN, "cannot open '%s': %s", path, strerror(err)); }
    int rc = scan(m);
    if (rc == OK && m->nel == 0 && !(kind == K_TT && m->nrd))
        rc = fail(E_OPEN, "'%s' holds no %s essence", path, names[kind - K_PIC]);
    if (rc != OK) { mxf_free(m); return rc; }
    if (m->block_align <= 0) m->block_align = m->channels * ((m->bits + 7) / 8);
    *out = m;
    return OK;
}

static int two_call(const uint8_t *data, int64_t n, uint8_t *buf, int64_t *size)
{
    if (!size) return fail(E_ARG, "null size");
    if (buf && *size < n) return fail(E_BUFFER, "buffer holds %lld bytes, %lld needed", (long long)*size, (long long)n);
    if (buf && n) memcpy(buf, data, (size_t)n);
    *size = n;
    return OK;
}

static int read_elem(mxf *m, const elem *e, uint8_t *buf, int64_t *size, int nul)
{
    if (!size) return fail(E_ARG, "null size");
    int64_t n = e->srclen + nul;
    if (!buf || *size < n) return two_call(NULL, n, buf, size);
    int rc = load(m, e, buf);
    if (rc == OK) { if (nul) buf[e->srclen] = 0; *size = n; }
    return rc;
}

#define H(kind_) if (!h) return fail(E_ARG, "null handle"); if (h->kind != (kind_)) return fail(E_FORMAT, "wrong handle type")
#define OUT(p) if (!(p)) return fail(E_ARG, "null output pointer")

API int raldenix_asdcp_abi_version(void) { return 3; }
API const char *raldenix_asdcp_last_error(void) { return g_err; }

/* ---- JPEG 2000 ---- */
API int raldenix_asdcp_jp2k_open(const char *path, mxf **h) { return open_kind(path, K_PIC, h); }
API void raldenix_asdcp_jp2k_close(mxf *h) { mxf_free(h); }
API int raldenix_asdcp_jp2k_frame_count(mxf *h, int *v) { H(K_PIC); OUT(v); *v = h->nel; return OK; }
API int raldenix_asdcp_jp2k_edit_rate(mxf *h, double *v) { H(K_PIC); OUT(v); *v = h->er; return OK; }
API int raldenix_asdcp_jp2k_is_smpte(mxf *h, int *v) { H(K_PIC); OUT(v); *v = h->smpte; return OK; }

API int raldenix_asdcp_jp2k_read_frame(mxf *h, int index, uint8_t *buf, int64_t *size)
{
    H(K_PIC);
    if (index < 0 || index >= h->nel) return fail(E_RANGE, "frame %d out of range [0, %d)", index, h->nel);
    return read_elem(h, &h->el[index], buf, size, 0);
}

static int key_id(mxf *h, uint8_t *out, int *enc)
{
    OUT(enc);
    *enc = h->encrypted;
    if (out) { if (h->has_key_id) memcpy(out, h->key_id, 16); else memset(out, 0, 16); }
    return OK;
}

API int raldenix_asdcp_jp2k_key_id(mxf *h, uint8_t *out, int *enc) { H(K_PIC); return key_id(h, out, enc); }
API int raldenix_asdcp_jp2k_set_key(mxf *h, const uint8_t *key) { H(K_PIC); OUT(key); return check_key(h, key); }

/* ---- PCM ---- */
API int raldenix_asdcp_pcm_open(const char *path, mxf **h) { return open_kind(path, K_SND, h); }
API void raldenix_asdcp_pcm_close(mxf *h) { mxf_free(h); }
API int raldenix_asdcp_pcm_channel_count(mxf *h, int *v) { H(K_SND); OUT(v); *v = h->channels; return OK; }
API int raldenix_asdcp_pcm_sample_rate(mxf *h, int *v) { H(K_SND); OUT(v); *v = (int)(h->sample_rate + 0.5); return OK; }
API int raldenix_asdcp_pcm_bits_per_sample(mxf *h, int *v) { H(K_SND); OUT(v); *v = h->bits; return OK; }
API int raldenix_asdcp_pcm_edit_rate(mxf *h, double *v) { H(K_SND); OUT(v); *v = h->er; return OK; }
API int raldenix_asdcp_pcm_is_smpte(mxf *h, int *v) { H(K_SND); OUT(v); *v = h->smpte; return OK; }

API int raldenix_asdcp_pcm_total_samples(mxf *h, int64_t *v)
{
    H(K_SND); OUT(v);
    int64_t bytes = h->nel ? h->el[h->nel - 1].start + h->el[h->nel - 1].srclen : 0;
    *v = h->block_align > 0 ? bytes / h->block_align : 0;
    return OK;
}

API int raldenix_asdcp_pcm_channel_label(mxf *h, int ch, uint8_t *buf, int64_t *size)
{
    H(K_SND);
    if (ch < 0 || ch >= h->channels) return fail(E_RANGE, "channel %d out of range [0, %d)", ch, h->channels);
    const char *s = "";
    for (int i = 0; i < h->nlab; i++)
        if (h->lab[i].id ? h->lab[i].id == (uint32_t)ch + 1 : i == ch) { s = h->lab[i].sym; break; }
    return two_call((const uint8_t *)s, (int64_t)strlen(s) + 1, buf, size);
}

API int raldenix_asdcp_pcm_read_samples(mxf *h, int64_t start, int count, uint8_t *buf, int64_t *size)
{
    H(K_SND);
    int64_t total;
    raldenix_asdcp_pcm_total_samples(h, &total);
    if (start < 0 || count <= 0 || start >= total)
        return fail(E_RANGE, "samples [%lld, +%d) out of range [0, %lld)", (long long)start, count, (long long)total);
    if (start + count > total) count = (int)(total - start);
    int64_t from = start * h->block_align, n = (int64_t)count * h->block_align;
    if (!buf || *size < n) return two_call(NULL, n, buf, size);
    int lo = 0, hi = h->nel - 1, rc = OK;
    while (lo < hi) { int mid = (lo + hi + 1) / 2; if (h->el[mid].start <= from) lo = mid; else hi = mid - 1; }
    pthread_mutex_lock(&h->lock);
    for (int64_t done = 0; rc == OK && done < n; lo++) {
        elem *e = &h->el[lo];
        int64_t in = from + done - e->start, take = e->srclen - in < n - done ? e->srclen - in : n - done;
        if (e->enc) {
            if (h->cache_idx != lo) {
                free(h->cache);
                h->cache_idx = -1;
                if (!(h->cache = malloc(e->srclen ? (size_t)e->srclen : 1))) { rc = fail(E_INTERNAL, "out of memory"); break; }
                if ((rc = load(h, e, h->cache)) != OK) break;
                h->cache_idx = lo;
            }
            memcpy(buf + done, h->cache + in, (size_t)take);
        } else if (rd(h, e->off + in, buf + done, take) != take)
            rc = fail(E_INTERNAL, "read error at offset %lld", (long long)(e->off + in));
        done += take;
    }
    pthread_mutex_unlock(&h->lock);
    if (rc == OK) *size = n;
    return rc;
}

API int raldenix_asdcp_pcm_key_id(mxf *h, uint8_t *out, int *enc) { H(K_SND); return key_id(h, out, enc); }
API int raldenix_asdcp_pcm_set_key(mxf *h, const uint8_t *key) { H(K_SND); OUT(key); return check_key(h, key); }

/* ---- Timed text ---- */
API int raldenix_asdcp_tt_open_with_key(const char *path, const uint8_t *key, mxf **h)
{
    int rc = open_kind(path, K_TT, h);
    if (rc == OK && key && (rc = check_key(*h, key)) != OK) { mxf_free(*h); *h = NULL; }
    return rc;
}
API int raldenix_asdcp_tt_open(const char *path, mxf **h) { return raldenix_asdcp_tt_open_with_key(path, NULL, h); }
API void raldenix_asdcp_tt_close(mxf *h) { mxf_free(h); }

API int raldenix_asdcp_tt_xml_payload(mxf *h, uint8_t *buf, int64_t *size)
{
    H(K_TT);
    if (!h->nel) return two_call(NULL, 0, buf, size);
    return read_elem(h, &h->el[0], buf, size, 1);
}

API int raldenix_asdcp_tt_is_smpte428(mxf *h, int *v) { H(K_TT); OUT(v); *v = h->smpte; return OK; }
API int raldenix_asdcp_tt_edit_rate(mxf *h, double *v) { H(K_TT); OUT(v); *v = h->er; return OK; }
API int raldenix_asdcp_tt_container_duration(mxf *h, int64_t *v) { H(K_TT); OUT(v); *v = h->duration; return OK; }
API int raldenix_asdcp_tt_resource_count(mxf *h, int *v) { H(K_TT); OUT(v); *v = h->nrd ? h->nrd : h->ngs; return OK; }

static const elem *resource(mxf *h, int i)
{
    if (h->nrd)
        for (int j = 0; j < h->ngs; j++)
            if (h->gs[j].sid == h->rd[i].sid) return &h->gs[j];
    return i < h->ngs ? &h->gs[i] : NULL;
}

API int raldenix_asdcp_tt_resource_id(mxf *h, int i, uint8_t *out)
{
    H(K_TT); OUT(out);
    int n = h->nrd ? h->nrd : h->ngs;
    if (i < 0 || i >= n) return fail(E_RANGE, "resource %d out of range [0, %d)", i, n);
    if (h->nrd) memcpy(out, h->rd[i].uuid, 16); else memset(out, 0, 16);
    return OK;
}

API int raldenix_asdcp_tt_resource_data(mxf *h, int i, uint8_t *buf, int64_t *size)
{
    H(K_TT);
    int n = h->nrd ? h->nrd : h->ngs;
    if (i < 0 || i >= n) return fail(E_RANGE, "resource %d out of range [0, %d)", i, n);
    const elem *e = resource(h, i);
    if (!e) return fail(E_FORMAT, "resource %d has no generic stream partition", i);
    return read_elem(h, e, buf, size, 0);
}

API int raldenix_asdcp_tt_probe_key(const char *path, uint8_t *out, int *enc)
{
    mxf *h;
    OUT(enc);
    int rc = open_kind(path, K_TT, &h);
    if (rc != OK) return rc;
    rc = key_id(h, out, enc);
    mxf_free(h);
    return rc;
}
