/* Stand-in for the cloud-streaming SDK Steamsdk\StreamCore.dll (see src/CloudSDK/CloudStreamSDK.cs).
   Keeps per-token state (user, connect parameters, connected product) in memory; nothing is
   streamed. Returns 0 on success, else the ErrorCode value, with the error kept for DLGetLastError.
   Out buffers belong to the library and stay valid until the next call on the same token. */
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

enum { T_TOKEN = 4, T_SYSTEM = 5 };
enum { E_TOKEN = 4097, E_LOGIN = 4098, E_USERINFO = 4099, E_ALLOC = 4100, E_LISTIDC = 4105,
       E_CONFIRM = 4116, E_LOGOUT = 4120, E_SETINFO = 4121, E_PARAM = 4128 };
enum { S_RESTRICT = 1, S_HAVERES = 2, S_CONFIRM = 10, S_SUCCESS = 20, S_IDCID = 22 };
enum { M_SERVERREADY = 20 };

typedef int (*CommonCb)(int type, const char *msg, int len, int r1, int r2);
typedef int (*ConnectingCb)(int step, const char *msg, int len);
typedef void (*OpenUrlCb)(const char *url);

typedef struct {
    int used, seq, vip, logged, connected, param[5];
    char token[48], account[128], nick[128], user[128], product[128], out[4096];
    time_t since;
    CommonCb common;
} Sess;

static Sess S[16];
static int seq;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static __thread int err_type, err_code;
static __thread char err_msg[512];

static int fail(int type, int code, const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(err_msg, sizeof err_msg, fmt, ap);
    va_end(ap);
    err_type = type;
    err_code = code;
    return code;
}

static Sess *find(const char *token)
{
    for (int i = 0; token && i < 16; i++)
        if (S[i].used && !strcmp(S[i].token, token)) return &S[i];
    fail(T_TOKEN, E_TOKEN, "无效token");
    return NULL;
}

static int empty(const char *s) { return !s || !*s; }

/* Appends s as a JSON string literal at out + *n; stops adding at 1800 so a 4096 buffer holds it. */
static void jstr(char *out, int *n, const char *s)
{
    out[(*n)++] = '"';
    for (; s && *s && *n < 1800; s++) {
        unsigned char c = *s;
        if (c == '"' || c == '\\') { out[(*n)++] = '\\'; out[(*n)++] = c; }
        else if (c < 0x20) *n += sprintf(out + *n, "\\u%04x", c);
        else out[(*n)++] = c;
    }
    out[(*n)++] = '"';
    out[*n] = 0;
}

/* Formats JSON into a 4096-byte out (%S: string as a JSON literal, %d int, %l long). */
static int jfmt(char *out, const char *fmt, ...)
{
    va_list ap;
    int n = 0;
    va_start(ap, fmt);
    for (; *fmt; fmt++) {
        if (*fmt != '%') { out[n++] = *fmt; continue; }
        switch (*++fmt) {
        case 'S': jstr(out, &n, va_arg(ap, const char *)); break;
        case 'd': n += sprintf(out + n, "%d", va_arg(ap, int)); break;
        case 'l': n += sprintf(out + n, "%ld", va_arg(ap, long)); break;
        }
    }
    va_end(ap);
    out[n] = 0;
    return n;
}

void DLGetLastError(int *type, int *code, char *buf, int len)
{
    *type = err_type;
    *code = err_code;
    if (buf && len > 0) snprintf(buf, len, "%s", err_msg);
}

int InitStreamClientCore2(const char *channel, int version, const char *part, const char *appKey,
                          char **token, int *tokenLen, CommonCb common, OpenUrlCb openUrl)
{
    *token = NULL;
    *tokenLen = 0;
    if (empty(appKey)) return fail(T_SYSTEM, E_PARAM, "appKey不能为空");
    pthread_mutex_lock(&mu);
    Sess *s = NULL;
    for (int i = 0; i < 16 && !s; i++)
        if (!S[i].used) s = &S[i];
    if (s) {
        memset(s, 0, sizeof *s);
        s->used = 1;
        s->seq = ++seq;
        s->common = common;
        s->param[0] = s->param[1] = 1;
        s->param[2] = 3;
        snprintf(s->token, sizeof s->token, "sc-%lx-%d-%04x", (long)time(NULL), s->seq, rand() & 0xffff);
    }
    pthread_mutex_unlock(&mu);
    if (!s) return fail(T_SYSTEM, E_PARAM, "客户端实例过多");
    *token = s->token;
    *tokenLen = strlen(s->token);
    return 0;
}

int CloseStreamClientCore(const char *token)
{
    pthread_mutex_lock(&mu);
    Sess *s = find(token);
    if (s) s->used = 0;
    pthread_mutex_unlock(&mu);
    return s ? 0 : E_TOKEN;
}

int SetUsrInfo(const char *token, const char *account, int vip, const char *email,
               const char *mobile, const char *userName, const char *nickName, const char *avatar)
{
    Sess *s = find(token);
    if (!s) return E_TOKEN;
    if (empty(account)) return fail(T_SYSTEM, E_SETINFO, "账号不能为空");
    snprintf(s->account, sizeof s->account, "%s", account);
    snprintf(s->nick, sizeof s->nick, "%s", empty(nickName) ? account : nickName);
    s->vip = vip;
    return 0;
}

int LoginApp(const char *token, const char *userName, const char *pwd, const char *channelId,
             const char *regId, const char *sign, char **info, int *infoLen)
{
    *info = NULL;
    *infoLen = 0;
    Sess *s = find(token);
    if (!s) return E_TOKEN;
    if (empty(userName)) return fail(T_SYSTEM, E_LOGIN, "用户名不能为空，登录失败");
    snprintf(s->user, sizeof s->user, "%s", userName);
    s->logged = 1;
    *infoLen = jfmt(s->out, "{\"user_name\":%S,\"account\":%S,\"nick_name\":%S,\"vip\":%d,\"login_time\":%l}",
                     s->user, empty(s->account) ? s->user : s->account, s->nick, s->vip, (long)time(NULL));
    *info = s->out;
    return 0;
}

static Sess *logged(const char *token, int code, const char *what)
{
    Sess *s = find(token);
    if (s && !s->logged) fail(T_SYSTEM, code, "用户未登录，%s", what);
    return s && s->logged ? s : NULL;
}

int LogoutApp(const char *token)
{
    Sess *s = logged(token, E_LOGOUT, "无法注销");
    if (!s) return err_code;
    s->logged = s->connected = 0;
    s->user[0] = s->product[0] = 0;
    return 0;
}

int GetProductStatus(const char *token, char **status, int *len)
{
    *status = NULL;
    *len = 0;
    Sess *s = logged(token, E_USERINFO, "获取产品状态失败");
    if (!s) return err_code;
    *len = jfmt(s->out, "{\"user_name\":%S,\"product_code\":%S,\"status\":%d,\"used_seconds\":%l}", s->user,
                 s->product, s->connected, s->connected ? (long)(time(NULL) - s->since) : 0L);
    *status = s->out;
    return 0;
}

int GetIDCList2(const char *token, char **list, int *len, const char *product)
{
    *list = NULL;
    *len = 0;
    Sess *s = logged(token, E_LISTIDC, "获取线路列表失败");
    if (!s) return err_code;
    if (empty(product)) return fail(T_SYSTEM, E_PARAM, "产品Code不能为空");
    *len = jfmt(s->out, "[{\"idc_id\":1,\"res_id\":101,\"name\":\"本地线路1\",\"product_code\":%S},"
                        "{\"idc_id\":2,\"res_id\":102,\"name\":\"本地线路2\",\"product_code\":%S}]", product, product);
    *list = s->out;
    return 0;
}

int SetConnectParam(const char *token, int protocol, int fraps, int quality, int hwaccel, int texture)
{
    Sess *s = find(token);
    if (!s) return E_TOKEN;
    if (protocol < 1 || protocol > 2 || fraps < 1 || fraps > 7 || quality < 1 || quality > 3 ||
        ((hwaccel | texture) & ~1))
        return fail(T_SYSTEM, E_PARAM, "连接参数无效");
    int p[5] = { protocol, fraps, quality, hwaccel, texture };
    memcpy(s->param, p, sizeof p);
    return 0;
}

/* The SDK's own thread: tells the client the stream is ready. */
static void *ready_thread(void *arg)
{
    int sq = (int)(long)arg;
    char msg[4096];
    CommonCb cb = NULL;
    pthread_mutex_lock(&mu);
    for (int i = 0; i < 16; i++)
        if (S[i].used && S[i].seq == sq && S[i].connected) {
            cb = S[i].common;
            jfmt(msg, "{\"event\":\"serverReady\",\"product_code\":%S,\"idc_id\":1}", S[i].product);
        }
    pthread_mutex_unlock(&mu);
    if (cb) cb(M_SERVERREADY, msg, strlen(msg), 1, 0);
    return NULL;
}

int ConnectServer(const char *token, const char *product, ConnectingCb cb, const char *gameMark, int isTimeSlot)
{
    Sess *s = logged(token, E_ALLOC, "连接失败");
    if (!s) return err_code;
    if (empty(product)) return fail(T_SYSTEM, E_PARAM, "产品Code不能为空");
    char res[4096];
    struct { int step; const char *msg; } steps[] = {
        { S_RESTRICT, "1" }, { S_IDCID, "1" }, { S_HAVERES, res }, { S_CONFIRM, s->out }, { S_SUCCESS, "连接成功" } };
    s->connected = 0;
    snprintf(s->product, sizeof s->product, "%s", product);
    jfmt(res, "{\"product_code\":%S,\"idc_id\":1,\"res_id\":101,\"protocol\":%d,\"fraps\":%d,\"quality\":%d}",
         s->product, s->param[0], s->param[1], s->param[2]);
    jfmt(s->out, "{\"mould\":%d,\"vip_price\":1,\"notvip_price\":2}", isTimeSlot ? 1 : 0);
    for (int i = 0; i < 5; i++)
        if (cb && cb(steps[i].step, steps[i].msg, strlen(steps[i].msg)) != 0)
            return fail(T_SYSTEM, E_CONFIRM, "连接在步骤%d被取消", steps[i].step);
    s->connected = 1;
    s->since = time(NULL);
    pthread_t t;
    if (!pthread_create(&t, NULL, ready_thread, (void *)(long)s->seq)) pthread_detach(t);
    return 0;
}

int GetConnectStatus(const char *token, int *status, const char *product)
{
    *status = 0;
    Sess *s = find(token);
    if (!s) return E_TOKEN;
    *status = s->connected && (empty(product) || !strcmp(product, s->product));
    return 0;
}

int CloseServer(const char *token)
{
    Sess *s = find(token);
    if (!s) return E_TOKEN;
    s->connected = 0;
    return 0;
}
