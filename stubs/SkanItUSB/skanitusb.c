/*
 * Stand-in for the instrument maker's SkanItUSB driver (SkanItUSB64.dll) and for the three event calls of
 * Kernel32.dll that USBManaged64 uses. It is not the driver: off Windows it lets USBCommunication run.
 *
 * The instrument at the other end of the USB link is played by whoever listens on a local Unix-domain socket,
 * one per plugged-in instrument: $SKANITUSB_DIR/<productId>-<serialNumber>.sock (default folder /tmp/skanitusb,
 * product id in decimal). Each line the instrument sends is one read; each write reaches it as one line.
 *
 * Built by the library's project into two files named SkanItUSB64.dll and Kernel32.dll (the DllImport names).
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <sys/un.h>
#include <unistd.h>

#define SKANITUSB_RECEIVE 1
#define SKANITUSB_ERROR 4
#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 258
#define ERROR_DEVICE_NOT_CONNECTED 1167
#define ERROR_GEN_FAILURE 31

/* ---- Kernel32 part: events ---- */

typedef struct event
{
    pthread_mutex_t lock;
    pthread_cond_t cond;
    int signalled;
    int manualReset;
    int references; /* the caller's handle and each attachment to a usb_link */
} event;

static void event_set(event *e)
{
    pthread_mutex_lock(&e->lock);
    e->signalled = 1;
    pthread_cond_broadcast(&e->cond);
    pthread_mutex_unlock(&e->lock);
}

static void event_release(event *e)
{
    pthread_mutex_lock(&e->lock);
    int left = --e->references;
    pthread_mutex_unlock(&e->lock);
    if (left == 0)
    {
        pthread_mutex_destroy(&e->lock);
        pthread_cond_destroy(&e->cond);
        free(e);
    }
}

void *CreateEvent(void *attributes, int manualReset, int initialState, const char *name)
{
    event *e = calloc(1, sizeof(event));
    pthread_mutex_init(&e->lock, NULL);
    pthread_cond_init(&e->cond, NULL);
    e->manualReset = manualReset;
    e->signalled = initialState;
    e->references = 1;
    return e;
}

int32_t WaitForSingleObject(void *handle, int32_t milliseconds)
{
    event *e = handle;
    struct timeval now;
    gettimeofday(&now, NULL);
    long long nanoseconds = (long long)now.tv_usec * 1000 + (long long)milliseconds * 1000000;
    struct timespec until = { now.tv_sec + nanoseconds / 1000000000, nanoseconds % 1000000000 };

    pthread_mutex_lock(&e->lock);
    while (!e->signalled && pthread_cond_timedwait(&e->cond, &e->lock, &until) == 0)
    {
    }
    int signalled = e->signalled;
    if (signalled && !e->manualReset)
    {
        e->signalled = 0;
    }
    pthread_mutex_unlock(&e->lock);
    return signalled ? WAIT_OBJECT_0 : WAIT_TIMEOUT;
}

void *CloseHandle(void *handle)
{
    event_release(handle);
    return (void *)1;
}

/* ---- Driver part: one link to an instrument ---- */

typedef struct line
{
    struct line *next;
    char text[];
} line;

typedef struct usb_link
{
    pthread_mutex_t lock;
    int fd;
    int open;
    uint32_t error;
    line *first;
    line *last;
    event *receive;
    event *failure;
    pthread_t reader;
} usb_link;

/* Sets the error and the error event; the caller holds the lock. */
static void link_fail(usb_link *l, uint32_t error)
{
    if (l->error != ERROR_DEVICE_NOT_CONNECTED)
    {
        l->error = error;
    }
    if (l->failure)
    {
        event_set(l->failure);
    }
}

static void link_clear(usb_link *l)
{
    while (l->first)
    {
        line *next = l->first->next;
        free(l->first);
        l->first = next;
    }
    l->last = NULL;
}

/* Reads what the instrument sends, one queued line per newline; the instrument closing the link is an error. */
static void *link_read(void *argument)
{
    usb_link *l = argument;
    char buffer[4096];
    char pending[4096];
    size_t used = 0;
    for (;;)
    {
        ssize_t got = recv(l->fd, buffer, sizeof(buffer), 0);
        pthread_mutex_lock(&l->lock);
        if (got <= 0)
        {
            if (l->open)
            {
                link_fail(l, ERROR_DEVICE_NOT_CONNECTED);
            }
            pthread_mutex_unlock(&l->lock);
            return NULL;
        }
        int lines = 0;
        for (ssize_t i = 0; i < got; i++)
        {
            if (buffer[i] != '\n')
            {
                if (buffer[i] != '\r' && used < sizeof(pending) - 1)
                {
                    pending[used++] = buffer[i];
                }
                continue;
            }
            line *next = malloc(sizeof(line) + used + 1);
            next->next = NULL;
            memcpy(next->text, pending, used);
            next->text[used] = 0;
            used = 0;
            if (l->last)
            {
                l->last->next = next;
            }
            else
            {
                l->first = next;
            }
            l->last = next;
            lines++;
        }
        if (lines && l->receive)
        {
            event_set(l->receive);
        }
        pthread_mutex_unlock(&l->lock);
    }
}

void *SkanItUSBOpen(int16_t vendorId, int16_t productId, const char *serialNumber)
{
    const char *folder = getenv("SKANITUSB_DIR");
    struct sockaddr_un address = { .sun_family = AF_UNIX };
    snprintf(address.sun_path, sizeof(address.sun_path), "%s/%d-%s.sock", folder && *folder ? folder : "/tmp/skanitusb", productId, serialNumber);

    int fd = socket(AF_UNIX, SOCK_STREAM, 0);
    if (fd < 0 || connect(fd, (struct sockaddr *)&address, sizeof(address)) != 0)
    {
        if (fd >= 0)
        {
            close(fd);
        }
        return NULL; /* not plugged in */
    }

    usb_link *l = calloc(1, sizeof(usb_link));
    pthread_mutex_init(&l->lock, NULL);
    l->fd = fd;
    l->open = 1;
    pthread_create(&l->reader, NULL, link_read, l);
    return l;
}

/* Closes the link. The link itself stays allocated: a caller's reader may still ask it, and then gets 0. */
void SkanItUSBClose(void *handle)
{
    usb_link *l = handle;
    pthread_mutex_lock(&l->lock);
    int wasOpen = l->open;
    l->open = 0;
    pthread_mutex_unlock(&l->lock);
    if (!wasOpen)
    {
        return;
    }
    shutdown(l->fd, SHUT_RDWR);
    pthread_join(l->reader, NULL);
    close(l->fd);
    pthread_mutex_lock(&l->lock);
    link_clear(l);
    event *attached[] = { l->receive, l->failure };
    l->receive = l->failure = NULL;
    pthread_mutex_unlock(&l->lock);
    for (int i = 0; i < 2; i++)
    {
        if (attached[i])
        {
            event_release(attached[i]);
        }
    }
}

uint32_t SkanItUSBWrite(void *handle, const char *text)
{
    usb_link *l = handle;
    size_t length = strlen(text);
    char *message = malloc(length + 1);
    memcpy(message, text, length);
    message[length] = '\n';

    pthread_mutex_lock(&l->lock);
    size_t sent = 0;
    while (l->open && sent <= length)
    {
        ssize_t now = send(l->fd, message + sent, length + 1 - sent, MSG_NOSIGNAL);
        if (now <= 0)
        {
            break;
        }
        sent += (size_t)now;
    }
    int ok = sent == length + 1;
    if (!ok)
    {
        link_fail(l, ERROR_GEN_FAILURE);
    }
    pthread_mutex_unlock(&l->lock);
    free(message);
    return ok ? 1 : 0;
}

/* Copies the next line the instrument sent; with none queued, an "ACK only" read: 1 with buf[0] = 0. */
uint32_t SkanItUSBRead(void *handle, uint8_t *buffer, int16_t size)
{
    usb_link *l = handle;
    pthread_mutex_lock(&l->lock);
    if (!l->open || size < 1)
    {
        pthread_mutex_unlock(&l->lock);
        return 0;
    }
    buffer[0] = 0;
    line *next = l->first;
    if (next)
    {
        l->first = next->next;
        if (!l->first)
        {
            l->last = NULL;
        }
        size_t length = strlen(next->text);
        if (length > (size_t)size - 1)
        {
            length = (size_t)size - 1;
        }
        memcpy(buffer, next->text, length);
        buffer[length] = 0;
        free(next);
    }
    pthread_mutex_unlock(&l->lock);
    return 1;
}

void SkanItUSBAbort(void *handle)
{
    usb_link *l = handle;
    pthread_mutex_lock(&l->lock);
    link_clear(l);
    pthread_mutex_unlock(&l->lock);
}

/* Attaches an event that is set when lines arrive (SKANITUSB_RECEIVE) or when the link fails (SKANITUSB_ERROR). */
void SkanItUSBAttachEvent(void *handle, int16_t usbEvent, void *eventHandle)
{
    usb_link *l = handle;
    event *e = eventHandle;
    pthread_mutex_lock(&l->lock);
    event **slot = usbEvent == SKANITUSB_RECEIVE ? &l->receive : usbEvent == SKANITUSB_ERROR ? &l->failure : NULL;
    if (slot && l->open)
    {
        pthread_mutex_lock(&e->lock);
        e->references++;
        pthread_mutex_unlock(&e->lock);
        event *previous = *slot;
        *slot = e;
        if ((usbEvent == SKANITUSB_RECEIVE && l->first) || (usbEvent == SKANITUSB_ERROR && l->error))
        {
            event_set(e);
        }
        if (previous)
        {
            event_release(previous);
        }
    }
    pthread_mutex_unlock(&l->lock);
}

uint32_t SkanItUSBGetError(void *handle)
{
    usb_link *l = handle;
    pthread_mutex_lock(&l->lock);
    uint32_t error = l->error;
    pthread_mutex_unlock(&l->lock);
    return error;
}
