/*
 * Stand-in for the macOS frameworks the library calls: CoreFoundation, IOKit (services, HID
 * manager/device/element/queue/value, power assertions), ForceFeedback and OSServices. A device and
 * an operating system can't be had on this machine, so this keeps real CoreFoundation objects and a
 * registry of stand-in HID devices that the host's part creates through the standin_* control calls
 * at the end of this file. Only the functions the library calls are here, with their real signatures
 * and return codes; where the C# binding marshals a bool as 4 bytes, the function returns an int.
 * Callbacks are delivered only when the host runs the run loop (CFRunLoopRunInMode), as on a Mac.
 */
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef long CFIndex;
typedef unsigned long CFTypeID;
typedef unsigned int io_object_t;
typedef int IOReturn;

#define kIOReturnSuccess 0
#define kIOReturnError ((IOReturn)0xE00002BC)
#define kIOReturnNoDevice ((IOReturn)0xE00002C0)
#define kIOReturnNotOpen ((IOReturn)0xE00002CD)
#define kIOReturnNotFound ((IOReturn)0xE00002F0)
#define FFERR_NOINTERFACE ((int)0x80004002)
#define FFERR_INVALIDPARAM ((int)0x80070057)
#define FFERR_NOTDOWNLOADED ((int)0x80040203)
#define kIOHIDElementTypeCollection 513

enum { T_STRING = 7, T_NUMBER, T_BOOLEAN, T_ARRAY, T_DICT, T_RUNLOOP, T_UUID, T_MANAGER, T_DEVICE, T_ELEMENT, T_QUEUE, T_VALUE };

typedef struct Obj { CFTypeID type; int rc; } Obj;
typedef struct Str { Obj o; char *s; } Str;
typedef struct Num { Obj o; int64_t v; CFIndex size; } Num;
typedef struct Bool { Obj o; unsigned char v; } Bool;
typedef struct Arr { Obj o; CFIndex n, cap; const void **items; int retains; } Arr;
typedef struct Dict { Obj o; CFIndex n, cap; const void **keys, **vals; int retains; } Dict;
typedef struct Uuid { Obj o; unsigned char b[16]; struct Uuid *next; } Uuid;

typedef void (*DeviceCallback)(void *ctx, IOReturn result, void *sender, void *device);
typedef void (*ValueAvailableCallback)(void *ctx, IOReturn result, void *sender);
typedef void (*ReportCallback)(void *ctx, IOReturn result, void *sender, int type, uint32_t reportId, uint8_t *report, CFIndex length);

typedef struct Record { uint32_t code; uint32_t length; uint8_t bytes[64]; } Record;
typedef struct Effect { struct Dev *dev; int32_t magnitude; int downloaded, playing; } Effect;

typedef struct Dev {
    int id, attached, motors;
    io_object_t service;
    char className[64];
    Dict *props;
    Arr *elements;                 /* every element, nested ones too, in the order they were added */
    Record escapes[256]; int escapeCount;
    Record reports[256]; int reportCount;
    Effect *effect; int effectsCreated;
} Dev;

typedef struct Element {
    Obj o; Dev *dev; struct Element *parent; Arr *children; Str *name; struct Value *current;
    uint32_t cookie, elementType, page, usage, reportSize;
    CFIndex logicalMin, logicalMax, value;
    int nullState;
} Element;
typedef struct Value { Obj o; Element *element; CFIndex value; } Value;
typedef struct DevRef { Obj o; Dev *dev; int open; void *runLoop; ReportCallback reportCallback; void *reportContext; uint8_t *reportBuffer; CFIndex reportLength; } DevRef;
typedef struct Manager { Obj o; Arr *matching; DeviceCallback matchCallback, removeCallback; void *matchContext, *removeContext; void *runLoop; int open; } Manager;
typedef struct Queue { Obj o; DevRef *device; CFIndex depth; Arr *elements; Value **fifo; CFIndex count; ValueAvailableCallback callback; void *context; void *runLoop; int started, pending; } Queue;

enum { EV_MATCH, EV_REMOVE, EV_VALUE, EV_REPORT };
typedef struct Event { int kind; Obj *target; Dev *dev; uint32_t reportId; CFIndex length; uint8_t *data; struct Event *next; } Event;

static pthread_mutex_t lk;
static pthread_once_t lkOnce = PTHREAD_ONCE_INIT;
static void lkInit(void) {
    pthread_mutexattr_t a;
    pthread_mutexattr_init(&a);
    pthread_mutexattr_settype(&a, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&lk, &a);
}
#define LOCK() (pthread_once(&lkOnce, lkInit), pthread_mutex_lock(&lk))
#define UNLOCK() pthread_mutex_unlock(&lk)

#define MAX_OBJECTS 256
static Dev *devices[MAX_OBJECTS]; static int deviceCount;
static Manager *managers[MAX_OBJECTS]; static int managerCount;
static Queue *queues[MAX_OBJECTS]; static int queueCount;
static struct DevRef *refs[MAX_OBJECTS * 4]; static int refCount;
static Event *events;
static Uuid *uuids;
static io_object_t nextService = 0x1001;
static int assertionsHeld, assertionsCreated, activityReports;
static uint32_t nextAssertion = 1;

/* ---------------------------------------------------------------- CoreFoundation */

typedef struct { CFIndex version; void *retain, *release, *copyDescription, *equal; } CFArrayCallBacks;
typedef struct { CFIndex version; void *retain, *release, *copyDescription, *equal, *hash; } CFDictionaryKeyCallBacks;
typedef struct { CFIndex version; void *retain, *release, *copyDescription, *equal; } CFDictionaryValueCallBacks;
const CFArrayCallBacks kCFTypeArrayCallBacks = { 0 };
const CFDictionaryKeyCallBacks kCFTypeDictionaryKeyCallBacks = { 0 };
const CFDictionaryValueCallBacks kCFTypeDictionaryValueCallBacks = { 0 };
const void *kCFAllocatorDefault = NULL;
static Str defaultMode = { { T_STRING, INT_MAX / 2 }, "kCFRunLoopDefaultMode" };
const void *kCFRunLoopDefaultMode = &defaultMode;

static void *newObj(CFTypeID type, size_t size) {
    Obj *o = calloc(1, size);
    o->type = type;
    o->rc = 1;
    return o;
}

const void *CFRetain(const void *cf) {
    LOCK();
    if (cf) ((Obj *)cf)->rc++;
    UNLOCK();
    return cf;
}

static void dropEvents(const void *target) {
    for (Event **e = &events; *e;) {
        if ((*e)->target == target) { Event *gone = *e; *e = gone->next; free(gone->data); free(gone); }
        else e = &(*e)->next;
    }
}

static void removeFrom(void **list, int *count, void *item) {
    for (int i = 0; i < *count; i++)
        if (list[i] == item) { list[i] = list[--*count]; return; }
}

void CFRelease(const void *cf);

static void freeObj(Obj *o) {
    dropEvents(o);
    switch (o->type) {
    case T_STRING: free(((Str *)o)->s); break;
    case T_ARRAY: {
        Arr *a = (Arr *)o;
        if (a->retains) for (CFIndex i = 0; i < a->n; i++) CFRelease(a->items[i]);
        free(a->items);
        break;
    }
    case T_DICT: {
        Dict *d = (Dict *)o;
        if (d->retains) for (CFIndex i = 0; i < d->n; i++) { CFRelease(d->keys[i]); CFRelease(d->vals[i]); }
        free(d->keys); free(d->vals);
        break;
    }
    case T_MANAGER: removeFrom((void **)managers, &managerCount, o); if (((Manager *)o)->matching) CFRelease(((Manager *)o)->matching); break;
    case T_QUEUE: {
        Queue *q = (Queue *)o;
        removeFrom((void **)queues, &queueCount, q);
        for (CFIndex i = 0; i < q->count; i++) CFRelease(q->fifo[i]);
        free(q->fifo);
        CFRelease(q->elements);
        CFRelease(q->device);
        break;
    }
    case T_VALUE: CFRelease(((Value *)o)->element); break;
    case T_DEVICE: removeFrom((void **)refs, &refCount, o); break;
    case T_ELEMENT: { Element *e = (Element *)o; CFRelease(e->children); if (e->name) CFRelease(e->name); if (e->current) CFRelease(e->current); break; }
    }
    free(o);
}

void CFRelease(const void *cf) {
    if (!cf) return;
    LOCK();
    if (--((Obj *)cf)->rc == 0) freeObj((Obj *)cf);
    UNLOCK();
}

CFTypeID CFGetTypeID(const void *cf) { return cf ? ((Obj *)cf)->type : 0; }
CFTypeID CFStringGetTypeID(void) { return T_STRING; }
CFTypeID CFNumberGetTypeID(void) { return T_NUMBER; }
CFTypeID CFBooleanGetTypeID(void) { return T_BOOLEAN; }
CFTypeID CFArrayGetTypeID(void) { return T_ARRAY; }
unsigned char CFBooleanGetValue(const void *b) { return ((const Bool *)b)->v; }

const void *CFStringCreateWithCString(const void *alloc, const char *s, uint32_t encoding) {
    if (!s) return NULL;
    Str *str = newObj(T_STRING, sizeof(Str));
    str->s = strdup(s);
    return str;
}

/* The stand-in keeps UTF-8, so the length is in bytes; callers only use it to size buffers. */
CFIndex CFStringGetLength(const void *s) { return s ? (CFIndex)strlen(((Str *)s)->s) : 0; }
CFIndex CFStringGetMaximumSizeForEncoding(CFIndex length, uint32_t encoding) { return length * 3; }

unsigned char CFStringGetCString(const void *s, char *buffer, CFIndex size, uint32_t encoding) {
    if (!s || CFGetTypeID(s) != T_STRING || (CFIndex)strlen(((Str *)s)->s) + 1 > size) return 0;
    strcpy(buffer, ((Str *)s)->s);
    return 1;
}

static int cfEqual(const void *a, const void *b) {
    if (a == b) return 1;
    if (!a || !b || CFGetTypeID(a) != CFGetTypeID(b)) return 0;
    if (CFGetTypeID(a) == T_STRING) return strcmp(((Str *)a)->s, ((Str *)b)->s) == 0;
    if (CFGetTypeID(a) == T_NUMBER) return ((Num *)a)->v == ((Num *)b)->v;
    return 0;
}

/* Number types: 1 SInt8, 2 SInt16, 3 SInt32, 4 SInt64, 7 Char, 8 Short, 9 Int, 10 Long, 11 LongLong. */
static CFIndex numberSize(CFIndex type) {
    switch (type) {
    case 1: case 7: return 1;
    case 2: case 8: return 2;
    case 3: case 9: return 4;
    case 4: case 10: case 11: return 8;
    default: return 0;
    }
}

const void *CFNumberCreate(const void *alloc, CFIndex type, const void *valuePtr) {
    CFIndex size = numberSize(type);
    if (!size || !valuePtr) return NULL;
    Num *n = newObj(T_NUMBER, sizeof(Num));
    n->size = size < 4 ? 4 : size;
    switch (size) {
    case 1: n->v = *(const int8_t *)valuePtr; break;
    case 2: n->v = *(const int16_t *)valuePtr; break;
    case 4: n->v = *(const int32_t *)valuePtr; break;
    default: n->v = *(const int64_t *)valuePtr; break;
    }
    return n;
}

/* Writes the value converted to the asked type; returns false when the conversion lost range. */
unsigned char CFNumberGetValue(const void *number, CFIndex type, void *valuePtr) {
    if (!number || CFGetTypeID(number) != T_NUMBER || !valuePtr) return 0;
    int64_t v = ((Num *)number)->v;
    switch (numberSize(type)) {
    case 1: *(int8_t *)valuePtr = (int8_t)v; return v == (int8_t)v;
    case 2: *(int16_t *)valuePtr = (int16_t)v; return v == (int16_t)v;
    case 4: *(int32_t *)valuePtr = (int32_t)v; return v == (int32_t)v;
    case 8: *(int64_t *)valuePtr = v; return 1;
    default: return 0;
    }
}

CFIndex CFNumberGetByteSize(const void *number) { return number ? ((Num *)number)->size : 0; }

const void *CFArrayCreateMutable(const void *alloc, CFIndex capacity, const void *callBacks) {
    Arr *a = newObj(T_ARRAY, sizeof(Arr));
    a->retains = callBacks == &kCFTypeArrayCallBacks;
    return a;
}

void CFArrayAppendValue(void *array, const void *value) {
    Arr *a = array;
    LOCK();
    if (a->n == a->cap) { a->cap = a->cap ? a->cap * 2 : 8; a->items = realloc(a->items, a->cap * sizeof(void *)); }
    a->items[a->n++] = a->retains ? CFRetain(value) : value;
    UNLOCK();
}

CFIndex CFArrayGetCount(const void *array) { return array ? ((Arr *)array)->n : 0; }
const void *CFArrayGetValueAtIndex(const void *array, CFIndex index) {
    Arr *a = (Arr *)array;
    return a && index >= 0 && index < a->n ? a->items[index] : NULL;
}

const void *CFDictionaryCreateMutable(const void *alloc, CFIndex capacity, const void *keyCallBacks, const void *valueCallBacks) {
    Dict *d = newObj(T_DICT, sizeof(Dict));
    d->retains = keyCallBacks == &kCFTypeDictionaryKeyCallBacks;
    return d;
}

static CFIndex dictFind(const Dict *d, const void *key) {
    for (CFIndex i = 0; d && i < d->n; i++)
        if (cfEqual(d->keys[i], key)) return i;
    return -1;
}

void CFDictionarySetValue(void *dict, const void *key, const void *value) {
    Dict *d = dict;
    LOCK();
    CFIndex i = dictFind(d, key);
    if (i >= 0) {
        if (d->retains) { CFRetain(value); CFRelease(d->vals[i]); }
        d->vals[i] = value;
    } else {
        if (d->n == d->cap) {
            d->cap = d->cap ? d->cap * 2 : 8;
            d->keys = realloc(d->keys, d->cap * sizeof(void *));
            d->vals = realloc(d->vals, d->cap * sizeof(void *));
        }
        d->keys[d->n] = d->retains ? CFRetain(key) : key;
        d->vals[d->n++] = d->retains ? CFRetain(value) : value;
    }
    UNLOCK();
}

const void *CFDictionaryGetValue(const void *dict, const void *key) {
    CFIndex i = dictFind(dict, key);
    return i >= 0 ? ((Dict *)dict)->vals[i] : NULL;
}

unsigned char CFDictionaryContainsKey(const void *dict, const void *key) { return dictFind(dict, key) >= 0; }

/* Constant UUIDs live for the whole process and are never released by callers. */
const void *CFUUIDGetConstantUUIDWithBytes(const void *alloc, unsigned char b0, unsigned char b1, unsigned char b2, unsigned char b3,
    unsigned char b4, unsigned char b5, unsigned char b6, unsigned char b7, unsigned char b8, unsigned char b9, unsigned char b10,
    unsigned char b11, unsigned char b12, unsigned char b13, unsigned char b14, unsigned char b15) {
    unsigned char b[16] = { b0, b1, b2, b3, b4, b5, b6, b7, b8, b9, b10, b11, b12, b13, b14, b15 };
    LOCK();
    Uuid *u = uuids;
    while (u && memcmp(u->b, b, 16) != 0) u = u->next;
    if (!u) {
        u = newObj(T_UUID, sizeof(Uuid));
        u->o.rc = INT_MAX / 2;
        memcpy(u->b, b, 16);
        u->next = uuids;
        uuids = u;
    }
    UNLOCK();
    return u;
}

static __thread Obj *currentRunLoop;

void *CFRunLoopGetCurrent(void) {
    if (!currentRunLoop) currentRunLoop = newObj(T_RUNLOOP, sizeof(Obj));
    return currentRunLoop;
}

static void *eventRunLoop(Event *e) {
    switch (e->kind) {
    case EV_MATCH: case EV_REMOVE: return ((Manager *)e->target)->runLoop;
    case EV_VALUE: return ((Queue *)e->target)->runLoop;
    default: return ((DevRef *)e->target)->runLoop;
    }
}

static DevRef *newDevRef(Dev *dev) {
    DevRef *r = newObj(T_DEVICE, sizeof(DevRef));
    r->dev = dev;
    if (refCount < MAX_OBJECTS * 4) refs[refCount++] = r;
    return r;
}

/*
 * Delivers the pending callbacks of everything scheduled on this thread's run loop, in the order
 * they arose. Returns kCFRunLoopRunHandledSource (4) when one ran, else kCFRunLoopRunTimedOut (3).
 */
int CFRunLoopRunInMode(const void *mode, double seconds, unsigned char returnAfterSourceHandled) {
    void *runLoop = CFRunLoopGetCurrent();
    int handled = 0;
    for (;;) {
        LOCK();
        Event **p = &events;
        while (*p && eventRunLoop(*p) != runLoop) p = &(*p)->next;
        Event *e = *p;
        if (!e) { UNLOCK(); break; }
        *p = e->next;
        CFRetain(e->target);
        UNLOCK();
        if (e->kind == EV_MATCH || e->kind == EV_REMOVE) {
            Manager *m = (Manager *)e->target;
            DeviceCallback cb = e->kind == EV_MATCH ? m->matchCallback : m->removeCallback;
            void *ctx = e->kind == EV_MATCH ? m->matchContext : m->removeContext;
            if (cb && m->open) { DevRef *r = newDevRef(e->dev); cb(ctx, kIOReturnSuccess, m, r); CFRelease(r); }
        } else if (e->kind == EV_VALUE) {
            Queue *q = (Queue *)e->target;
            q->pending = 0;
            if (q->callback && q->started) q->callback(q->context, kIOReturnSuccess, q);
        } else {
            DevRef *r = (DevRef *)e->target;
            if (r->reportCallback && r->reportBuffer) {
                CFIndex n = e->length < r->reportLength ? e->length : r->reportLength;
                memcpy(r->reportBuffer, e->data, n);
                r->reportCallback(r->reportContext, kIOReturnSuccess, r, 0, e->reportId, r->reportBuffer, n);
            }
        }
        CFRelease(e->target);
        free(e->data);
        free(e);
        handled = 1;
        if (returnAfterSourceHandled) break;
    }
    return handled ? 4 : 3;
}

static void postEvent(int kind, Obj *target, Dev *dev, uint32_t reportId, const uint8_t *data, CFIndex length) {
    Event *e = calloc(1, sizeof(Event)), **p = &events;
    e->kind = kind; e->target = target; e->dev = dev; e->reportId = reportId; e->length = length;
    if (length > 0) { e->data = malloc(length); memcpy(e->data, data, length); }
    while (*p) p = &(*p)->next;
    *p = e;
}

/* ---------------------------------------------------------------- IOKit services */

static Dev *deviceForService(io_object_t service) {
    for (int i = 0; i < deviceCount; i++)
        if (devices[i]->service == service) return devices[i];
    return NULL;
}

typedef struct Iterator { io_object_t id; int rc, count, next; io_object_t services[MAX_OBJECTS]; } Iterator;
static Iterator *iterators[MAX_OBJECTS]; static int iteratorCount;
static io_object_t nextIterator = 0x100001;

static Iterator *findIterator(io_object_t id) {
    for (int i = 0; i < iteratorCount; i++)
        if (iterators[i]->id == id) return iterators[i];
    return NULL;
}

/* Services live as long as their stand-in device; only iterators are counted and freed. */
IOReturn IOObjectRetain(io_object_t object) {
    LOCK();
    Iterator *it = findIterator(object);
    if (it) it->rc++;
    UNLOCK();
    return kIOReturnSuccess;
}

IOReturn IOObjectRelease(io_object_t object) {
    LOCK();
    Iterator *it = findIterator(object);
    if (it && --it->rc == 0) { removeFrom((void **)iterators, &iteratorCount, it); free(it); }
    UNLOCK();
    return kIOReturnSuccess;
}

int IOObjectConformsTo(io_object_t object, const char *className) {
    Dev *d = deviceForService(object);
    return d && className && (strcmp(className, "IOHIDDevice") == 0 || strcmp(className, d->className) == 0);
}

const void *IOServiceMatching(const char *name) {
    Dict *d = (Dict *)CFDictionaryCreateMutable(NULL, 0, &kCFTypeDictionaryKeyCallBacks, &kCFTypeDictionaryValueCallBacks);
    Str *key = (Str *)CFStringCreateWithCString(NULL, "IOProviderClass", 0), *value = (Str *)CFStringCreateWithCString(NULL, name, 0);
    CFDictionarySetValue(d, key, value);
    CFRelease(key);
    CFRelease(value);
    return d;
}

/* Consumes one reference to matching, as IOKit does. */
IOReturn IOServiceGetMatchingServices(io_object_t masterPort, const void *matching, io_object_t *existing) {
    if (iteratorCount == MAX_OBJECTS) return kIOReturnError;
    LOCK();
    Str *key = (Str *)CFStringCreateWithCString(NULL, "IOProviderClass", 0);
    Str *className = (Str *)CFDictionaryGetValue(matching, key);
    Iterator *it = calloc(1, sizeof(Iterator));
    it->id = nextIterator++;
    it->rc = 1;
    for (int i = 0; i < deviceCount; i++)
        if (devices[i]->attached && className && IOObjectConformsTo(devices[i]->service, className->s)) it->services[it->count++] = devices[i]->service;
    iterators[iteratorCount++] = it;
    *existing = it->id;
    CFRelease(key);
    CFRelease(matching);
    UNLOCK();
    return kIOReturnSuccess;
}

io_object_t IOIteratorNext(io_object_t iterator) {
    LOCK();
    Iterator *it = findIterator(iterator);
    io_object_t service = it && it->next < it->count ? it->services[it->next++] : 0;
    UNLOCK();
    return service;
}

/* ---------------------------------------------------------------- IOHIDDevice and IOHIDElement */

CFTypeID IOHIDDeviceGetTypeID(void) { return T_DEVICE; }
CFTypeID IOHIDElementGetTypeID(void) { return T_ELEMENT; }

void *IOHIDDeviceCreate(const void *alloc, io_object_t service) {
    LOCK();
    Dev *d = deviceForService(service);
    DevRef *r = d ? newDevRef(d) : NULL;
    UNLOCK();
    return r;
}

IOReturn IOHIDDeviceOpen(DevRef *r, uint32_t options) {
    if (!r->dev->attached) return kIOReturnNoDevice;
    r->open = 1;
    return kIOReturnSuccess;
}

IOReturn IOHIDDeviceClose(DevRef *r, uint32_t options) {
    r->open = 0;
    return kIOReturnSuccess;
}

const void *IOHIDDeviceGetProperty(DevRef *r, const void *key) { return CFDictionaryGetValue(r->dev->props, key); }

int IOHIDDeviceSetProperty(DevRef *r, const void *key, const void *value) {
    CFDictionarySetValue(r->dev->props, key, value);
    return 1;
}

/* With no matching dictionary every element is copied, nested ones included. */
const void *IOHIDDeviceCopyMatchingElements(DevRef *r, const void *matching, uint32_t options) {
    Arr *a = (Arr *)CFArrayCreateMutable(NULL, 0, &kCFTypeArrayCallBacks);
    for (CFIndex i = 0; i < r->dev->elements->n; i++) CFArrayAppendValue(a, r->dev->elements->items[i]);
    return a;
}

void IOHIDDeviceScheduleWithRunLoop(DevRef *r, void *runLoop, const void *mode) { r->runLoop = runLoop; }
void IOHIDDeviceUnscheduleFromRunLoop(DevRef *r, void *runLoop, const void *mode) { r->runLoop = NULL; }

void IOHIDDeviceRegisterInputReportCallback(DevRef *r, uint8_t *report, CFIndex length, ReportCallback callback, void *context) {
    LOCK();
    r->reportBuffer = report;
    r->reportLength = length;
    r->reportCallback = callback;
    r->reportContext = context;
    if (!callback) dropEvents(r);
    UNLOCK();
}

/* The value follows the Get rule: the element keeps it until its next reading. */
IOReturn IOHIDDeviceGetValue(DevRef *r, Element *e, Value **value) {
    *value = NULL;
    if (!e || e->dev != r->dev) return kIOReturnNotFound;
    if (!r->dev->attached) return kIOReturnNoDevice;
    LOCK();
    if (e->current) CFRelease(e->current);
    e->current = newObj(T_VALUE, sizeof(Value));
    e->current->element = (Element *)CFRetain(e);
    e->current->value = e->value;
    *value = e->current;
    UNLOCK();
    return kIOReturnSuccess;
}

/* Output reports are kept so the host can read what reached the device. */
IOReturn IOHIDDeviceSetReport(DevRef *r, int reportType, CFIndex reportId, const uint8_t *report, CFIndex length) {
    if (!r->dev->attached) return kIOReturnNoDevice;
    if (!r->open) return kIOReturnNotOpen;
    LOCK();
    Dev *d = r->dev;
    if (d->reportCount < 256) {
        Record *rec = &d->reports[d->reportCount++];
        rec->code = (uint32_t)reportId;
        rec->length = length < 64 ? (uint32_t)length : 64;
        memcpy(rec->bytes, report, rec->length);
    }
    UNLOCK();
    return kIOReturnSuccess;
}

void *IOHIDElementGetParent(Element *e) { return e->parent; }
const void *IOHIDElementGetChildren(Element *e) { return e->children; }
uint32_t IOHIDElementGetCookie(Element *e) { return e->cookie; }
uint32_t IOHIDElementGetType(Element *e) { return e->elementType; }
uint32_t IOHIDElementGetUsagePage(Element *e) { return e->page; }
uint32_t IOHIDElementGetUsage(Element *e) { return e->usage; }
int IOHIDElementIsRelative(Element *e) { return 0; }
int IOHIDElementIsWrapping(Element *e) { return 0; }
int IOHIDElementIsArray(Element *e) { return 0; }
int IOHIDElementHasNullState(Element *e) { return e->nullState; }
/* Every stand-in element rests in a preferred state when it is let go. */
int IOHIDElementHasPreferredState(Element *e) { return 1; }
const void *IOHIDElementGetName(Element *e) { return e->name; }
uint32_t IOHIDElementGetReportSize(Element *e) { return e->reportSize; }
CFIndex IOHIDElementGetLogicalMin(Element *e) { return e->logicalMin; }
CFIndex IOHIDElementGetLogicalMax(Element *e) { return e->logicalMax; }

/* ---------------------------------------------------------------- IOHIDManager */

static uint32_t numberValue(const void *dict, const char *name, int *found) {
    Str *key = (Str *)CFStringCreateWithCString(NULL, name, 0);
    const void *n = CFDictionaryGetValue(dict, key);
    CFRelease(key);
    int32_t v = 0;
    *found = n != NULL && CFNumberGetValue(n, 3, &v);
    return (uint32_t)v;
}

/* A device matches a criteria dictionary when one of its top-level elements has that usage. */
static int managerMatches(Manager *m, Dev *d) {
    if (!m->matching) return 1;
    for (CFIndex i = 0; i < m->matching->n; i++) {
        int hasPage, hasUsage;
        uint32_t page = numberValue(m->matching->items[i], "DeviceUsagePage", &hasPage);
        uint32_t usage = numberValue(m->matching->items[i], "DeviceUsage", &hasUsage);
        for (CFIndex k = 0; k < d->elements->n; k++) {
            Element *e = (Element *)d->elements->items[k];
            if (!e->parent && (!hasPage || e->page == page) && (!hasUsage || e->usage == usage)) return 1;
        }
    }
    return 0;
}

void *IOHIDManagerCreate(const void *alloc, uint32_t options) {
    LOCK();
    Manager *m = managerCount < MAX_OBJECTS ? newObj(T_MANAGER, sizeof(Manager)) : NULL;
    if (m) managers[managerCount++] = m;
    UNLOCK();
    return m;
}

void IOHIDManagerSetDeviceMatchingMultiple(Manager *m, const void *multiple) {
    if (m->matching) CFRelease(m->matching);
    m->matching = (Arr *)CFRetain(multiple);
}

void IOHIDManagerRegisterDeviceMatchingCallback(Manager *m, DeviceCallback callback, void *context) { m->matchCallback = callback; m->matchContext = context; }
void IOHIDManagerRegisterDeviceRemovalCallback(Manager *m, DeviceCallback callback, void *context) { m->removeCallback = callback; m->removeContext = context; }
void IOHIDManagerScheduleWithRunLoop(Manager *m, void *runLoop, const void *mode) { m->runLoop = runLoop; }
void IOHIDManagerUnscheduleFromRunLoop(Manager *m, void *runLoop, const void *mode) { m->runLoop = NULL; }

/* Devices already present when the manager opens are reported as matched too. */
IOReturn IOHIDManagerOpen(Manager *m, uint32_t options) {
    LOCK();
    m->open = 1;
    for (int i = 0; i < deviceCount; i++)
        if (devices[i]->attached && managerMatches(m, devices[i])) postEvent(EV_MATCH, &m->o, devices[i], 0, NULL, 0);
    UNLOCK();
    return kIOReturnSuccess;
}

IOReturn IOHIDManagerClose(Manager *m, uint32_t options) {
    LOCK();
    m->open = 0;
    dropEvents(m);
    UNLOCK();
    return kIOReturnSuccess;
}

/* ---------------------------------------------------------------- IOHIDQueue and IOHIDValue */

void *IOHIDQueueCreate(const void *alloc, DevRef *device, CFIndex depth, uint32_t options) {
    if (!device || depth <= 0 || queueCount == MAX_OBJECTS) return NULL;
    LOCK();
    Queue *q = newObj(T_QUEUE, sizeof(Queue));
    q->device = (DevRef *)CFRetain(device);
    q->depth = depth;
    q->fifo = calloc(depth, sizeof(Value *));
    q->elements = (Arr *)CFArrayCreateMutable(NULL, 0, &kCFTypeArrayCallBacks);
    queues[queueCount++] = q;
    UNLOCK();
    return q;
}

void IOHIDQueueRegisterValueAvailableCallback(Queue *q, ValueAvailableCallback callback, void *context) { q->callback = callback; q->context = context; }
void IOHIDQueueStart(Queue *q) { q->started = 1; }
void IOHIDQueueStop(Queue *q) { q->started = 0; }
void IOHIDQueueScheduleWithRunLoop(Queue *q, void *runLoop, const void *mode) { q->runLoop = runLoop; }
void IOHIDQueueUnscheduleFromRunLoop(Queue *q, void *runLoop, const void *mode) { q->runLoop = NULL; }

void IOHIDQueueAddElement(Queue *q, Element *e) {
    LOCK();
    int present = 0;
    for (CFIndex i = 0; i < q->elements->n; i++) present |= q->elements->items[i] == e;
    if (!present) CFArrayAppendValue(q->elements, e);
    UNLOCK();
}

/* The caller owns the value it gets. */
void *IOHIDQueueCopyNextValueWithTimeout(Queue *q, double timeout) {
    LOCK();
    Value *v = NULL;
    if (q->count > 0) {
        v = q->fifo[0];
        memmove(q->fifo, q->fifo + 1, (q->count - 1) * sizeof(Value *));
        q->count--;
    }
    UNLOCK();
    return v;
}

CFIndex IOHIDValueGetIntegerValue(Value *v) { return v ? v->value : 0; }
void *IOHIDValueGetElement(Value *v) { return v ? v->element : NULL; }

/* ---------------------------------------------------------------- ForceFeedback */

typedef struct FFDevice { Dev *dev; } FFDevice;
typedef struct { uint32_t size, command; void *inBuffer; uint32_t inSize; void *outBuffer; uint32_t outSize; } FFEffectEscape;
typedef struct { uint32_t specVersion, supportedEffects, emulatedEffects, subType, numFfAxes; uint8_t ffAxes[32]; uint32_t storageCapacity, playbackCapacity, firmwareVer, hardwareVer, driverVer; } FFCapabilities;
/* Laid out as the library's EffectDescriptor; the constant-force block arrives through axesPointer. */
typedef struct { uint32_t size, flags, duration, samplePeriod, gain, triggerButton, triggerRepeatInterval, axisCount; void *directionsPointer; int32_t *axesPointer; void *envelopePointer; uint32_t startDelay; void *typeSpecific; uint32_t replayLength; } FFEffectDescriptor;

int FFIsForceFeedback(io_object_t service) {
    Dev *d = deviceForService(service);
    return d && d->motors > 0 ? 0 : FFERR_NOINTERFACE;
}

int FFCreateDevice(io_object_t service, FFDevice **device) {
    Dev *d = deviceForService(service);
    if (!d || d->motors <= 0) return FFERR_NOINTERFACE;
    *device = calloc(1, sizeof(FFDevice));
    (*device)->dev = d;
    return 0;
}

int FFReleaseDevice(FFDevice *device) {
    free(device);
    return 0;
}

int FFDeviceGetForceFeedbackCapabilities(FFDevice *device, FFCapabilities *capabilities) {
    memset(capabilities, 0, sizeof(FFCapabilities));
    capabilities->supportedEffects = 1;
    capabilities->numFfAxes = (uint32_t)device->dev->motors;
    return 0;
}

/* Each command is kept with the input bytes it carried. */
int FFDeviceEscape(FFDevice *device, FFEffectEscape *escape) {
    if (!escape) return FFERR_INVALIDPARAM;
    LOCK();
    Dev *d = device->dev;
    if (d->escapeCount < 256) {
        Record *rec = &d->escapes[d->escapeCount++];
        rec->code = escape->command;
        rec->length = escape->inSize < 64 ? escape->inSize : 64;
        if (escape->inBuffer) memcpy(rec->bytes, escape->inBuffer, rec->length);
    }
    UNLOCK();
    return 0;
}

int FFDeviceCreateEffect(FFDevice *device, const void *uuid, FFEffectDescriptor *descriptor, Effect **effect) {
    if (!uuid || !descriptor || !descriptor->axesPointer) return FFERR_INVALIDPARAM;
    LOCK();
    Effect *e = calloc(1, sizeof(Effect));
    e->dev = device->dev;
    e->magnitude = *descriptor->axesPointer;
    device->dev->effect = e;
    device->dev->effectsCreated++;
    *effect = e;
    UNLOCK();
    return 0;
}

int FFDeviceReleaseEffect(FFDevice *device, Effect *effect) {
    LOCK();
    if (device->dev->effect == effect) device->dev->effect = NULL;
    free(effect);
    UNLOCK();
    return 0;
}

int FFEffectDownload(Effect *e) { e->downloaded = 1; return 0; }
int FFEffectStart(Effect *e, uint32_t iterations, uint32_t flags) {
    if (!e->downloaded) return FFERR_NOTDOWNLOADED;
    e->playing = 1;
    return 0;
}
int FFEffectStop(Effect *e) { e->playing = 0; return 0; }
int FFEffectUnload(Effect *e) { e->downloaded = e->playing = 0; return 0; }

/* ---------------------------------------------------------------- power */

intptr_t IOPMAssertionCreateWithDescription(const void *type, const void *name, const void *details, const void *reason,
    const void *bundlePath, double timeout, const void *timeoutAction, uint32_t *assertionId) {
    LOCK();
    *assertionId = nextAssertion++;
    assertionsHeld++;
    assertionsCreated++;
    UNLOCK();
    return kIOReturnSuccess;
}

intptr_t IOPMAssertionRelease(uint32_t assertionId) {
    LOCK();
    IOReturn result = assertionId && assertionsHeld > 0 ? (assertionsHeld--, kIOReturnSuccess) : kIOReturnNotFound;
    UNLOCK();
    return result;
}

short UpdateSystemActivity(uint8_t activity) {
    LOCK();
    activityReports++;
    UNLOCK();
    return 0;
}

/* ---------------------------------------------------------------- control calls for the host */

static Dev *dev(int id) { return id >= 0 && id < deviceCount ? devices[id] : NULL; }

static void setString(Dict *d, const char *name, const char *value) {
    const void *key = CFStringCreateWithCString(NULL, name, 0), *v = CFStringCreateWithCString(NULL, value, 0);
    CFDictionarySetValue(d, key, v);
    CFRelease(key);
    CFRelease(v);
}

static void setNumber(Dict *d, const char *name, int32_t value) {
    const void *key = CFStringCreateWithCString(NULL, name, 0), *v = CFNumberCreate(NULL, 3, &value);
    CFDictionarySetValue(d, key, v);
    CFRelease(key);
    CFRelease(v);
}

/* Adds a detached device; returns its id for the other control calls. */
int standin_add_device(const char *className, const char *product, const char *manufacturer, const char *serial, const char *transport,
    int vendorId, int productId, int version, int locationId, int usagePage, int usage, int maxInputReport, int maxOutputReport, int motors) {
    if (deviceCount == MAX_OBJECTS) return -1;
    LOCK();
    Dev *d = calloc(1, sizeof(Dev));
    d->id = deviceCount;
    d->motors = motors;
    strncpy(d->className, className, sizeof(d->className) - 1);
    d->props = (Dict *)CFDictionaryCreateMutable(NULL, 0, &kCFTypeDictionaryKeyCallBacks, &kCFTypeDictionaryValueCallBacks);
    d->elements = (Arr *)CFArrayCreateMutable(NULL, 0, &kCFTypeArrayCallBacks);
    setString(d->props, "Product", product);
    setString(d->props, "Manufacturer", manufacturer);
    setString(d->props, "SerialNumber", serial);
    setString(d->props, "Transport", transport);
    setNumber(d->props, "VendorID", vendorId);
    setNumber(d->props, "ProductID", productId);
    setNumber(d->props, "VersionNumber", version);
    setNumber(d->props, "LocationID", locationId);
    setNumber(d->props, "PrimaryUsagePage", usagePage);
    setNumber(d->props, "PrimaryUsage", usage);
    setNumber(d->props, "MaxInputReportSize", maxInputReport);
    setNumber(d->props, "MaxOutputReportSize", maxOutputReport);
    devices[deviceCount++] = d;
    UNLOCK();
    return d->id;
}

static Element *findElement(Dev *d, uint32_t cookie) {
    for (CFIndex i = 0; d && i < d->elements->n; i++)
        if (((Element *)d->elements->items[i])->cookie == cookie) return (Element *)d->elements->items[i];
    return NULL;
}

/* Adds an element under the collection with parentCookie (0 for a top-level element). */
int standin_add_element(int deviceId, uint32_t parentCookie, uint32_t cookie, uint32_t elementType, uint32_t usagePage, uint32_t usage,
    uint32_t reportSize, long logicalMin, long logicalMax, int nullState, const char *name) {
    LOCK();
    Dev *d = dev(deviceId);
    Element *parent = findElement(d, parentCookie);
    if (!d || (parentCookie && !parent) || findElement(d, cookie)) { UNLOCK(); return 0; }
    Element *e = newObj(T_ELEMENT, sizeof(Element));
    e->dev = d; e->parent = parent; e->cookie = cookie; e->elementType = elementType; e->page = usagePage; e->usage = usage;
    e->reportSize = reportSize; e->logicalMin = logicalMin; e->logicalMax = logicalMax; e->nullState = nullState;
    e->name = name ? (Str *)CFStringCreateWithCString(NULL, name, 0) : NULL;
    e->children = (Arr *)CFArrayCreateMutable(NULL, 0, &kCFTypeArrayCallBacks);
    if (parent) CFArrayAppendValue(parent->children, e);
    CFArrayAppendValue(d->elements, e);
    CFRelease(e);
    UNLOCK();
    return 1;
}

/* Plugs the device in under a new service; open managers that match it hear of it. */
io_object_t standin_attach(int deviceId) {
    LOCK();
    Dev *d = dev(deviceId);
    if (d && !d->attached) {
        d->attached = 1;
        d->service = nextService++;
        for (int i = 0; i < managerCount; i++)
            if (managers[i]->open && managerMatches(managers[i], d)) postEvent(EV_MATCH, &managers[i]->o, d, 0, NULL, 0);
    }
    UNLOCK();
    return d ? d->service : 0;
}

void standin_remove(int deviceId) {
    LOCK();
    Dev *d = dev(deviceId);
    if (d && d->attached) {
        d->attached = 0;
        for (int i = 0; i < managerCount; i++)
            if (managers[i]->open && managerMatches(managers[i], d)) postEvent(EV_REMOVE, &managers[i]->o, d, 0, NULL, 0);
    }
    UNLOCK();
}

io_object_t standin_service(int deviceId) { Dev *d = dev(deviceId); return d ? d->service : 0; }

/* Sets an element's current value and queues it on every started queue that watches the element. */
void standin_set_value(int deviceId, uint32_t cookie, long value) {
    LOCK();
    Element *e = findElement(dev(deviceId), cookie);
    if (e) {
        e->value = value;
        for (int i = 0; i < queueCount; i++) {
            Queue *q = queues[i];
            int watched = 0;
            for (CFIndex k = 0; k < q->elements->n; k++) watched |= q->elements->items[k] == e;
            if (!q->started || !watched || !e->dev->attached) continue;
            if (q->count == q->depth) { CFRelease(q->fifo[0]); memmove(q->fifo, q->fifo + 1, (q->depth - 1) * sizeof(Value *)); q->count--; }
            Value *v = newObj(T_VALUE, sizeof(Value));
            v->element = (Element *)CFRetain(e);
            v->value = value;
            q->fifo[q->count++] = v;
            if (q->callback && !q->pending) { q->pending = 1; postEvent(EV_VALUE, &q->o, NULL, 0, NULL, 0); }
        }
    }
    UNLOCK();
}

/* Sends an input report to every device reference that registered for reports. */
void standin_send_report(int deviceId, uint32_t reportId, const uint8_t *data, long length) {
    LOCK();
    Dev *d = dev(deviceId);
    for (int i = 0; d && d->attached && i < refCount; i++)
        if (refs[i]->dev == d && refs[i]->reportCallback) postEvent(EV_REPORT, &refs[i]->o, d, reportId, data, length);
    UNLOCK();
}

/* Reads back escape command index (or, with outputReports set, output report index); -1 past the end. */
int standin_record(int deviceId, int outputReports, int index, uint32_t *code, uint8_t *bytes, int max) {
    LOCK();
    Dev *d = dev(deviceId);
    Record *records = d ? (outputReports ? d->reports : d->escapes) : NULL;
    int count = d ? (outputReports ? d->reportCount : d->escapeCount) : 0, n = -1;
    if (index >= 0 && index < count) {
        *code = records[index].code;
        n = (int)records[index].length < max ? (int)records[index].length : max;
        memcpy(bytes, records[index].bytes, n);
    }
    UNLOCK();
    return n;
}

/* Returns 1 while the device holds an effect, with its magnitude and whether it plays. */
int standin_effect(int deviceId, int *magnitude, int *playing, int *created) {
    LOCK();
    Dev *d = dev(deviceId);
    int live = d && d->effect;
    *magnitude = live ? d->effect->magnitude : 0;
    *playing = live ? d->effect->playing : 0;
    *created = d ? d->effectsCreated : 0;
    UNLOCK();
    return live;
}

void standin_power(int *held, int *created, int *activity) {
    LOCK();
    *held = assertionsHeld;
    *created = assertionsCreated;
    *activity = activityReports;
    UNLOCK();
}
