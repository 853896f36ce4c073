/*
 * Stand-in for ElviVanPort, Star's native port library, which cannot be had here.
 * Only the entry points that StarPortInterop calls on Linux, where it loads libElviVanPort.so. All state
 * lives in the handle.
 *
 * "TCP:<host>" connects to <host>:9100 for data and <host>:9101 for status. Every other port name goes
 * to the device named by the setting ELVIVANPORT_DEVICE=host:port (status on port+1); with no setting
 * there is no device and OpenPort fails.
 * Status: ESC ACK SOH on the status channel; the reply is a Star ASB (automatic status back) whose first
 * byte tells its length. Bits read here: byte 3 (0x04 compulsion switch, 0x08 offline, 0x20 cover open),
 * byte 4 (0x04 mechanical error, 0x08 cutter error, 0x20 unrecoverable error, 0x40 over temperature),
 * byte 6 (0x04 paper near end, 0x08 paper empty). ESC ACK CAN on the status channel resets the device.
 */
#include <errno.h>
#include <netdb.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>

typedef struct {
    int CoverOpen, Offline, CompulsionSwitch, OverTemp, UnrecoverableError, CutterError, MechanicalError,
        HeadThermistorError, ReceiveBufferOverflow, PageModeCommandError, PaperDetectionError, BlackMarkError,
        JamError, PresenterPaperJamError, HeadUpError, VoltageError, ReceiptBlackMarkDetection, RollPositionError,
        ReceiptPaperEmpty, ReceiptPaperNearEmptyInner, ReceiptPaperNearEmptyOuter, PaperPresent,
        PresenterPaperPresent, PeelerPaperPresent, StackerFull, SlipTOF, SlipCOF, SlipBOF, ValidationPaperPresent,
        SlipPaperPresent, ETBAvailable;
    unsigned char ETBCounter, PresenterState, ConnectedInterface, Drawer1OpenedMethod;
    int Drawer1OpenCloseSignal;
    unsigned char Drawer2OpenedMethod;
    int Drawer2OpenCloseSignal, ExternalDevice1Connected, ExternalDevice2Connected, PartsReplacementNotification,
        CleaningNotification;
    unsigned char DetectedPaperWidth;
    unsigned int RawStatusLength;
    unsigned char RawStatus[63];
} StarPrinterStatus;

typedef struct {
    int data;
    char host[256];
    int statusPort;
    unsigned int timeout;
    int holdPrintTimeout;
} PortHandle;

static long long NowMillis(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (long long)now.tv_sec * 1000 + now.tv_nsec / 1000000;
}

/* The runtime's signals may interrupt a call: a connect then goes on by itself, and is waited for here. */
static int ConnectFinished(int fd, unsigned int timeoutMillis)
{
    struct pollfd wanted = { fd, POLLOUT, 0 };
    int error = 0;
    socklen_t size = sizeof(error);
    int ready;
    do {
        ready = poll(&wanted, 1, (int)timeoutMillis);
    } while (ready < 0 && errno == EINTR);
    return ready == 1 && getsockopt(fd, SOL_SOCKET, SO_ERROR, &error, &size) == 0 && error == 0;
}

static int Connect(const char *host, int port, unsigned int timeoutMillis)
{
    struct addrinfo hints, *found;
    char service[16];
    int fd;
    struct timeval limit = { timeoutMillis / 1000, (timeoutMillis % 1000) * 1000 };

    memset(&hints, 0, sizeof(hints));
    hints.ai_family = AF_INET;
    hints.ai_socktype = SOCK_STREAM;
    snprintf(service, sizeof(service), "%d", port);
    if (getaddrinfo(host, service, &hints, &found) != 0) {
        return -1;
    }
    fd = socket(AF_INET, SOCK_STREAM, 0);
    setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &limit, sizeof(limit));
    setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &limit, sizeof(limit));
    if (fd >= 0 && connect(fd, found->ai_addr, found->ai_addrlen) != 0 && !(errno == EINTR && ConnectFinished(fd, timeoutMillis))) {
        close(fd);
        fd = -1;
    }
    freeaddrinfo(found);
    return fd;
}

static int SendAll(int fd, const unsigned char *data, size_t size)
{
    while (size > 0) {
        ssize_t sent = send(fd, data, size, MSG_NOSIGNAL);
        if (sent < 0 && errno == EINTR) {
            continue;
        }
        if (sent <= 0) {
            return 0;
        }
        data += sent;
        size -= (size_t)sent;
    }
    return 1;
}

static int ReceiveAll(int fd, unsigned char *data, size_t size)
{
    while (size > 0) {
        ssize_t got = recv(fd, data, size, 0);
        if (got < 0 && errno == EINTR) {
            continue;
        }
        if (got <= 0) {
            return 0;
        }
        data += got;
        size -= (size_t)got;
    }
    return 1;
}

/* Sends a command on the status channel; with a status buffer, reads and parses the ASB reply. */
static int StatusCommand(PortHandle *port, const unsigned char *command, size_t size, StarPrinterStatus *status)
{
    unsigned char raw[63];
    unsigned int length;
    int ok;
    int fd = Connect(port->host, port->statusPort, port->timeout);
    if (fd < 0) {
        return 0;
    }
    ok = SendAll(fd, command, size);
    if (ok && status != NULL) {
        ok = ReceiveAll(fd, raw, 1);
        length = ((raw[0] >> 1) & 0x07) + ((raw[0] >> 2) & 0x08);
        ok = ok && length >= 7 && length <= sizeof(raw) && ReceiveAll(fd, raw + 1, length - 1);
        if (ok) {
            memset(status, 0, sizeof(*status));
            status->CompulsionSwitch = (raw[2] & 0x04) != 0;
            status->Offline = (raw[2] & 0x08) != 0;
            status->CoverOpen = (raw[2] & 0x20) != 0;
            status->MechanicalError = (raw[3] & 0x04) != 0;
            status->CutterError = (raw[3] & 0x08) != 0;
            status->UnrecoverableError = (raw[3] & 0x20) != 0;
            status->OverTemp = (raw[3] & 0x40) != 0;
            status->ReceiptPaperNearEmptyInner = (raw[5] & 0x04) != 0;
            status->ReceiptPaperEmpty = (raw[5] & 0x08) != 0;
            status->RawStatusLength = length;
            memcpy(status->RawStatus, raw, length);
        }
    }
    close(fd);
    return ok;
}

static int QueryStatus(PortHandle *port, StarPrinterStatus *status)
{
    static const unsigned char request[] = { 0x1b, 0x06, 0x01 };
    return StatusCommand(port, request, sizeof(request), status);
}

/* Reads the status until the printer is online or the time is up; 0 while offline. */
static int WaitOnline(PortHandle *port, StarPrinterStatus *status, unsigned int timeoutMillis)
{
    long long start = NowMillis();
    while (QueryStatus(port, status)) {
        if (!status->Offline) {
            return 1;
        }
        if (NowMillis() - start >= timeoutMillis) {
            return 0;
        }
        usleep(50000);
    }
    return 0;
}

void *OpenPort(const char *portName, const char *portSettings, unsigned int timeout)
{
    PortHandle *port = calloc(1, sizeof(PortHandle));
    int dataPort;
    const char *device = getenv("ELVIVANPORT_DEVICE");
    const char *colon;
    (void)portSettings;

    port->timeout = timeout == 0 ? 10000 : timeout;
    if (strncasecmp(portName, "TCP:", 4) == 0) {
        snprintf(port->host, sizeof(port->host), "%s", portName + 4);
        dataPort = 9100;
    } else if (device != NULL && (colon = strrchr(device, ':')) != NULL) {
        snprintf(port->host, sizeof(port->host), "%.*s", (int)(colon - device), device);
        dataPort = atoi(colon + 1);
    } else {
        free(port);
        return NULL;
    }
    port->statusPort = dataPort + 1;
    port->data = Connect(port->host, dataPort, port->timeout);
    if (port->data < 0) {
        free(port);
        return NULL;
    }
    return port;
}

int ClosePort(void *handle)
{
    PortHandle *port = handle;
    if (port == NULL) {
        return 0;
    }
    close(port->data);
    free(port);
    return 1;
}

int ReadPort(void *handle, unsigned char *buffer, unsigned int size, unsigned int *bytesRead)
{
    PortHandle *port = handle;
    ssize_t got = recv(port->data, buffer, size, MSG_DONTWAIT);
    *bytesRead = 0;
    if (got < 0) {
        return errno == EAGAIN || errno == EWOULDBLOCK || errno == EINTR;
    }
    if (got == 0 && size > 0) {
        return 0;
    }
    *bytesRead = (unsigned int)got;
    return 1;
}

int WritePort(void *handle, const unsigned char *buffer, unsigned int size, unsigned int *bytesWritten)
{
    PortHandle *port = handle;
    *bytesWritten = 0;
    if (!SendAll(port->data, buffer, size)) {
        return 0;
    }
    *bytesWritten = size;
    return 1;
}

int GetParsedStatusEx(void *handle, StarPrinterStatus *status, unsigned int level)
{
    (void)level;
    return QueryStatus(handle, status);
}

int GetOnlineStatus(void *handle, unsigned int *online)
{
    StarPrinterStatus status;
    if (!QueryStatus(handle, &status)) {
        return 0;
    }
    *online = !status.Offline;
    return 1;
}

int BeginCheckedBlockExWithResultCode(void *handle, StarPrinterStatus *status, unsigned int level, int *resultCode)
{
    (void)level;
    *resultCode = -1;
    if (!WaitOnline(handle, status, 0)) {
        return 0;
    }
    *resultCode = 0;
    return 1;
}

int BeginCheckedBlockExWithTimeoutMillis(void *handle, StarPrinterStatus *status, unsigned int level, unsigned int timeoutMillis)
{
    (void)level;
    return WaitOnline(handle, status, timeoutMillis);
}

int EndCheckedBlockEx(void *handle, StarPrinterStatus *status, unsigned int level)
{
    PortHandle *port = handle;
    (void)level;
    return WaitOnline(port, status, port->holdPrintTimeout < 0 ? 0 : (unsigned int)port->holdPrintTimeout);
}

int EndCheckedBlockExWithTimeoutMillis(void *handle, StarPrinterStatus *status, unsigned int level, unsigned int timeoutMillis)
{
    (void)level;
    return WaitOnline(handle, status, timeoutMillis);
}

int ResetDevice(void *handle)
{
    static const unsigned char reset[] = { 0x1b, 0x06, 0x18 };
    PortHandle *port = handle;
    unsigned char discard[256];
    while (recv(port->data, discard, sizeof(discard), MSG_DONTWAIT) > 0) {
    }
    return StatusCommand(port, reset, sizeof(reset), NULL);
}

void SetHoldPrintTimeoutMillis(void *handle, int timeoutMillis)
{
    ((PortHandle *)handle)->holdPrintTimeout = timeoutMillis;
}
