/*
 * Stand-in for the native instrument driver uci.dll and the instruments behind it; it is not the
 * real driver. It simulates the USB oscilloscopes and serial ports listed in a text file (the
 * environment variable UCI_DEVICES, else devices.txt beside this library) and does the work the
 * C# binding asks of them: parsing commands, sampling and measuring the channels' sine signals,
 * CSV files and error messages. Only the entry points that the project's code calls are here.
 * Strings cross as UTF-16 and records mirror the C# structs byte for byte. Build: make.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <uchar.h>

#define NPTS 1000        /* samples per channel */
#define RATE 100000.0    /* samples per second */
#define NMEA 50          /* records in the mea:all?; reply */
#define MAXDEV 8
#define MAXCOM 16
#define MAXSESS 256
#define NODE_USB 16      /* QueryNodeType.USB */

enum {
    NoError = 0, Invalid_Session = -1019, Unsupported = -1016, Insufficient_Memory = -1015,
    Connect_InvalidAddress = -1040, Connect_NotBuild = -1039, Device_NoFound = -1060,
    CMD_InvalidFormat = -1080, CMD_Unsupported = -1077, Args_Invalid = -1100,
    Args_MemoryTooSmall = -1099, Data_Invalid = -1116, File_NotFound = -1138, File_BadPath = -1137
};

static const struct { int code; const char16_t *zh, *en; } messages[] = {
    { NoError, u"成功", u"Success" },
    { Invalid_Session, u"无效的会话", u"Invalid session" },
    { Unsupported, u"不支持", u"Unsupported" },
    { Insufficient_Memory, u"内存不足", u"Insufficient memory" },
    { Connect_InvalidAddress, u"无效的连接地址", u"Invalid connection address" },
    { Connect_NotBuild, u"连接未建立", u"Connection not built" },
    { Device_NoFound, u"找不到设备", u"Device not found" },
    { CMD_InvalidFormat, u"无效的指令格式", u"Invalid command format" },
    { CMD_Unsupported, u"不支持这个指令", u"Command not supported" },
    { Args_Invalid, u"参数无效", u"Invalid argument" },
    { Args_MemoryTooSmall, u"可提供的内存太小", u"Memory too small" },
    { Data_Invalid, u"无效的数据", u"Invalid data" },
    { File_NotFound, u"文件未找到", u"File not found" },
    { File_BadPath, u"无效的文件路径", u"Bad file path" },
};

/* Unit type codes named by uci_UnitFindTypeName. */
enum { UNIT_V = 1, UNIT_S, UNIT_HZ };
static const char16_t *unit_names[] = { u"", u"V", u"s", u"Hz" };

#pragma pack(push, 1)
typedef struct {
    int32_t type;
    char16_t name[50], devtype[10];
    uint8_t ip[4];
    uint16_t port, pid, vid;
    char16_t addr[256], sn[50];
    int32_t status;
    char16_t idn[20];
} Node;
typedef struct { int32_t port; char16_t name[64]; } COMPort;
typedef struct { const char16_t *cmd; uint32_t ret, timeout; const void *data; uint32_t size; } RParams;
typedef struct { const char16_t *cmd; uint32_t ret, timeout; } WParams;
typedef struct { const char16_t *cmd, *path; uint32_t timeout; } RFileParams;
typedef struct { int32_t type, count; const int32_t *pvids; } QParams;
typedef struct { uint8_t exist, valid; float value; uint8_t type; int8_t scale; } MeaValue;
#pragma pack(pop)
typedef struct { double value; int64_t unit; } UValue;

/* A value written with data, kept under its command for a later read. */
typedef struct Kept { struct Kept *next; char cmd[256]; uint32_t len; uint8_t data[]; } Kept;
typedef struct { int n; double v[NPTS]; } Channel;
typedef struct { int pid, vid, sel; char model[50], sn[50]; Channel ch[2]; Kept *kept; } Device;
typedef struct { uint32_t id; int dev, remote; } Sess;

static Device dev[MAXDEV];
static struct { int port; char name[64]; } com[MAXCOM];
static Sess sess[MAXSESS];
static int ndev, ncom, loaded, last, zh;
static uint32_t next_id = 1;

static int fail(int code)
{
    last = code;
    return code;
}

static void to8(const char16_t *s, char *o, size_t n)
{
    static const uint8_t lead[] = { 0, 0xC0, 0xE0, 0xF0 };
    size_t k = 0;
    for (; s && *s && k + 4 < n; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        int m = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
        o[k++] = lead[m] | c >> 6 * m;
        while (m--)
            o[k++] = 0x80 | (c >> 6 * m & 63);
    }
    o[k] = 0;
}

static void to16(const char *s, char16_t *o, size_t n)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t k = 0;
    while (*p && k + 2 < n) {
        uint32_t c = *p++;
        int m = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (m)
            c &= 0x3F >> m;
        while (m-- && (*p & 0xC0) == 0x80)
            c = c << 6 | (*p++ & 63);
        if (c >= 0x10000) {
            o[k++] = 0xD800 + ((c - 0x10000) >> 10);
            c = 0xDC00 + (c & 0x3FF);
        }
        o[k++] = c;
    }
    o[k] = 0;
}

/* Reads the simulated hardware once, and again after uci_ExInstance. */
static void load(void)
{
    char path[4096], line[512];
    const char *env = getenv("UCI_DEVICES");
    Dl_info info;
    if (loaded)
        return;
    loaded = 1;
    if (env) {
        snprintf(path, sizeof path, "%s", env);
    } else {
        dladdr((void *)load, &info);
        snprintf(path, sizeof path - 12, "%s", info.dli_fname);
        char *slash = strrchr(path, '/');
        strcpy(slash ? slash + 1 : path, "devices.txt");
    }
    FILE *f = fopen(path, "r");
    while (f && fgets(line, sizeof line, f)) {
        char model[50], sn[50], sig[2][64] = { "", "" };
        int pid, vid, port, off = 0;
        line[strcspn(line, "#\r\n")] = 0;
        for (size_t n = strlen(line); n && line[n - 1] == ' '; )
            line[--n] = 0;
        if (ndev < MAXDEV && sscanf(line, " USB %i %i %49s %49s %63s %63s",
                                    &pid, &vid, model, sn, sig[0], sig[1]) >= 5) {
            Device *d = &dev[ndev++];
            memset(d, 0, sizeof *d);
            d->pid = pid;
            d->vid = vid;
            strcpy(d->model, model);
            strcpy(d->sn, sn);
            for (int c = 0; c < 2; c++) {
                double freq = 0, amp = 0, offset = 0;
                sscanf(sig[c], "%lf:%lf:%lf", &freq, &amp, &offset);
                d->ch[c].n = NPTS;
                for (int i = 0; i < NPTS; i++)
                    d->ch[c].v[i] = offset + amp * sin(2 * M_PI * freq * i / RATE);
            }
        } else if (ncom < MAXCOM && sscanf(line, " COM %d %n", &port, &off) == 1 && off) {
            com[ncom].port = port;
            snprintf(com[ncom++].name, sizeof com->name, "%s", line + off);
        }
    }
    if (f)
        fclose(f);
}

static Sess *find(uint32_t id)
{
    for (int i = 0; i < MAXSESS; i++)
        if (id && sess[i].id == id)
            return &sess[i];
    return NULL;
}

/* The k-th instrument of the same PID/VID is addressed by [I:k]. */
static void fill_node(Node *n, int i)
{
    char addr[256];
    int k = 0;
    for (int j = 0; j < i; j++)
        k += dev[j].pid == dev[i].pid && dev[j].vid == dev[i].vid;
    snprintf(addr, sizeof addr, "[C:DSO][D:%s][T:USB][PID:0x%04x][VID:0x%04x][I:%d]",
             dev[i].model, dev[i].pid, dev[i].vid, k);
    memset(n, 0, sizeof *n);
    n->type = NODE_USB;
    n->pid = dev[i].pid;
    n->vid = dev[i].vid;
    to16(dev[i].model, n->name, 50);
    to16("DSO", n->devtype, 10);
    to16(addr, n->addr, 256);
    to16(dev[i].sn, n->sn, 50);
}

/* Whether instrument i's UCIInterop.CvtPVID value is in the list. */
static int listed(int i, const int32_t *list, int n)
{
    int32_t pvid = (int32_t)((uint32_t)dev[i].pid << 16 | dev[i].vid);
    for (int j = 0; j < n; j++)
        if (list[j] == pvid)
            return 1;
    return 0;
}

/* Parses a [key:value] scenario; gives the instrument's index or a status. */
static int open_addr(const char *a)
{
    char key[16], val[64], type[64] = "";
    int pid = -1, vid = -1, idx = 0, len;
    while (*a) {
        len = 0;
        if (sscanf(a, "[%15[^]:]:%63[^]]]%n", key, val, &len) < 2 || !len)
            return Connect_InvalidAddress;
        a += len;
        if (!strcasecmp(key, "T"))
            strcpy(type, val);
        else if (!strcasecmp(key, "PID"))
            pid = strtol(val, NULL, 0);
        else if (!strcasecmp(key, "VID"))
            vid = strtol(val, NULL, 0);
        else if (!strcasecmp(key, "I"))
            idx = atoi(val);
    }
    if (!*type || pid < 0 || vid < 0)
        return Connect_InvalidAddress;
    for (int i = 0; i < ndev; i++)
        if (!strcasecmp(type, "USB") && dev[i].pid == pid && dev[i].vid == vid && idx-- == 0)
            return i;
    return Device_NoFound;
}

/* Takes cmd out of tag<cmd>[...], as Session.MakeRemoteString wraps it. */
static int unwrap(const char *s, const char *tag, char *out)
{
    size_t k = strlen(tag);
    const char *end = strrchr(s, '>');
    if (strncmp(s, tag, k) || end < s + k)
        return 0;
    memcpy(out, s + k, end - s - k);
    out[end - s - k] = 0;
    return 1;
}

/* "<verb>wave:.csv@CH:<n>@DT:vol;" gives channel n or a status. */
static int wave_cmd(const char16_t *msg, const char *verb)
{
    char cmd[256], dt[16] = "";
    int n = 0, e = 0, k = strlen(verb);
    to8(msg, cmd, sizeof cmd);
    if (strncmp(cmd, verb, k) || sscanf(cmd + k, "wave:.csv@CH:%d@DT:%15[^;];%n", &n, dt, &e) < 2
        || !e || cmd[k + e] || strcmp(dt, "vol"))
        return fail(CMD_Unsupported);
    return n < 0 || n > 1 ? fail(Args_Invalid) : n;
}

UValue uci_UnitRefresh(double value, char16_t code, double base)
{
    int scale = (int16_t)code;
    while (value != 0 && fabs(value) >= base && scale < 3) {
        value /= base;
        scale++;
    }
    while (value != 0 && fabs(value) < 1 && scale > -4) {
        value *= base;
        scale--;
    }
    return (UValue){ value, scale };
}

static void put(MeaValue *m, double v, int type, int valid)
{
    UValue u = uci_UnitRefresh(v, 0, 1000);
    m->exist = 1;
    m->valid = valid;
    m->value = (float)u.value;
    m->type = type;
    m->scale = (int8_t)u.unit;
}

/* Measures a channel's samples into the MeaParam slots. */
static void measure(const Channel *c, MeaValue *m)
{
    double max = c->v[0], min = c->v[0], sum = 0, sq = 0, first = 0, t = 0;
    int cross = 0;
    for (int i = 0; i < c->n; i++) {
        max = fmax(max, c->v[i]);
        min = fmin(min, c->v[i]);
        sum += c->v[i];
        sq += c->v[i] * c->v[i];
    }
    double mean = sum / c->n;
    for (int i = 1; i < c->n; i++)
        if (c->v[i - 1] < mean && c->v[i] >= mean) {
            t = (i - 1 + (mean - c->v[i - 1]) / (c->v[i] - c->v[i - 1])) / RATE;
            if (!cross++)
                first = t;
        }
    double period = cross > 1 ? (t - first) / (cross - 1) : 0;
    memset(m, 0, NMEA * sizeof *m);
    put(&m[0], max, UNIT_V, 1);
    put(&m[1], min, UNIT_V, 1);
    put(&m[2], max - min, UNIT_V, 1);
    put(&m[3], mean, UNIT_V, 1);
    put(&m[4], sqrt(sq / c->n), UNIT_V, 1);
    put(&m[5], period, UNIT_S, cross > 1);
    put(&m[6], period ? 1 / period : 0, UNIT_HZ, cross > 1);
}

static Kept **kept(Device *d, const char *cmd)
{
    Kept **k = &d->kept;
    while (*k && strcmp((*k)->cmd, cmd))
        k = &(*k)->next;
    return k;
}

static int dev_write(Device *d, const char *cmd, const uint8_t *data, uint32_t len)
{
    int n = 0, e = 0;
    sscanf(cmd, "CH:%d@sel;%n", &n, &e);
    if (e && !cmd[e]) {
        if (n < 0 || n > 1)
            return fail(Args_Invalid);
        d->sel = n;
        return 0;
    }
    if (len == 0)
        return fail(CMD_Unsupported);
    Kept **k = kept(d, cmd), *nk = malloc(sizeof *nk + len);
    if (!nk)
        return fail(Insufficient_Memory);
    nk->next = *k ? (*k)->next : NULL;
    free(*k);
    *k = nk;
    snprintf(nk->cmd, sizeof nk->cmd, "%s", cmd);
    nk->len = len;
    memcpy(nk->data, data, len);
    return 0;
}

static int dev_read(Device *d, const char *cmd, uint8_t *buf, uint32_t len)
{
    char key[256];
    size_t n = strlen(cmd);
    if (!strcmp(cmd, "mea:all?;")) {
        if (len < NMEA * sizeof(MeaValue))
            return fail(Args_MemoryTooSmall);
        measure(&d->ch[d->sel], (MeaValue *)buf);
        return NMEA * sizeof(MeaValue);
    }
    if (n < 2 || n >= sizeof key || strcmp(cmd + n - 2, "?;"))
        return fail(CMD_Unsupported);
    memcpy(key, cmd, n - 2);
    strcpy(key + n - 2, ";");
    Kept *k = *kept(d, key);
    if (!k)
        return fail(CMD_Unsupported);
    if (len < k->len)
        return fail(Args_MemoryTooSmall);
    memcpy(buf, k->data, k->len);
    return k->len;
}

int uci_SetAttribute(uint32_t session, const char16_t *msg, const uint8_t *obj, uint32_t size)
{
    char m[64];
    to8(msg, m, sizeof m);
    if (!strcasecmp(m, "lang:zh-Hans;"))
        zh = 1;
    else if (!strcasecmp(m, "lang:en-us;"))
        zh = 0;
    else
        return fail(Unsupported);
    return 0;
}

const char16_t *uci_GetLastError(void)
{
    for (size_t i = 0; i < sizeof messages / sizeof *messages; i++)
        if (messages[i].code == last)
            return zh ? messages[i].zh : messages[i].en;
    return u"";
}

const char16_t *uci_UnitFindTypeName(char16_t code)
{
    return code < sizeof unit_names / sizeof *unit_names ? unit_names[code] : u"";
}

int uci_QueryNodesX(const char16_t *msg, Node *nodes, int count, uint32_t timeout)
{
    char m[1024], *sec, *item, *s1, *s2;
    int32_t want[64];
    int nw = 0, found = 0, pid, vid;
    to8(msg, m, sizeof m);
    if (!*m || m[strlen(m) - 1] != ';')
        return fail(CMD_InvalidFormat);
    for (sec = strtok_r(m, ";", &s1); sec; sec = strtok_r(NULL, ";", &s1)) {
        if (strncasecmp(sec, "USB:", 4))
            continue;
        for (item = strtok_r(sec + 4, ",", &s2); item; item = strtok_r(NULL, ",", &s2)) {
            if (sscanf(item, "%i&%i", &pid, &vid) != 2)
                return fail(CMD_InvalidFormat);
            if (nw < 64)
                want[nw++] = (int32_t)((uint32_t)pid << 16 | vid);
        }
    }
    load();
    for (int i = 0; i < ndev && found < count; i++)
        if (listed(i, want, nw))
            fill_node(&nodes[found++], i);
    return found;
}

int uci_Query(RParams *p, Node *nodes, uint32_t size)
{
    char cmd[64];
    const QParams *q = p->data;
    int found = 0;
    to8(p->cmd, cmd, sizeof cmd);
    if (strcmp(cmd, "[nodes?];"))
        return fail(CMD_Unsupported);
    if (!q || p->size < sizeof *q)
        return fail(Args_Invalid);
    load();
    for (int i = 0; i < ndev; i++)
        if ((q->type & NODE_USB) && (!q->count || listed(i, q->pvids, q->count))) {
            if (found < (int)(size / sizeof *nodes))
                fill_node(&nodes[found], i);
            found++;
        }
    p->ret = found;
    return found;
}

int uci_QueryCOMPort(COMPort *ports, int count)
{
    int i;
    load();
    for (i = 0; i < ncom && i < count; i++) {
        ports[i].port = com[i].port;
        to16(com[i].name, ports[i].name, 64);
    }
    return i;
}

int uci_Open(const char16_t *name, uint32_t *session, uint32_t timeout)
{
    char a[512];
    *session = 0xffffffff;
    load();
    to8(name, a, sizeof a);
    int d = open_addr(a);
    if (d < 0)
        return fail(d);
    for (int i = 0; i < MAXSESS; i++)
        if (!sess[i].id) {
            sess[i] = (Sess){ next_id++, d, -1 };
            *session = sess[i].id;
            return 0;
        }
    return fail(Insufficient_Memory);
}

int uci_Close(uint32_t session)
{
    Sess *s = find(session);
    if (!s)
        return fail(Invalid_Session);
    s->id = 0;
    return 0;
}

int uci_Write(uint32_t session, const WParams *p, const uint8_t *data, uint32_t len)
{
    char cmd[512], in[512];
    Sess *s = find(session);
    if (!s)
        return fail(Invalid_Session);
    to8(p->cmd, cmd, sizeof cmd);
    if (unwrap(cmd, ">>open<", in)) {
        int d = open_addr(in);
        if (d < 0)
            return fail(d);
        s->remote = d;
        return 0;
    }
    if (unwrap(cmd, ">>wmsg<", in))
        return s->remote < 0 ? fail(Connect_NotBuild) : dev_write(&dev[s->remote], in, data, len);
    return dev_write(&dev[s->dev], cmd, data, len);
}

int uci_Read(uint32_t session, const RParams *p, uint8_t *data, uint32_t len)
{
    char cmd[512], in[512];
    Sess *s = find(session);
    if (!s)
        return fail(Invalid_Session);
    to8(p->cmd, cmd, sizeof cmd);
    if (unwrap(cmd, ">>rmsg<", in))
        return s->remote < 0 ? fail(Connect_NotBuild) : dev_read(&dev[s->remote], in, data, len);
    return dev_read(&dev[s->dev], cmd, data, len);
}

int uci_ReadToFile(uint32_t session, const RFileParams *p)
{
    char path[4096];
    Sess *s = find(session);
    if (!s)
        return fail(Invalid_Session);
    int c = wave_cmd(p->cmd, "capture ");
    if (c < 0)
        return c;
    to8(p->path, path, sizeof path);
    FILE *f = fopen(path, "w");
    if (!f)
        return fail(File_BadPath);
    const Channel *ch = &dev[s->dev].ch[c];
    fprintf(f, "time,volts\n");
    for (int i = 0; i < ch->n; i++)
        fprintf(f, "%.9g,%.9g\n", i / RATE, ch->v[i]);
    long n = ftell(f);
    fclose(f);
    return (int)n;
}

int uci_WriteFromFileX(uint32_t session, const char16_t *msg, const char16_t *file, uint32_t timeout)
{
    char path[4096], line[128];
    double t, v[NPTS];
    int n = 0;
    Sess *s = find(session);
    if (!s)
        return fail(Invalid_Session);
    int c = wave_cmd(msg, "load ");
    if (c < 0)
        return c;
    to8(file, path, sizeof path);
    FILE *f = fopen(path, "r");
    if (!f)
        return fail(File_NotFound);
    fgets(line, sizeof line, f); /* header */
    while (n >= 0 && fgets(line, sizeof line, f))
        if (n == NPTS || sscanf(line, "%lf,%lf", &t, &v[n++]) != 2)
            n = -1;
    fclose(f);
    if (n <= 0)
        return fail(Data_Invalid);
    Channel *ch = &dev[s->dev].ch[c];
    memcpy(ch->v, v, n * sizeof *v);
    ch->n = n;
    return n;
}

void uci_ExInstance(void)
{
    for (int i = 0; i < ndev; i++)
        while (dev[i].kept) {
            Kept *k = dev[i].kept;
            dev[i].kept = k->next;
            free(k);
        }
    memset(sess, 0, sizeof sess);
    ndev = ncom = loaded = 0;
}
