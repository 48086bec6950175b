/*
 * Win32 stand-in, user32 part: stands in for Windows' user32.dll on a machine without Windows.
 * The build compiles it (cc -shared -fPIC) to user32.dll next to TypistWin and its tests, where .NET
 * loads it for DllImport("user32.dll"). Only the calls that NativeMethods and KeyboardInput make:
 *   - a window table (hwnd, process id, thread id, input sink, minimized) and a foreground window;
 *     IsWindow, GetForegroundWindow, SetForegroundWindow, BringWindowToTop, IsIconic, ShowWindow,
 *     GetWindowThreadProcessId, AttachThreadInput, GetClipboardSequenceNumber (no clipboard: constant);
 *   - SendInput: each KEYBDINPUT goes to the low-level hooks marked injected, then,
 *     unless a hook swallowed it, a KEYBDINPUT to the foreground window's sink, on the caller's thread;
 *   - low-level hooks (WH_KEYBOARD_LL, WH_MOUSE_LL) as Windows runs them: the hook proc is called on
 *     the thread that installed it, inside its GetMessageW; the sender waits for it. Each hook is
 *     called in turn; CallNextHookEx returns 0.
 *   - thread message queues: GetMessageW, PostThreadMessageW, WM_QUIT (a thread gets a queue when it
 *     calls SetWindowsHookExW or GetMessageW; its queue and hooks go when it ends);
 *   - GetAsyncKeyState from the simulated physical (real, not injected) keys.
 * Errors are reported through errno, which .NET reads for SetLastError=true on this platform.
 * The stand-in's own exports (cdecl), for the Word stand-in and tests:
 *   typedef void (*StandInInputSink)(uint16_t vk, uint16_t scan, uint32_t flags); one KEYBDINPUT
 *   intptr_t StandInRegisterWindow(uint32_t processId, StandInInputSink sink); new window, in front
 *   void     StandInUnregisterWindow(intptr_t hwnd);       IsWindow is false afterwards
 *   int      StandInBringToFront(intptr_t hwnd);           1 if the window exists (it is now in front)
 *   intptr_t StandInOtherWindow(void);                     a window of another program (process id 0)
 *   void     StandInSimulateKeyboard(uint16_t vk, uint16_t scan, uint32_t flags);  real key input
 *   void     StandInSimulateMouse(uint32_t message);       real mouse input (WM_LBUTTONDOWN, ...)
 */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

typedef void (*StandInInputSink)(uint16_t vk, uint16_t scan, uint32_t flags);
typedef intptr_t (*HookProc)(int code, intptr_t wparam, intptr_t lparam);

typedef struct { int32_t x, y; } POINT;
typedef struct { intptr_t hwnd; uint32_t message; intptr_t wparam, lparam; uint32_t time; POINT pt; uint32_t priv; } MSG;
typedef struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { int32_t dx, dy; uint32_t data, flags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;
typedef struct { uint32_t vk, scan, flags, time; uintptr_t extra; } KBDLLHOOKSTRUCT;
typedef struct { POINT pt; uint32_t data, flags, time; uintptr_t extra; } MSLLHOOKSTRUCT;

enum { WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14, WM_QUIT = 0x12, WM_KEYDOWN = 0x100, WM_KEYUP = 0x101,
       KEYEVENTF_KEYUP = 2, KEYEVENTF_UNICODE = 4, VK_PACKET = 0xE7,
       LLKHF_INJECTED = 0x10, LLKHF_UP = 0x80,
       ERROR_INVALID_PARAMETER = 87, ERROR_INVALID_HOOK_HANDLE = 1404, ERROR_INVALID_THREAD_ID = 1444,
       ERROR_INVALID_HOOK_FILTER = 1426, ERROR_INVALID_FILTER_PROC = 1427 };

typedef struct { intptr_t hwnd; uint32_t pid, tid; StandInInputSink sink; int iconic; } Window;
typedef struct Hook { struct Hook *next; intptr_t id; int type; HookProc proc; uint32_t tid; } Hook;
typedef struct Call { struct Call *next; Hook *hook; intptr_t wparam; int done; intptr_t result;
                      union { KBDLLHOOKSTRUCT kb; MSLLHOOKSTRUCT ms; } data; } Call;
typedef struct Post { struct Post *next; uint32_t tid; MSG msg; } Post;
typedef struct Queue { struct Queue *next; uint32_t tid; } Queue;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static pthread_key_t queue_key;
static Window windows[256];
static int window_count;
static intptr_t foreground, other_window, next_hwnd = 0x10010, next_hook = 0x20010;
static Hook *hooks;      /* most recently installed first */
static Call *calls;      /* hook calls waiting for their thread's GetMessageW */
static Post *posts;      /* posted thread messages, oldest first */
static Queue *queues;    /* threads that have a message queue */
static unsigned char keys[256];

static uint32_t thread_id(void) { return (uint32_t)syscall(SYS_gettid); }
static uint32_t ticks(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint32_t)(t.tv_sec * 1000 + t.tv_nsec / 1000000);
}

static Window *find(intptr_t hwnd)
{
    for (int i = 0; i < window_count; i++)
        if (hwnd != 0 && windows[i].hwnd == hwnd) return &windows[i];
    return NULL;
}

static intptr_t add_window(uint32_t pid, uint32_t tid, StandInInputSink sink)
{
    if (window_count == (int)(sizeof windows / sizeof windows[0])) return 0;
    Window *w = &windows[window_count++];
    w->hwnd = next_hwnd;
    next_hwnd += 0x10;
    w->pid = pid;
    w->tid = tid;
    w->sink = sink;
    w->iconic = 0;
    foreground = w->hwnd;
    return w->hwnd;
}

static void drop_calls(Hook *hook)   /* under lock: a hook that goes answers its waiting calls with 0 */
{
    for (Call **p = &calls; *p;)
        if ((*p)->hook == hook) { Call *c = *p; *p = c->next; c->done = 1; c->result = 0; }
        else p = &(*p)->next;
    pthread_cond_broadcast(&changed);
}

static void thread_ended(void *unused)   /* the thread's queue, posts and hooks go with it */
{
    (void)unused;
    uint32_t tid = thread_id();
    pthread_mutex_lock(&lock);
    for (Queue **q = &queues; *q;)
        if ((*q)->tid == tid) { Queue *x = *q; *q = x->next; free(x); } else q = &(*q)->next;
    for (Post **p = &posts; *p;)
        if ((*p)->tid == tid) { Post *x = *p; *p = x->next; free(x); } else p = &(*p)->next;
    for (Hook **h = &hooks; *h;)
        if ((*h)->tid == tid) { Hook *x = *h; *h = x->next; drop_calls(x); free(x); } else h = &(*h)->next;
    pthread_mutex_unlock(&lock);
}

__attribute__((constructor)) static void load(void)
{
    pthread_key_create(&queue_key, thread_ended);
    other_window = add_window(0, 1, NULL);
}

static int has_queue(uint32_t tid)
{
    for (Queue *q = queues; q; q = q->next)
        if (q->tid == tid) return 1;
    return 0;
}

static void ensure_queue(void)   /* under lock */
{
    uint32_t tid = thread_id();
    if (has_queue(tid)) return;
    Queue *q = calloc(1, sizeof *q);
    q->tid = tid;
    q->next = queues;
    queues = q;
    pthread_setspecific(queue_key, q);
}

/* Hands one hook call to the hook's thread's GetMessageW and waits. */
static intptr_t call_hook(Hook *hook, intptr_t wparam, const void *data, size_t size)
{
    Call *c = calloc(1, sizeof *c);
    c->hook = hook;
    c->wparam = wparam;
    memcpy(&c->data, data, size);
    Call **tail = &calls;
    while (*tail) tail = &(*tail)->next;
    *tail = c;
    pthread_cond_broadcast(&changed);
    while (!c->done) pthread_cond_wait(&changed, &lock);
    intptr_t r = c->result;
    free(c);
    return r;
}

/* Under lock. Calls every hook of the type; returns nonzero if one swallowed the input. */
static int run_hooks(int type, intptr_t wparam, const void *data, size_t size)
{
    intptr_t ids[64];
    int n = 0;
    for (Hook *h = hooks; h && n < 64; h = h->next)
        if (h->type == type) ids[n++] = h->id;
    for (int i = 0; i < n; i++)
        for (Hook *h = hooks; h; h = h->next)
            if (h->id == ids[i]) { if (call_hook(h, wparam, data, size) != 0) return 1; break; }
    return 0;
}

static void key_input(uint16_t vk, uint16_t scan, uint32_t flags, int injected)
{
    pthread_mutex_lock(&lock);
    int up = (flags & KEYEVENTF_KEYUP) != 0;
    uint16_t code = (flags & KEYEVENTF_UNICODE) ? VK_PACKET : vk;
    if (!injected && !(flags & KEYEVENTF_UNICODE)) {
        keys[vk & 0xFF] = !up;
    }
    KBDLLHOOKSTRUCT k = { code, scan, (injected ? LLKHF_INJECTED : 0) | (up ? LLKHF_UP : 0), ticks(), 0 };
    intptr_t message = up ? WM_KEYUP : WM_KEYDOWN;
    int swallowed = run_hooks(WH_KEYBOARD_LL, message, &k, sizeof k);
    Window *w = find(foreground);
    StandInInputSink sink = w ? w->sink : NULL;
    pthread_mutex_unlock(&lock);
    if (!swallowed && sink) sink(vk, scan, flags);
}

static void mouse_input(uint32_t message)
{
    pthread_mutex_lock(&lock);
    MSLLHOOKSTRUCT m = { { 0, 0 }, 0, 0, ticks(), 0 };
    run_hooks(WH_MOUSE_LL, message, &m, sizeof m);
    pthread_mutex_unlock(&lock);
}

uint32_t SendInput(uint32_t count, const INPUT *inputs, int size)
{
    if (size != (int)sizeof(INPUT) || (count && !inputs)) { errno = ERROR_INVALID_PARAMETER; return 0; }
    for (uint32_t i = 0; i < count; i++)
        if (inputs[i].type == 1) key_input(inputs[i].u.ki.vk, inputs[i].u.ki.scan, inputs[i].u.ki.flags, 1);
    return count;
}

intptr_t SetWindowsHookExW(int type, HookProc proc, intptr_t module, uint32_t thread)
{
    (void)module;
    if ((type != WH_KEYBOARD_LL && type != WH_MOUSE_LL) || thread != 0) { errno = ERROR_INVALID_HOOK_FILTER; return 0; }
    if (!proc) { errno = ERROR_INVALID_FILTER_PROC; return 0; }
    pthread_mutex_lock(&lock);
    ensure_queue();
    Hook *h = calloc(1, sizeof *h);
    h->id = next_hook;
    next_hook += 0x10;
    h->type = type;
    h->proc = proc;
    h->tid = thread_id();
    h->next = hooks;
    hooks = h;
    pthread_mutex_unlock(&lock);
    return h->id;
}

int UnhookWindowsHookEx(intptr_t id)
{
    pthread_mutex_lock(&lock);
    for (Hook **h = &hooks; *h; h = &(*h)->next)
        if ((*h)->id == id) {
            Hook *x = *h;
            *h = x->next;
            drop_calls(x);
            free(x);
            pthread_mutex_unlock(&lock);
            return 1;
        }
    pthread_mutex_unlock(&lock);
    errno = ERROR_INVALID_HOOK_HANDLE;
    return 0;
}

intptr_t CallNextHookEx(intptr_t hook, int code, intptr_t wparam, intptr_t lparam)
{
    (void)hook; (void)code; (void)wparam; (void)lparam;
    return 0;
}

int GetMessageW(MSG *msg, intptr_t hwnd, uint32_t min, uint32_t max)
{
    (void)hwnd; (void)min; (void)max;
    if (!msg) { errno = ERROR_INVALID_PARAMETER; return -1; }
    uint32_t tid = thread_id();
    pthread_mutex_lock(&lock);
    ensure_queue();
    for (;;) {
        Call *c = NULL;
        for (Call **p = &calls; *p; p = &(*p)->next)
            if ((*p)->hook->tid == tid) { c = *p; *p = c->next; break; }
        if (c) {   /* a low-level hook call runs inside GetMessageW, as on Windows */
            HookProc proc = c->hook->proc;
            pthread_mutex_unlock(&lock);
            intptr_t r = proc(0, c->wparam, (intptr_t)&c->data);
            pthread_mutex_lock(&lock);
            c->result = r;
            c->done = 1;
            pthread_cond_broadcast(&changed);
            continue;
        }
        for (Post **p = &posts; *p; p = &(*p)->next) {
            Post *x = *p;
            if (x->tid != tid) continue;
            *p = x->next;
            *msg = x->msg;
            free(x);
            pthread_mutex_unlock(&lock);
            return msg->message == WM_QUIT ? 0 : 1;
        }
        pthread_cond_wait(&changed, &lock);
    }
}

int TranslateMessage(const MSG *msg) { (void)msg; return 0; }
intptr_t DispatchMessageW(const MSG *msg) { (void)msg; return 0; }   /* thread messages have no window */

int PostThreadMessageW(uint32_t tid, uint32_t message, intptr_t wparam, intptr_t lparam)
{
    pthread_mutex_lock(&lock);
    if (!has_queue(tid)) { pthread_mutex_unlock(&lock); errno = ERROR_INVALID_THREAD_ID; return 0; }
    Post *x = calloc(1, sizeof *x);
    x->tid = tid;
    x->msg = (MSG){ 0, message, wparam, lparam, ticks(), { 0, 0 }, 0 };
    Post **tail = &posts;
    while (*tail) tail = &(*tail)->next;
    *tail = x;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    return 1;
}

short GetAsyncKeyState(int vk)
{
    pthread_mutex_lock(&lock);
    short state = (vk >= 0 && vk < 256 && keys[vk]) ? (short)0x8000 : 0;
    pthread_mutex_unlock(&lock);
    return state;
}

int IsWindow(intptr_t hwnd)
{
    pthread_mutex_lock(&lock);
    int exists = find(hwnd) != NULL;
    pthread_mutex_unlock(&lock);
    return exists;
}

intptr_t GetForegroundWindow(void)
{
    pthread_mutex_lock(&lock);
    intptr_t hwnd = find(foreground) ? foreground : 0;
    pthread_mutex_unlock(&lock);
    return hwnd;
}

static int to_front(intptr_t hwnd)
{
    pthread_mutex_lock(&lock);
    Window *w = find(hwnd);
    if (w) foreground = hwnd;
    pthread_mutex_unlock(&lock);
    return w != NULL;
}

int SetForegroundWindow(intptr_t hwnd) { return to_front(hwnd); }
int BringWindowToTop(intptr_t hwnd) { return to_front(hwnd); }

int IsIconic(intptr_t hwnd)
{
    pthread_mutex_lock(&lock);
    Window *w = find(hwnd);
    int iconic = w && w->iconic;
    pthread_mutex_unlock(&lock);
    return iconic;
}

int ShowWindow(intptr_t hwnd, int command)   /* returns whether it was visible; minimized ones count */
{
    pthread_mutex_lock(&lock);
    Window *w = find(hwnd);
    if (w) w->iconic = command == 2 || command == 6 || command == 7 || command == 11 ? 1 : command == 0 ? w->iconic : 0;
    pthread_mutex_unlock(&lock);
    return w != NULL;
}

uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *pid)
{
    pthread_mutex_lock(&lock);
    Window *w = find(hwnd);
    uint32_t tid = w ? w->tid : 0;
    if (pid) *pid = w ? w->pid : 0;
    pthread_mutex_unlock(&lock);
    return tid;
}

int AttachThreadInput(uint32_t from, uint32_t to, int attach)
{
    (void)attach;
    if (from == 0 || to == 0 || from == to) { errno = ERROR_INVALID_PARAMETER; return 0; }
    return 1;
}

uint32_t GetClipboardSequenceNumber(void) { return 1; }

/* ---- the stand-in's own exports ---- */

intptr_t StandInRegisterWindow(uint32_t pid, StandInInputSink sink)
{
    pthread_mutex_lock(&lock);
    intptr_t hwnd = add_window(pid, thread_id(), sink);
    pthread_mutex_unlock(&lock);
    return hwnd;
}

void StandInUnregisterWindow(intptr_t hwnd)
{
    pthread_mutex_lock(&lock);
    Window *w = find(hwnd);
    if (w) *w = windows[--window_count];
    if (foreground == hwnd) foreground = other_window;
    pthread_mutex_unlock(&lock);
}

int StandInBringToFront(intptr_t hwnd) { return to_front(hwnd); }
intptr_t StandInOtherWindow(void) { return other_window; }
void StandInSimulateKeyboard(uint16_t vk, uint16_t scan, uint32_t flags) { key_input(vk, scan, flags, 0); }
void StandInSimulateMouse(uint32_t message) { mouse_input(message); }
