/* Stand-in for the R1 reader's SDK DLL and the reader behind it, for machines without either.
 * It simulates one R1 on USB and the tags in its field. The field is a text file, one tag a line,
 * "EPC TID" in hex, named by R1_FIELD_FILE (default r1-field.txt in the working directory) and
 * read afresh on each call; malformed lines are skipped. Removing the file unplugs the reader.
 * Built by the build (Directory.Build.targets) into libR1Sdk.so beside each assembly. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define LINK_ID 1
#define DEVICE_ID 0x5231 /* the simulated reader's own id */
#define MAX_TAGS 64
#define MAX_EPC 62
#define MAX_TID 32
#define FRAME_EVERY_MS 50

typedef void (*disconnect_callback)(int value);

struct tag { unsigned char epc[MAX_EPC], tid[MAX_TID]; int epc_len, tid_len; };

static int usb_open, selected = -1, lost, inventory, tid_mode = 1;
static unsigned char read_power, write_power;
static disconnect_callback on_disconnect;
static unsigned char last_tid[MAX_TAGS][MAX_TID];
static int last_tid_len[MAX_TAGS];
static long long last_sent[MAX_TAGS];
static int sent_count;

static const char *field_path(void) {
    const char *path = getenv("R1_FIELD_FILE");
    return path && *path ? path : "r1-field.txt";
}

static long long now_ms(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (long long)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

static int parse_hex(const char *text, unsigned char *out, int max) {
    int n = (int)strlen(text);
    if (n == 0 || n % 2 != 0 || n / 2 > max) return -1;
    for (int i = 0; i < n / 2; i++) {
        unsigned int b;
        if (!strchr("0123456789abcdefABCDEF", text[i * 2]) || !strchr("0123456789abcdefABCDEF", text[i * 2 + 1])
            || sscanf(text + i * 2, "%2x", &b) != 1) return -1;
        out[i] = (unsigned char)b;
    }
    return n / 2;
}

/* Reads the field; returns the tag count, or -1 when the file is gone. */
static int read_field(struct tag *tags) {
    FILE *f = fopen(field_path(), "r");
    if (!f) return -1;
    char line[512], epc[256], tid[256], extra[2];
    int count = 0;
    while (count < MAX_TAGS && fgets(line, sizeof line, f)) {
        if (sscanf(line, "%255s %255s %1s", epc, tid, extra) != 2) continue;
        struct tag *t = &tags[count];
        t->epc_len = parse_hex(epc, t->epc, MAX_EPC);
        t->tid_len = parse_hex(tid, t->tid, MAX_TID);
        if (t->epc_len > 0 && t->epc_len % 2 == 0 && t->tid_len > 0) count++;
    }
    fclose(f);
    return count;
}

/* The device answers only while open, selected and plugged in; the first call that finds it
 * unplugged reports the loss once. */
static int device_ready(void) {
    if (!usb_open || lost) return 0;
    if (access(field_path(), F_OK) == 0) return 1;
    lost = 1; inventory = 0;
    if (selected >= 0 && on_disconnect) on_disconnect(LINK_ID);
    return 0;
}

static int answering(void) { return device_ready() && selected == LINK_ID; }

static int bits_match(const struct tag *t, int start, int bits, const unsigned char *data) {
    if (start < 0 || bits <= 0 || start + bits > t->tid_len * 8) return 0;
    for (int i = 0; i < bits; i++) {
        int a = (t->tid[(start + i) / 8] >> (7 - (start + i) % 8)) & 1;
        int b = (data[i / 8] >> (7 - i % 8)) & 1;
        if (a != b) return 0;
    }
    return 1;
}

/* Index of the first tag in the field that the TID filter selects, or -1. */
static int select_tag(struct tag *tags, int count, unsigned char bank, int start, int bits, const unsigned char *data) {
    if (bank != 2 || !data) return -1;
    for (int i = 0; i < count; i++) if (bits_match(&tags[i], start, bits, data)) return i;
    return -1;
}

static void to_hex(const unsigned char *data, int len, char *out) {
    for (int i = 0; i < len; i++) sprintf(out + i * 2, "%02X", data[i]);
    out[len * 2] = 0;
}

static int write_field(struct tag *tags, int count) {
    char temp[4096], epc[MAX_EPC * 2 + 1], tid[MAX_TID * 2 + 1];
    snprintf(temp, sizeof temp, "%s.tmp", field_path());
    FILE *f = fopen(temp, "w");
    if (!f) return -1;
    for (int i = 0; i < count; i++) {
        to_hex(tags[i].epc, tags[i].epc_len, epc);
        to_hex(tags[i].tid, tags[i].tid_len, tid);
        fprintf(f, "%s %s\n", epc, tid);
    }
    if (fclose(f) != 0) return -1;
    return rename(temp, field_path());
}

int UsbOpen(void) { usb_open = 1; lost = 0; selected = -1; inventory = 0; return 0; }

int UsbClose(void) { usb_open = 0; selected = -1; inventory = 0; return 0; }

int LinkGetInfo(unsigned char *buffer, int length) {
    char json[128];
    if (device_ready()) snprintf(json, sizeof json, "[{\"id\":%d,\"type\":\"USB\",\"connected\":true}]", LINK_ID);
    else strcpy(json, "[]");
    int n = (int)strlen(json);
    if (!buffer || n > length) return -1;
    memcpy(buffer, json, n);
    return n;
}

int LinkSelect(int link_id) {
    if (!device_ready() || link_id != LINK_ID) return -1;
    selected = link_id;
    return 0;
}

int SetDisconnectCallback(disconnect_callback callback) { on_disconnect = callback; return 0; }

int UHFGetDeviceID(int *device_id) {
    if (!answering()) return -1;
    *device_id = DEVICE_ID;
    return 0;
}

int UHFSetEPCTIDUSERMode(unsigned char save, unsigned char mode, unsigned char user_start, unsigned char user_words) {
    if (!answering()) return -1;
    tid_mode = mode == 1;
    return 0;
}

int UHFSetBeep(unsigned char mode) { return answering() ? 0 : -1; }

int UHFSetAntennaPower(unsigned char save, unsigned char antenna, unsigned char read, unsigned char write) {
    if (!answering() || antenna != 1 || read > 33 || write > 33) return -1;
    read_power = read; write_power = write;
    return 0;
}

int UHFGetAntennaPower(unsigned char *output, int *length) {
    if (!answering()) return -1;
    output[0] = 1; output[1] = read_power; output[2] = write_power;
    *length = 3;
    return 0;
}

int UHFInventoryById(int link_id) {
    if (!answering() || link_id != selected) return -1;
    inventory = 1; sent_count = 0;
    return 0;
}

int UHFStopById(int link_id) {
    if (!answering() || link_id != selected) return -1;
    inventory = 0;
    return 0;
}

/* Slot of the pacing table for a TID, added when new. */
static int pacing_slot(const struct tag *t) {
    for (int i = 0; i < sent_count; i++)
        if (last_tid_len[i] == t->tid_len && memcmp(last_tid[i], t->tid, t->tid_len) == 0) return i;
    if (sent_count == MAX_TAGS) sent_count = 0;
    memcpy(last_tid[sent_count], t->tid, t->tid_len);
    last_tid_len[sent_count] = t->tid_len;
    last_sent[sent_count] = -FRAME_EVERY_MS;
    return sent_count++;
}

static int put_record(unsigned char *frame, int at, unsigned char type, const unsigned char *data, int len) {
    frame[at] = type; frame[at + 1] = (unsigned char)len;
    memcpy(frame + at + 2, data, len);
    return at + 2 + len;
}

/* One frame for the tag in the field whose last frame is the oldest, once it is FRAME_EVERY_MS
 * old; records PC (3), RSSI (4), antenna (5), EPC (6) and, in EPC+TID mode, TID (7). */
int UHFGetTagData(unsigned char *buffer, int length) {
    struct tag tags[MAX_TAGS];
    if (!answering() || !inventory) return 0;
    int count = read_field(tags), best = -1, best_slot = 0;
    long long now = now_ms();
    for (int i = 0; i < count; i++) {
        int slot = pacing_slot(&tags[i]);
        if (now - last_sent[slot] >= FRAME_EVERY_MS && (best < 0 || last_sent[slot] < last_sent[best_slot])) {
            best = i; best_slot = slot;
        }
    }
    if (best < 0) return 0;
    struct tag *t = &tags[best];
    unsigned char frame[160], pc[2] = { (unsigned char)((t->epc_len / 2) << 3), 0 }, antenna = 1;
    /* Stronger at higher power: -70 dBm plus the read power, sent in tenths plus 65535. */
    int rssi = 65535 + (read_power - 70) * 10;
    unsigned char rssi_bytes[2] = { (unsigned char)(rssi >> 8), (unsigned char)rssi };
    int n = put_record(frame, 0, 3, pc, 2);
    n = put_record(frame, n, 4, rssi_bytes, 2);
    n = put_record(frame, n, 5, &antenna, 1);
    n = put_record(frame, n, 6, t->epc, t->epc_len);
    if (tid_mode) n = put_record(frame, n, 7, t->tid, t->tid_len);
    if (n > length) return -2;
    memcpy(buffer, frame, n);
    last_sent[best_slot] = now;
    return n;
}

int UHFReadData(unsigned char *password, unsigned char filter_bank, int filter_start, int filter_bits,
        unsigned char *filter_data, unsigned char bank, int start, unsigned char count, unsigned char *output, int *length) {
    struct tag tags[MAX_TAGS];
    if (!answering()) return -1;
    int index = select_tag(tags, read_field(tags), filter_bank, filter_start, filter_bits, filter_data);
    if (index < 0) return 1;
    if (bank != 2 || start < 0 || count == 0 || (start + count) * 2 > tags[index].tid_len) return 2;
    memcpy(output, tags[index].tid + start * 2, count * 2);
    *length = count * 2;
    return 0;
}

/* Writes words into the EPC bank from word 1 (PC, then EPC) of the selected tag. */
int UHFWriteData(unsigned char *password, unsigned char filter_bank, int filter_start, int filter_bits,
        unsigned char *filter_data, unsigned char bank, int start, unsigned char count, unsigned char *data) {
    struct tag tags[MAX_TAGS];
    if (!answering()) return -1;
    int total = read_field(tags);
    int index = select_tag(tags, total, filter_bank, filter_start, filter_bits, filter_data);
    if (index < 0) return 1;
    int epc_len = ((data[0] >> 3) & 0x1F) * 2;
    if (bank != 1 || start != 1 || epc_len == 0 || count * 2 != epc_len + 2) return 2;
    memcpy(tags[index].epc, data + 2, epc_len);
    tags[index].epc_len = epc_len;
    return write_field(tags, total) == 0 ? 0 : 3;
}
