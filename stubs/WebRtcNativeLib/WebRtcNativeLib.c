/*
 * Stand-in for the native WebRTC library that 010 (WebRtcNativeSharp, Pinvoke/WebRtcLib.cs) calls, which is
 * not to be had here. It exports the 16 functions 010 declares and keeps connections by id. It has no ICE,
 * DTLS or SRTP and sends no media: CreateOffer answers through the description callback with an SDP offer
 * built from the media asked for, a remote offer is answered with the first codec of each of its media, and
 * a remote answer (or our own answer) makes the connection report Connected through the state callback.
 * Audio and video sent while connected are counted (one packet per call) in the outbound statistics GetStats
 * returns, with the codecs agreed in the SDP. With its description each connection opens a UDP socket on
 * 127.0.0.1 and gives it as a host ICE candidate; plain RTP arriving there is counted in the inbound audio
 * statistics (packets, bytes, loss from the sequence numbers and interarrival jitter as RFC 3550 A.3 and
 * A.8 reckon them, from the kernel's receive times) and not decoded; they name the agreed audio codec.
 * CloseConnection and DisposeConnection report Closed.
 * Built with gcc by stubs/WebRtcNativeLib/WebRtcNativeLib.targets (imported by 010's csproj).
 */
#include <netinet/in.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

enum { STATE_CONNECTED = 2, STATE_CLOSED = 5 };
enum { AUDIO_UNKNOWN = 0, AUDIO_G711 = 1, AUDIO_G722 = 2, AUDIO_OPUS = 3, AUDIO_RED = 4, AUDIO_G711PCMA = 5 };
enum { VIDEO_UNKNOWN = 0, VIDEO_VP8 = 1, VIDEO_VP9 = 2, VIDEO_H264 = 3 };

typedef void (*state_cb)(int state);
typedef void (*description_cb)(const char *type, const char *sdp);
typedef void (*ice_candidate_cb)(const char *mid, int mline, const char *candidate);
typedef void (*audio_cb)(const void *data, int bytes);
typedef void (*video_cb)(void *frame);

/* Layouts of 010's Models/PeerConnectionConfig.cs, OutboundVideoStats.cs and WebRtcStats.cs. */
typedef struct {
    int32_t min_port, max_port;
    const char *stun_url;
    const char *turn[9];
    int32_t max_video_receive_bitrate_kbits;
} peer_connection_config;

typedef struct {
    uint32_t packets_sent;
    double packets_sent_per_second;
    uint64_t bytes_sent;
    double bytes_sent_in_bits_per_second;
    uint64_t retransmitted_packets_sent;
    double retransmitted_packets_send_per_second;
    double target_bitrate;
    int32_t codec;
} outbound_audio_stats;

typedef struct {
    uint32_t packets_sent;
    double packets_sent_per_second;
    uint64_t bytes_sent;
    double bytes_sent_in_bits_per_second;
    uint64_t retransmitted_packets_sent;
    double retransmitted_packets_send_per_second;
    double target_bitrate;
    int32_t codec;
    uint32_t frame_width, frame_height;
    double frames_per_second;
    uint32_t frames_sent;
    uint32_t fir_count, pli_count, nack_count;
    uint64_t qp_sum;
} outbound_video_stats;

typedef struct {
    uint64_t packets, bytes, frames;
} counters;

/* The leading fields of 010's InboundAudioStats up to its codec; the jitter buffer ones stay as given. */
typedef struct {
    double jitter;
    int32_t packets_lost;
    uint32_t packets_received;
    double packets_received_per_second;
    uint64_t bytes_received;
    double bytes_received_in_bits_per_second;
    double jitter_buffer[6];
    uint64_t jitter_buffer_emitted_count;
    int32_t codec;
} inbound_audio_stats;

/* RTP received on the connection's socket; max_seq counts sequence cycles above 16 bits. */
typedef struct {
    int have_seq;
    uint32_t base_seq, max_seq;
    uint64_t packets, bytes, packets_seen, bytes_seen;
    uint32_t last_timestamp;
    double last_arrival, jitter;
} rtp_receive;

typedef struct connection {
    struct connection *next;
    char *id;
    state_cb on_state;
    description_cb on_description;
    ice_candidate_cb on_ice_candidate;
    int state, socket, audio_clock_rate;
    rtp_receive rtp;
    int min_port, max_port, max_video_receive_bitrate_kbits;
    int remote_candidates;
    int scale_down_send, scale_down_receive, receive_format;
    int audio_codec, video_codec;
    uint32_t video_width, video_height;
    counters audio, video, audio_seen, video_seen;
    double stats_time;
} connection;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static connection *connections;

static connection *find(const char *id)
{
    for (connection *c = connections; c; c = c->next)
        if (strcmp(c->id, id) == 0)
            return c;
    return NULL;
}

static double now_seconds(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static void random_token(char *out, int length)
{
    static const char chars[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    for (int i = 0; i < length; i++)
        out[i] = chars[random() % 64];
    out[length] = 0;
}

/* Finds the line "prefix..." from p on, stopping at the end of the media section (the next "m=" line). */
static const char *find_line(const char *p, const char *prefix, int stop_at_section)
{
    size_t n = strlen(prefix);
    for (; p && *p; p = strchr(p, '\n') ? strchr(p, '\n') + 1 : NULL) {
        if (strncmp(p, prefix, n) == 0)
            return p;
        if (stop_at_section && strncmp(p, "m=", 2) == 0)
            return NULL;
    }
    return NULL;
}

static void copy_token(char *out, size_t size, const char *p, const char *stops)
{
    size_t n = p ? strcspn(p, stops) : 0;
    if (n >= size)
        n = size - 1;
    memcpy(out, p ? p : "", n);
    out[n] = 0;
}

static int codec_of(const char *name)
{
    if (strcasecmp(name, "opus") == 0) return AUDIO_OPUS;
    if (strcasecmp(name, "G722") == 0) return AUDIO_G722;
    if (strcasecmp(name, "PCMU") == 0) return AUDIO_G711;
    if (strcasecmp(name, "PCMA") == 0) return AUDIO_G711PCMA;
    if (strcasecmp(name, "red") == 0) return AUDIO_RED;
    if (strcasecmp(name, "VP8") == 0) return VIDEO_VP8;
    if (strcasecmp(name, "VP9") == 0) return VIDEO_VP9;
    if (strcasecmp(name, "H264") == 0) return VIDEO_H264;
    return 0;
}

/* Reads one media section: kind, protocol, first payload type, mid, and the rtpmap and fmtp of that type. */
static const char *read_section(const char *m, char *kind, char *proto, char *pt, char *mid, char *rtpmap,
                                char *fmtp)
{
    char key[32];
    const char *body = strchr(m, '\n') ? strchr(m, '\n') + 1 : "";
    *kind = *proto = *pt = 0;
    sscanf(m, "m=%15s %*s %63s %7s", kind, proto, pt);
    const char *line = find_line(body, "a=mid:", 1);
    copy_token(mid, 32, line ? line + 6 : NULL, "\r\n");
    snprintf(key, sizeof key, "a=rtpmap:%s ", pt);
    line = find_line(body, key, 1);
    copy_token(rtpmap, 64, line ? line + strlen(key) : NULL, "\r\n");
    snprintf(key, sizeof key, "a=fmtp:%s ", pt);
    line = find_line(body, key, 1);
    copy_token(fmtp, 256, line ? line + strlen(key) : NULL, "\r\n");
    return find_line(body, "m=", 0);
}

/* Takes the codecs of the first payload type of each media section. */
static void take_codecs(connection *c, const char *sdp)
{
    char kind[16], proto[64], pt[8], mid[32], rtpmap[64], fmtp[256], name[32];
    for (const char *m = find_line(sdp, "m=", 0); m;) {
        const char *next = read_section(m, kind, proto, pt, mid, rtpmap, fmtp);
        copy_token(name, sizeof name, rtpmap, "/");
        if (strcmp(kind, "audio") == 0) {
            c->audio_codec = codec_of(name);
            c->audio_clock_rate = strchr(rtpmap, '/') ? atoi(strchr(rtpmap, '/') + 1) : 0;
        }
        else if (strcmp(kind, "video") == 0)
            c->video_codec = codec_of(name);
        m = next;
    }
}

static void append(char **sdp, size_t *length, const char *format, ...)
{
    char line[512];
    va_list args;
    va_start(args, format);
    int n = vsnprintf(line, sizeof line, format, args);
    va_end(args);
    *sdp = realloc(*sdp, *length + n + 1);
    memcpy(*sdp + *length, line, n + 1);
    *length += n;
}

static char *session_header(size_t *length, const char *group)
{
    char *sdp = NULL, session[16];
    snprintf(session, sizeof session, "%ld", random());
    *length = 0;
    append(&sdp, length, "v=0\r\no=- %s 2 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n%s", session, group);
    append(&sdp, length, "a=msid-semantic: WMS\r\n");
    return sdp;
}

static void media_section(char **sdp, size_t *length, const char *kind, const char *proto_and_pts,
                          const char *setup, const char *mid)
{
    /* The first section of a description draws the ICE credentials; the others (bundled) share them. */
    static __thread char ufrag[5], pwd[25];
    if (*length && !strstr(*sdp, "a=ice-ufrag:")) {
        random_token(ufrag, 4);
        random_token(pwd, 24);
    }
    append(sdp, length, "m=%s 9 %s\r\nc=IN IP4 0.0.0.0\r\na=rtcp:9 IN IP4 0.0.0.0\r\n", kind, proto_and_pts);
    append(sdp, length, "a=ice-ufrag:%s\r\na=ice-pwd:%s\r\n", ufrag, pwd);
    append(sdp, length, "a=setup:%s\r\na=mid:%s\r\na=sendrecv\r\na=rtcp-mux\r\n", setup, mid);
}

static void report(state_cb on_state, description_cb on_description, const char *type, const char *sdp, int state)
{
    if (on_description && sdp)
        on_description(type, sdp);
    if (on_state && state >= 0)
        on_state(state);
}

/* Opens the connection's UDP socket (once, in its port range where one is set) and returns the candidate. */
static ice_candidate_cb open_socket(connection *c, char *candidate, size_t size)
{
    struct sockaddr_in address = { .sin_family = AF_INET, .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    socklen_t length = sizeof address;
    int one = 1;
    if (c->socket < 0) {
        c->socket = socket(AF_INET, SOCK_DGRAM, 0);
        setsockopt(c->socket, SOL_SOCKET, SO_TIMESTAMPNS, &one, sizeof one);
        int port = c->min_port > 0 && c->max_port >= c->min_port ? c->min_port : 0;
        do {
            address.sin_port = htons(port <= c->max_port ? port : 0);
        } while (bind(c->socket, (struct sockaddr *)&address, sizeof address) != 0 && port++ && port <= c->max_port + 1);
    }
    getsockname(c->socket, (struct sockaddr *)&address, &length);
    snprintf(candidate, size, "candidate:1 1 udp 2130706431 127.0.0.1 %d typ host", ntohs(address.sin_port));
    return c->on_ice_candidate;
}

static void report_candidate(const char *id)
{
    char candidate[96];
    ice_candidate_cb on_ice_candidate = NULL;
    pthread_mutex_lock(&lock);
    connection *c = find(id);
    if (c && c->state != STATE_CLOSED)
        on_ice_candidate = open_socket(c, candidate, sizeof candidate);
    pthread_mutex_unlock(&lock);
    if (on_ice_candidate)
        on_ice_candidate("0", 0, candidate);
}

static double clock_rate(connection *c)
{
    return c->audio_clock_rate > 0 ? c->audio_clock_rate : 48000;
}

/* Takes the RTP datagrams waiting on the socket into the receive counters (RTCP is left aside). */
static void receive_rtp(connection *c)
{
    unsigned char packet[2048], control[256];
    struct iovec part = { packet, sizeof packet };
    struct msghdr message = { .msg_iov = &part, .msg_iovlen = 1, .msg_control = control };
    rtp_receive *r = &c->rtp;
    ssize_t n;
    while (c->socket >= 0 && (message.msg_controllen = sizeof control,
                              (n = recvmsg(c->socket, &message, MSG_DONTWAIT)) >= 0)) {
        int type = packet[1] & 0x7F;
        if (n < 12 || (packet[0] >> 6) != 2 || (type >= 64 && type < 96))
            continue;
        struct timespec ts;
        clock_gettime(CLOCK_REALTIME, &ts);
        for (struct cmsghdr *m = CMSG_FIRSTHDR(&message); m; m = CMSG_NXTHDR(&message, m))
            if (m->cmsg_level == SOL_SOCKET && m->cmsg_type == SCM_TIMESTAMPNS)
                memcpy(&ts, CMSG_DATA(m), sizeof ts);
        double arrival = ts.tv_sec + ts.tv_nsec / 1e9;
        uint32_t seq = packet[2] << 8 | packet[3];
        uint32_t timestamp = (uint32_t)packet[4] << 24 | packet[5] << 16 | packet[6] << 8 | packet[7];
        if (!r->have_seq) {
            r->have_seq = 1;
            r->base_seq = r->max_seq = seq;
        } else {
            uint16_t delta = (uint16_t)(seq - (r->max_seq & 0xFFFF));
            if (delta < 0x8000)
                r->max_seq += delta;
            /* Difference of the transit times of this packet and the one before, in seconds. */
            double d = arrival - r->last_arrival - (int32_t)(timestamp - r->last_timestamp) / clock_rate(c);
            r->jitter += ((d < 0 ? -d : d) - r->jitter) / 16;
        }
        r->last_arrival = arrival;
        r->last_timestamp = timestamp;
        r->packets++;
        r->bytes += n - 12;
    }
}

__attribute__((constructor)) static void seed(void)
{
    srandom((unsigned)time(NULL) ^ (unsigned)(uintptr_t)&lock);
}

void Initialize(void)
{
}

void CreateConnection(const char *id, state_cb on_state, description_cb on_description,
                      ice_candidate_cb on_ice_candidate, audio_cb on_audio, video_cb on_video)
{
    connection *c = calloc(1, sizeof *c);
    c->id = strdup(id);
    c->on_state = on_state;
    c->on_description = on_description;
    c->on_ice_candidate = on_ice_candidate;
    c->socket = -1;
    c->stats_time = now_seconds();
    pthread_mutex_lock(&lock);
    c->next = connections;
    connections = c;
    pthread_mutex_unlock(&lock);
}

void SetConfiguration(const char *id, peer_connection_config *config)
{
    pthread_mutex_lock(&lock);
    connection *c = find(id);
    if (c) {
        c->min_port = config->min_port;
        c->max_port = config->max_port;
        c->max_video_receive_bitrate_kbits = config->max_video_receive_bitrate_kbits;
    }
    pthread_mutex_unlock(&lock);
}

void CreateOffer(const char *id, int add_audio, int add_video)
{
    size_t length;
    char *sdp = session_header(&length, add_audio && add_video ? "a=group:BUNDLE 0 1\r\n"
                                        : add_audio || add_video ? "a=group:BUNDLE 0\r\n" : "");
    if (add_audio) {
        media_section(&sdp, &length, "audio", "UDP/TLS/RTP/SAVPF 111 9 0 8", "actpass", "0");
        append(&sdp, &length, "a=rtpmap:111 opus/48000/2\r\na=fmtp:111 minptime=10;useinbandfec=1\r\n");
        append(&sdp, &length, "a=rtpmap:9 G722/8000\r\na=rtpmap:0 PCMU/8000\r\na=rtpmap:8 PCMA/8000\r\n");
    }
    if (add_video) {
        media_section(&sdp, &length, "video", "UDP/TLS/RTP/SAVPF 96 98 102", "actpass", add_audio ? "1" : "0");
        append(&sdp, &length, "a=rtpmap:96 VP8/90000\r\na=rtpmap:98 VP9/90000\r\na=rtpmap:102 H264/90000\r\n");
        append(&sdp, &length, "a=fmtp:102 level-asymmetry-allowed=1;packetization-mode=1;profile-level-id=42e01f\r\n");
    }
    pthread_mutex_lock(&lock);
    connection *c = find(id);
    description_cb on_description = c ? c->on_description : NULL;
    pthread_mutex_unlock(&lock);
    report(NULL, on_description, "offer", sdp, -1);
    free(sdp);
    report_candidate(id);
}

/* A remote answer completes our offer; a remote offer is answered. Either way the connection is up. */
void SetDescription(const char *id, const char *type, const char *sdp)
{
    char *answer = NULL;
    if (strcmp(type, "offer") == 0) {
        char kind[16], proto[80], pt[8], mid[32], rtpmap[64], fmtp[256], group[128] = "";
        size_t length;
        const char *line = find_line(sdp, "a=group:", 0);
        if (line) {
            copy_token(group, sizeof group - 2, line, "\r\n");
            strcat(group, "\r\n");
        }
        answer = session_header(&length, group);
        for (const char *m = find_line(sdp, "m=", 0); m;) {
            const char *next = read_section(m, kind, proto, pt, mid, rtpmap, fmtp);
            strcat(strcat(proto, " "), pt);
            media_section(&answer, &length, kind, proto, "active", mid);
            if (*rtpmap)
                append(&answer, &length, "a=rtpmap:%s %s\r\n", pt, rtpmap);
            if (*fmtp)
                append(&answer, &length, "a=fmtp:%s %s\r\n", pt, fmtp);
            m = next;
        }
    } else if (strcmp(type, "answer") != 0) {
        return;
    }
    pthread_mutex_lock(&lock);
    connection *c = find(id);
    state_cb on_state = NULL;
    description_cb on_description = NULL;
    if (c && c->state != STATE_CLOSED) {
        take_codecs(c, answer ? answer : sdp);
        c->state = STATE_CONNECTED;
        on_state = c->on_state;
        on_description = c->on_description;
    }
    pthread_mutex_unlock(&lock);
    if (on_state)
        report(on_state, on_description, "answer", answer, STATE_CONNECTED);
    if (on_state && answer)
        report_candidate(id);
    free(answer);
}

void SetIceCandidate(const char *id, const char *mid, int mline, const char *candidate)
{
    pthread_mutex_lock(&lock);
    connection *c = find(id);
    if (c)
        c->remote_candidates++;
    pthread_mutex_unlock(&lock);
}

void SendAudio(const char *id, const void *data, int bits_per_sample, int sample_rate, int channels, int frames)
{
    pthread_mutex_lock(&lock);
    connection *c = find(id);
    if (c && c->state == STATE_CONNECTED) {
        c->audio.packets++;
        c->audio.bytes += (uint64_t)frames * channels * bits_per_sample / 8;
        c->audio.frames += frames;
    }
    pthread_mutex_unlock(&lock);
}

void SendVideo(const char *id, const void *data, int size, int width, int height, int stride, int format,
               int64_t timestamp_us)
{
    pthread_mutex_lock(&lock);
    connection *c = find(id);
    if (c && c->state == STATE_CONNECTED) {
        c->video.packets++;
        c->video.bytes += size;
        c->video.frames++;
        c->video_width = c->scale_down_send ? width / 2 : width;
        c->video_height = c->scale_down_send ? height / 2 : height;
    }
    pthread_mutex_unlock(&lock);
}

/* Inbound video stays as given (zero). Rates are taken since the last call. */
void GetStats(const char *id, inbound_audio_stats *inbound_audio, void *inbound_video, outbound_audio_stats *audio,
              outbound_video_stats *video)
{
    pthread_mutex_lock(&lock);
    connection *c = find(id);
    if (c) {
        double now = now_seconds(), elapsed = now - c->stats_time;
        rtp_receive *r = &c->rtp;
        receive_rtp(c);
        if (r->have_seq) {
            inbound_audio->packets_received = (uint32_t)r->packets;
            inbound_audio->packets_lost = (int32_t)((int64_t)(r->max_seq - r->base_seq + 1) - (int64_t)r->packets);
            inbound_audio->bytes_received = r->bytes;
            inbound_audio->jitter = r->jitter;
        }
        if (elapsed > 0) {
            inbound_audio->packets_received_per_second = (r->packets - r->packets_seen) / elapsed;
            inbound_audio->bytes_received_in_bits_per_second = (r->bytes - r->bytes_seen) * 8 / elapsed;
        }
        r->packets_seen = r->packets;
        r->bytes_seen = r->bytes;
        inbound_audio->codec = c->audio_codec;
        audio->packets_sent = (uint32_t)c->audio.packets;
        audio->bytes_sent = c->audio.bytes;
        audio->codec = c->audio_codec;
        video->packets_sent = (uint32_t)c->video.packets;
        video->bytes_sent = c->video.bytes;
        video->frames_sent = (uint32_t)c->video.frames;
        video->codec = c->video_codec;
        video->frame_width = c->video_width;
        video->frame_height = c->video_height;
        if (elapsed > 0) {
            audio->packets_sent_per_second = (c->audio.packets - c->audio_seen.packets) / elapsed;
            audio->bytes_sent_in_bits_per_second = (c->audio.bytes - c->audio_seen.bytes) * 8 / elapsed;
            video->packets_sent_per_second = (c->video.packets - c->video_seen.packets) / elapsed;
            video->bytes_sent_in_bits_per_second = (c->video.bytes - c->video_seen.bytes) * 8 / elapsed;
            video->frames_per_second = (c->video.frames - c->video_seen.frames) / elapsed;
        }
        c->audio_seen = c->audio;
        c->video_seen = c->video;
        c->stats_time = now;
    }
    pthread_mutex_unlock(&lock);
}

void RequestRefreshFrame(const char *id)
{
}

void ScaleDownSendVideo(const char *id, int set)
{
    pthread_mutex_lock(&lock);
    connection *c = find(id);
    if (c)
        c->scale_down_send = set;
    pthread_mutex_unlock(&lock);
}

void ScaleDownReceivedVideo(const char *id, int set)
{
    pthread_mutex_lock(&lock);
    connection *c = find(id);
    if (c)
        c->scale_down_receive = set;
    pthread_mutex_unlock(&lock);
}

void SetVideoReceiveFormat(const char *id, int format)
{
    pthread_mutex_lock(&lock);
    connection *c = find(id);
    if (c)
        c->receive_format = format;
    pthread_mutex_unlock(&lock);
}

void CloseConnection(const char *id)
{
    pthread_mutex_lock(&lock);
    connection *c = find(id);
    state_cb on_state = NULL;
    if (c && c->state != STATE_CLOSED) {
        c->state = STATE_CLOSED;
        on_state = c->on_state;
        if (c->socket >= 0)
            close(c->socket);
        c->socket = -1;
    }
    pthread_mutex_unlock(&lock);
    report(on_state, NULL, NULL, NULL, STATE_CLOSED);
}

void DisposeConnection(const char *id)
{
    CloseConnection(id);
    pthread_mutex_lock(&lock);
    for (connection **p = &connections; *p; p = &(*p)->next) {
        if (strcmp((*p)->id, id) == 0) {
            connection *c = *p;
            *p = c->next;
            free(c->id);
            free(c);
            break;
        }
    }
    pthread_mutex_unlock(&lock);
}

void Dispose(void)
{
    pthread_mutex_lock(&lock);
    while (connections) {
        connection *c = connections;
        connections = c->next;
        if (c->socket >= 0)
            close(c->socket);
        free(c->id);
        free(c);
    }
    pthread_mutex_unlock(&lock);
}
