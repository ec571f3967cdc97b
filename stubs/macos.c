/*
 * Stand-in for macOS: not Apple's code, a plain replacement that lets src/Mac run unchanged on
 * Linux. It plays the Objective-C runtime, AppKit's menu bar, alert and workspace, CoreGraphics'
 * keyboard events and event tap, CoreFoundation's run loop and Carbon's secure input, and a
 * focused text field that receives the keys. NSApplication's run loop reads commands from
 * standard input, a line each (see README.md).
 *
 * Build: gcc -shared -fPIC -o stubs/libmacos.so stubs/macos.c -ldl
 * Load it with LD_PRELOAD: dlopen of a macOS framework or libobjc path answers with this library.
 * Objects are never freed: the stand-in lives for one session.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct Obj Obj;
struct Obj {
    Obj *isa;                 /* the class of an instance; NULL for a class */
    const char *name;         /* a class's name */
    Obj *super;
    bool registered;
    const char **sels;        /* a class's methods added at run time */
    void **imps;
    int methods;
    char *text;               /* an NSString's text, an item's or button's title, an alert's message */
    char *info;               /* an alert's informative text */
    const char *action;
    Obj *target, *submenu, *button, *menu;
    long enabled, state;
    bool separator;
    Obj **items;              /* a menu's items, an alert's buttons */
    int count;
};

typedef struct Event {
    uint32_t type;
    int64_t fields[64];
    uint64_t flags;
    uint16_t text[8];
    size_t length;
} Event;

typedef void *(*TapCallback)(void *proxy, uint32_t type, Event *event, void *info);
typedef struct Tap {
    TapCallback callback;
    uint64_t mask;
    void *info;
    bool enabled, invalid, onMain;
    struct Tap *next;
} Tap;
typedef struct Source { Tap *tap; } Source;

static Obj *classes[32];
static int classCount;
static const char **selectors;
static int selectorCount;
static Obj *application, *statusBar, *workspace, *statusItem;
static Tap *taps;
static int mainLoop;
static long frontmost = 1;
static bool secure, allowed = true, terminated;
static uint16_t *field;
static size_t fieldLength;

void *objc_msgSend(Obj *self, const char *sel, void *a, void *b);
static Obj common_modes;
void *kCFRunLoopCommonModes = &common_modes;

/* dlopen of a macOS path answers with this library itself; every other path goes to the real one. */
void *dlopen(const char *path, int flags)
{
    static void *(*real)(const char *, int);
    if (!real) real = (void *(*)(const char *, int))dlsym(RTLD_NEXT, "dlopen");
    if (path && (!strncmp(path, "/System/Library/Frameworks/", 27) || !strncmp(path, "/usr/lib/libobjc", 16))) {
        Dl_info self;
        dladdr((void *)&kCFRunLoopCommonModes, &self);
        return real(self.dli_fname, RTLD_NOW);
    }
    return real(path, flags);
}

static bool is(const char *sel, const char *name) { return strcmp(sel, name) == 0; }
static Obj *instance(Obj *cls) { Obj *o = calloc(1, sizeof(Obj)); o->isa = cls; o->enabled = 1; return o; }
static void add(Obj *list, Obj *item) { list->items = realloc(list->items, (list->count + 1) * sizeof(Obj *)); list->items[list->count++] = item; }
static char *text(Obj *string) { return strdup(string ? string->text : ""); }

static Obj *make_class(const char *name, Obj *super)
{
    Obj *cls = calloc(1, sizeof(Obj));
    cls->name = strdup(name);
    cls->super = super;
    classes[classCount++] = cls;
    return cls;
}

void *objc_getClass(const char *name)
{
    if (!classCount) {
        static const char *known[] = { "NSObject", "NSAutoreleasePool", "NSApplication", "NSStatusBar", "NSStatusItem", "NSStatusBarButton",
            "NSMenu", "NSMenuItem", "NSString", "NSAlert", "NSButton", "NSWorkspace", "NSRunningApplication" };
        for (size_t i = 0; i < sizeof known / sizeof *known; i++) make_class(known[i], NULL)->registered = true;
    }
    for (int i = 0; i < classCount; i++)
        if (classes[i]->registered && is(classes[i]->name, name)) return classes[i];
    return NULL;
}

void *sel_registerName(const char *name)
{
    for (int i = 0; i < selectorCount; i++)
        if (is(selectors[i], name)) return (void *)selectors[i];
    selectors = realloc(selectors, (selectorCount + 1) * sizeof(char *));
    return (void *)(selectors[selectorCount++] = strdup(name));
}

void *objc_allocateClassPair(Obj *super, const char *name, size_t extra)
{
    (void)extra;
    return objc_getClass(name) ? NULL : make_class(name, super);
}

void objc_registerClassPair(Obj *cls) { cls->registered = true; }

bool class_addMethod(Obj *cls, const char *sel, void *imp, const char *types)
{
    (void)types;
    for (int i = 0; i < cls->methods; i++)
        if (cls->sels[i] == sel) return false;
    cls->sels = realloc(cls->sels, (cls->methods + 1) * sizeof(char *));
    cls->imps = realloc(cls->imps, (cls->methods + 1) * sizeof(void *));
    cls->sels[cls->methods] = sel;
    cls->imps[cls->methods++] = imp;
    return true;
}

static void print_menu(Obj *menu, int indent)
{
    for (int i = 0; menu && i < menu->count; i++) {
        Obj *item = menu->items[i];
        if (item->separator) { printf("%*s-\n", indent, ""); continue; }
        printf("%*s%s%s%s\n", indent, "", item->text, item->state ? " [x]" : "", item->enabled ? "" : " (disabled)");
        print_menu(item->submenu, indent + 2);
    }
}

static Obj *find_item(Obj *menu, const char *title)
{
    for (int i = 0; menu && i < menu->count; i++) {
        Obj *item = menu->items[i], *found = find_item(item->submenu, title);
        if (!item->separator && item->enabled && is(item->text, title)) return item;
        if (found) return found;
    }
    return NULL;
}

static void append(const uint16_t *units, size_t length)
{
    field = realloc(field, (fieldLength + length) * sizeof(uint16_t));
    memcpy(field + fieldLength, units, length * sizeof(uint16_t));
    fieldLength += length;
}

/* The focused text field: backspace (key code 51) deletes the last character, any other key-down
   adds its Unicode string. */
static void receive(Event *event)
{
    if (event->type != 10) return;
    if (event->fields[9] == 51) { if (fieldLength) fieldLength--; }
    else append(event->text, event->length);
}

/* A new event passes every live tap whose mask takes its type, then reaches the text field
   unless a tap swallowed it. */
static void route(Event *event)
{
    for (Tap *tap = taps; tap && event; tap = tap->next)
        if (tap->enabled && tap->onMain && !tap->invalid && (tap->mask >> event->type & 1))
            event = tap->callback(tap, event->type, event, tap->info);
    if (event) receive(event);
}

Event *CGEventCreateKeyboardEvent(void *source, uint16_t key, bool down)
{
    (void)source;
    Event *event = calloc(1, sizeof(Event));
    event->type = down ? 10 : 11;
    event->fields[9] = key;
    return event;
}

Event *CGEventCreateCopy(Event *event)
{
    Event *copy = malloc(sizeof(Event));
    return memcpy(copy, event, sizeof(Event));
}

int64_t CGEventGetIntegerValueField(Event *event, uint32_t field) { return field < 64 ? event->fields[field] : 0; }
void CGEventSetIntegerValueField(Event *event, uint32_t field, int64_t value) { if (field < 64) event->fields[field] = value; }
uint64_t CGEventGetFlags(Event *event) { return event->flags; }
void CGEventSetFlags(Event *event, uint64_t flags) { event->flags = flags; }

void CGEventKeyboardGetUnicodeString(Event *event, size_t max, size_t *length, uint16_t *text)
{
    *length = event->length < max ? event->length : max;
    memcpy(text, event->text, *length * sizeof(uint16_t));
}

void CGEventKeyboardSetUnicodeString(Event *event, size_t length, const uint16_t *text)
{
    event->length = length < 8 ? length : 8;
    memcpy(event->text, text, event->length * sizeof(uint16_t));
}

/* Like macOS without the permission, no tap is made while access is off. */
Tap *CGEventTapCreate(uint32_t location, uint32_t place, uint32_t options, uint64_t mask, TapCallback callback, void *info)
{
    (void)location; (void)place; (void)options;
    if (!allowed) return NULL;
    Tap *tap = calloc(1, sizeof(Tap));
    *tap = (Tap){ callback, mask, info, false, false, false, taps };
    return taps = tap;
}

void CGEventTapEnable(Tap *tap, bool enable) { tap->enabled = enable; }
/* A posted event goes to the text field, not back through the tap. */
void CGEventTapPostEvent(void *proxy, Event *event) { (void)proxy; receive(event); }

Source *CFMachPortCreateRunLoopSource(void *allocator, Tap *tap, long order)
{
    (void)allocator; (void)order;
    Source *source = malloc(sizeof(Source));
    source->tap = tap;
    return source;
}

void *CFRunLoopGetMain(void) { return &mainLoop; }
void CFRunLoopAddSource(void *loop, Source *source, void *mode) { (void)mode; if (loop == &mainLoop) source->tap->onMain = true; }
void CFRelease(void *object) { (void)object; }
void CFMachPortInvalidate(Tap *tap) { tap->invalid = true; }
bool IsSecureEventInputEnabled(void) { return secure; }

static void print_field(void)
{
    printf("screen: [");
    for (size_t i = 0; i < fieldLength; i++) {
        uint32_t c = field[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < fieldLength) c = 0x10000 + ((c - 0xD800) << 10) + (field[++i] - 0xDC00);
        if (c < 0x80) putchar(c);
        else if (c < 0x800) printf("%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000) printf("%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else printf("%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
    printf("]\n");
}

/* Presses each character of UTF-8 text as a key-down: space is key code 49, z is 6, any other 0. */
static void type(const unsigned char *s)
{
    while (*s) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        for (; more && *s; more--) c = c << 6 | (*s++ & 0x3F);
        uint16_t units[2] = { c, 0 };
        if (c >= 0x10000) { units[0] = 0xD800 + ((c - 0x10000) >> 10); units[1] = 0xDC00 + (c & 0x3FF); }
        Event *event = CGEventCreateKeyboardEvent(NULL, c == ' ' ? 49 : c == 'z' || c == 'Z' ? 6 : 0, true);
        CGEventKeyboardSetUnicodeString(event, c >= 0x10000 ? 2 : 1, units);
        route(event);
    }
}

static void press(char *args)
{
    static const struct { const char *name; uint16_t code; const char *text; } keys[] = {
        { "backspace", 51, "" }, { "return", 36, "\n" }, { "tab", 48, "\t" }, { "space", 49, " " },
        { "escape", 53, "" }, { "left", 123, "" }, { "right", 124, "" }, { "z", 6, "z" } };
    char *name = strtok(args, " ");
    for (size_t i = 0; name && i < sizeof keys / sizeof *keys; i++) {
        if (!is(keys[i].name, name)) continue;
        Event *event = CGEventCreateKeyboardEvent(NULL, keys[i].code, true);
        for (char *flag; (flag = strtok(NULL, " "));)
            event->flags |= is(flag, "option") ? 0x80000 : is(flag, "control") ? 0x40000 : is(flag, "command") ? 0x100000 : 0;
        uint16_t unit = keys[i].text[0];
        CGEventKeyboardSetUnicodeString(event, unit ? 1 : 0, &unit);
        route(event);
        return;
    }
    fprintf(stderr, "unknown key: %s\n", name ? name : "");
}

/* NSApplication's run loop: one command a line from standard input. */
static void run(void)
{
    char line[4096];
    while (!terminated && fgets(line, sizeof line, stdin)) {
        line[strcspn(line, "\n")] = 0;
        if (!strncmp(line, "type ", 5)) type((unsigned char *)line + 5);
        else if (!strncmp(line, "key ", 4)) press(line + 4);
        else if (is(line, "click")) { Event *event = CGEventCreateKeyboardEvent(NULL, 0, true); event->type = 1; route(event); }
        else if (is(line, "disable")) {
            for (Tap *tap = taps; tap; tap = tap->next)
                if (tap->enabled && tap->onMain && !tap->invalid) { tap->enabled = false; tap->callback(tap, 0xFFFFFFFE, calloc(1, sizeof(Event)), tap->info); }
        }
        else if (!strncmp(line, "app ", 4)) frontmost = atol(line + 4);
        else if (!strncmp(line, "secure ", 7)) secure = is(line + 7, "on");
        else if (!strncmp(line, "access ", 7)) allowed = is(line + 7, "on");
        else if (is(line, "menu")) { printf("status: %s\n", statusItem && statusItem->button->text ? statusItem->button->text : ""); print_menu(statusItem ? statusItem->menu : NULL, 2); }
        else if (!strncmp(line, "choose ", 7)) {
            Obj *item = find_item(statusItem ? statusItem->menu : NULL, line + 7);
            if (!item) printf("no enabled item: %s\n", line + 7);
            else if (item->action && item->target) objc_msgSend(item->target, item->action, item, NULL);
        }
        else if (is(line, "screen")) print_field();
        else if (line[0]) fprintf(stderr, "unknown command: %s\n", line);
        fflush(stdout);
    }
}

/* Every shape Native.cs binds to objc_msgSend fits this one, as no answer reads a third argument
   or the double (a status item's length) that x86-64 and Arm pass in a floating-point register. */
void *objc_msgSend(Obj *self, const char *sel, void *a, void *b)
{
    if (!self) return NULL;
    for (Obj *cls = self->isa; cls; cls = cls->super)
        for (int i = 0; i < cls->methods; i++)
            if (cls->sels[i] == sel) return ((void *(*)(Obj *, const char *, void *))cls->imps[i])(self, sel, a);
    if (is(sel, "alloc")) return instance(self);
    if (is(sel, "init") || is(sel, "release") || is(sel, "drain") || is(sel, "setActivationPolicy:") || is(sel, "setAutoenablesItems:")) return self;
    if (is(sel, "stringWithUTF8String:")) { Obj *string = instance(self); string->text = strdup(a); return string; }
    if (is(sel, "sharedApplication")) return application ? application : (application = instance(self));
    if (is(sel, "run")) { run(); return NULL; }
    if (is(sel, "terminate:")) { terminated = true; return NULL; }
    if (is(sel, "systemStatusBar")) return statusBar ? statusBar : (statusBar = instance(self));
    if (is(sel, "statusItemWithLength:")) {
        statusItem = instance(objc_getClass("NSStatusItem"));
        statusItem->button = instance(objc_getClass("NSStatusBarButton"));
        return statusItem;
    }
    if (is(sel, "button")) return self->button;
    if (is(sel, "setMenu:")) { self->menu = a; return NULL; }
    if (is(sel, "setTitle:") || is(sel, "setMessageText:")) { free(self->text); self->text = text(a); return NULL; }
    if (is(sel, "initWithTitle:action:keyEquivalent:")) { self->text = text(a); self->action = b; return self; }
    if (is(sel, "separatorItem")) { Obj *item = instance(self); item->separator = true; return item; }
    if (is(sel, "setEnabled:")) { self->enabled = (long)a; return NULL; }
    if (is(sel, "setState:")) { self->state = (long)a; return NULL; }
    if (is(sel, "setTarget:")) { self->target = a; return NULL; }
    if (is(sel, "setSubmenu:")) { self->submenu = a; return NULL; }
    if (is(sel, "addItem:")) { add(self, a); return NULL; }
    if (is(sel, "setInformativeText:")) { self->info = text(a); return NULL; }
    if (is(sel, "addButtonWithTitle:")) { Obj *button = instance(objc_getClass("NSButton")); button->text = text(a); add(self, button); return button; }
    if (is(sel, "runModal")) {
        printf("alert: %s\n%s\n", self->text ? self->text : "", self->info ? self->info : "");
        for (int i = 0; i < self->count; i++) printf("[%s]\n", self->items[i]->text);
        fflush(stdout);
        return (void *)1000; /* the first button */
    }
    if (is(sel, "sharedWorkspace")) return workspace ? workspace : (workspace = instance(self));
    if (is(sel, "frontmostApplication")) return instance(objc_getClass("NSRunningApplication"));
    if (is(sel, "processIdentifier")) return (void *)frontmost;
    fprintf(stderr, "unrecognized selector %s sent to %s\n", sel, self->isa ? self->isa->name : self->name);
    abort();
}
