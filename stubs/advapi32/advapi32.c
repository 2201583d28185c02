/*
 * Stand-in for advapi32.dll's key notifications under Mono on Linux; not Windows' advapi32.
 * Mono serves the registry itself, as files, but not advapi32's native calls. This replaces only
 * the three that FollowerCore's RegistryUtils makes: RegOpenKeyExW, RegNotifyChangeKeyValue, RegCloseKey.
 *
 * A key is the folder Mono keeps it in: HKEY_CURRENT_USER under $HOME/.mono/registry/CurrentUser,
 * HKEY_LOCAL_MACHINE under $MONO_REGISTRY_PATH (else /etc/mono/registry), then /LocalMachine;
 * the key path lower-cased (ASCII letters), '\' as '/'; its values in values.xml.
 * A notification is an inotify watch on that folder; it signals once, the next time values.xml is
 * written or removed, or the folder itself is deleted, through Mono's own event handle.
 * One pending notification a key: a new one, or RegCloseKey, ends the one before without signalling.
 *
 * Built with gcc into libadvapi32.so beside FollowerCore.dll (advapi32.targets); Mono finds it there
 * for DllImport("advapi32.dll"). The Mono calls resolve against the running mono process.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <limits.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/inotify.h>
#include <sys/stat.h>
#include <unistd.h>

#include <mono/metadata/appdomain.h>
#include <mono/metadata/class.h>
#include <mono/metadata/object.h>
#include <mono/metadata/threads.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_KEY_DELETED 1018

#define HKEY_CURRENT_USER ((int32_t)0x80000001)
#define HKEY_LOCAL_MACHINE ((int32_t)0x80000002)

#define WATCHED (IN_CLOSE_WRITE | IN_MOVED_TO | IN_MOVED_FROM | IN_DELETE | IN_DELETE_SELF | IN_MOVE_SELF)

typedef struct
{
    char *path;
    pthread_mutex_t lock;
    int pending;        /* a notification's thread is running */
    int cancelled;      /* the pending notification is not to signal */
    int inotify;
    int cancel[2];      /* written to end the pending notification's wait */
    void *event;
    pthread_t thread;
} Key;

/* Attaching to Mono and signalling at once from two threads lost a signal now and then */
static pthread_mutex_t mono_lock = PTHREAD_MUTEX_INITIALIZER;

static void set_event(void *event)
{
    static MonoMethod *set_event_internal;

    pthread_mutex_lock(&mono_lock);
    MonoThread *thread = mono_thread_attach(mono_get_root_domain());
    if (set_event_internal == NULL)
    {
        MonoClass *calls = mono_class_from_name(mono_get_corlib(), "System.Threading", "NativeEventCalls");
        set_event_internal = mono_class_get_method_from_name(calls, "SetEvent_internal", 1);
    }
    void *args[] = { &event };
    mono_runtime_invoke(set_event_internal, NULL, args, NULL);
    mono_thread_detach(thread);
    pthread_mutex_unlock(&mono_lock);
}

static void *wait_for_change(void *argument)
{
    Key *key = argument;
    char buffer[4096] __attribute__((aligned(__alignof__(struct inotify_event))));
    struct pollfd waits[] = { { key->inotify, POLLIN, 0 }, { key->cancel[0], POLLIN, 0 } };
    int changed = 0;

    while (!changed && (poll(waits, 2, -1) >= 0 || errno == EINTR) && !(waits[1].revents & POLLIN))
    {
        ssize_t length = (waits[0].revents & POLLIN) ? read(key->inotify, buffer, sizeof buffer) : 0;
        for (char *next = buffer; next < buffer + length; next += sizeof(struct inotify_event) + ((struct inotify_event *)next)->len)
        {
            struct inotify_event *change = (struct inotify_event *)next;
            if ((change->mask & (IN_DELETE_SELF | IN_MOVE_SELF | IN_IGNORED)) || (change->len > 0 && strcmp(change->name, "values.xml") == 0))
            {
                changed = 1;
            }
        }
    }

    pthread_mutex_lock(&key->lock);
    if (changed && !key->cancelled)
    {
        set_event(key->event);
    }
    pthread_mutex_unlock(&key->lock);
    return NULL;
}

/* Ends the pending notification, if any; it signals no more */
static void end_notification(Key *key)
{
    if (!key->pending)
    {
        return;
    }
    pthread_mutex_lock(&key->lock);
    key->cancelled = 1;
    pthread_mutex_unlock(&key->lock);
    if (write(key->cancel[1], "", 1) < 0)
    {
        perror("advapi32 stand-in: ending a notification");
    }
    pthread_join(key->thread, NULL);
    close(key->inotify);
    close(key->cancel[0]);
    close(key->cancel[1]);
    key->pending = 0;
}

int32_t RegOpenKeyExW(intptr_t hive, const uint16_t *subKey, uint32_t options, int32_t samDesired, Key **result)
{
    char path[PATH_MAX];
    const char *machine = getenv("MONO_REGISTRY_PATH");
    int end;

    if ((int32_t)hive == HKEY_CURRENT_USER)
    {
        end = snprintf(path, sizeof path, "%s/.mono/registry/CurrentUser/", getenv("HOME"));
    }
    else if ((int32_t)hive == HKEY_LOCAL_MACHINE)
    {
        end = snprintf(path, sizeof path, "%s/LocalMachine/", machine != NULL ? machine : "/etc/mono/registry");
    }
    else
    {
        return ERROR_INVALID_HANDLE;
    }

    /* The key path from UTF-16 to UTF-8, then as Mono names its folder */
    size_t left = 0;
    while (subKey != NULL && subKey[left] != 0)
    {
        left++;
    }
    left *= sizeof(uint16_t);
    char *from = (char *)subKey, *to = path + end;
    size_t room = sizeof path - end - 1;
    iconv_t utf8 = iconv_open("UTF-8", "UTF-16LE");
    iconv(utf8, &from, &left, &to, &room);
    iconv_close(utf8);
    *to = 0;
    for (char *c = path + end; *c != 0; c++)
    {
        *c = *c == '\\' ? '/' : tolower((unsigned char)*c);
    }

    struct stat folder;
    if (stat(path, &folder) != 0 || !S_ISDIR(folder.st_mode))
    {
        return ERROR_FILE_NOT_FOUND;
    }

    Key *key = calloc(1, sizeof(Key));
    key->path = strdup(path);
    pthread_mutex_init(&key->lock, NULL);
    *result = key;
    return ERROR_SUCCESS;
}

int32_t RegNotifyChangeKeyValue(Key *key, int32_t watchSubtree, uint32_t notifyFilter, void *event, int32_t asynchronous)
{
    end_notification(key);

    key->inotify = inotify_init1(IN_CLOEXEC);
    if (key->inotify < 0 || inotify_add_watch(key->inotify, key->path, WATCHED) < 0)
    {
        int error = errno;
        close(key->inotify);
        return error == ENOENT ? ERROR_KEY_DELETED : ERROR_ACCESS_DENIED;
    }

    if (pipe2(key->cancel, O_CLOEXEC) != 0)
    {
        close(key->inotify);
        return ERROR_ACCESS_DENIED;
    }

    key->event = event;
    key->cancelled = 0;
    key->pending = 1;
    pthread_create(&key->thread, NULL, wait_for_change, key);
    return ERROR_SUCCESS;
}

int32_t RegCloseKey(Key *key)
{
    end_notification(key);
    pthread_mutex_destroy(&key->lock);
    free(key->path);
    free(key);
    return ERROR_SUCCESS;
}
