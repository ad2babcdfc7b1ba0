/*
 * STAND-IN for the Windows CE kernel library coredll.dll, built as libcoredll.so and put beside
 * each program that imports it (Mono maps DllImport("coredll.dll") to it). It does the calls'
 * work on this machine, with its devices named by settings (environment variables):
 *   COREDLL_VPN_LINK      a file that RasDial creates and RasHangUp removes (the VPN link's state)
 *   COREDLL_VPN_ACCOUNTS  the VPN's accounts: a folder with <user>/vpn-password (the Sellelin
 *                         server stand-in's folder); unset, any user name and password dial
 *   COREDLL_COM<n>        the tty that serial port "COM<n>:" (or "\\.\COM<n>") opens
 *   COREDLL_NAND_DIR      the folder that receives what is flashed through the NAND driver "DSK1:"
 *                         (xldr.bin, eboot.bin, nk.bin)
 * Win32 error codes are left in errno, where Mono's SetLastError reads them.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/statvfs.h>
#include <termios.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef intptr_t HANDLE;
#define INVALID_HANDLE_VALUE ((HANDLE)-1)
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87

/* A UTF-16 device path as a path of this machine: backslashes become slashes. */
static void local_path(const WCHAR *w, char *out, size_t size)
{
    size_t n = 0;
    for (; w && *w && n + 1 < size; w++)
        out[n++] = *w == '\\' ? '/' : (char)*w;
    out[n] = 0;
}

/* ---- RAS (VPN) ---- */

#define ERROR_AUTHENTICATION_FAILURE 691
#define RAS_USER_OFFSET 402
#define RAS_PASSWORD_OFFSET 916

uint32_t RasDial(void *ext, void *phonebook, const uint8_t *params, uint32_t notifierType,
                 void *notifier, intptr_t *conn)
{
    const WCHAR *user = (const WCHAR *)(params + RAS_USER_OFFSET);
    const WCHAR *password = (const WCHAR *)(params + RAS_PASSWORD_OFFSET);
    const char *link = getenv("COREDLL_VPN_LINK");
    const char *accounts = getenv("COREDLL_VPN_ACCOUNTS");
    char name[256], given[256], known[256] = "", file[1024];
    if (!params || !user[0] || !password[0])
        return ERROR_AUTHENTICATION_FAILURE;
    local_path(user, name, sizeof name);
    local_path(password, given, sizeof given);
    if (accounts) {
        FILE *f;
        snprintf(file, sizeof file, "%s/%s/vpn-password", accounts, name);
        f = fopen(file, "r");
        if (f) {
            if (!fgets(known, sizeof known, f)) known[0] = 0;
            fclose(f);
        }
        known[strcspn(known, "\r\n")] = 0;
        if (strchr(name, '/') || strcmp(known, given) != 0)
            return ERROR_AUTHENTICATION_FAILURE;
    }
    if (link) {
        FILE *f = fopen(link, "w");
        if (f) {
            fprintf(f, "%s\n", name);
            fclose(f);
        }
    }
    *conn = 0x5A5;
    return 0;
}

uint32_t RasHangUp(intptr_t conn)
{
    const char *link = getenv("COREDLL_VPN_LINK");
    if (link)
        unlink(link);
    return 0;
}

/* ---- windows and disks ---- */

int ShowWindow(intptr_t hWnd, int nCmdShow)
{
    return hWnd != 0;
}

int GetDiskFreeSpaceEx(const WCHAR *dir, uint64_t *freeToCaller, uint64_t *total, uint64_t *totalFree)
{
    char path[1024];
    struct statvfs s;
    local_path(dir, path, sizeof path);
    if (statvfs(path, &s) != 0)
        return 0;
    if (freeToCaller) *freeToCaller = (uint64_t)s.f_bavail * s.f_frsize;
    if (total) *total = (uint64_t)s.f_blocks * s.f_frsize;
    if (totalFree) *totalFree = (uint64_t)s.f_bfree * s.f_frsize;
    return 1;
}

/* ---- files: serial ports and the NAND driver ---- */

#define DSK1 ((HANDLE)0xD5C1)
#define MAX_PORTS 64
static int port_fd[MAX_PORTS]; /* fd + 1 of each open COM port, 0 when closed */

typedef struct { uint32_t interval, readMultiplier, readConstant, writeMultiplier, writeConstant; } COMMTIMEOUTS;
typedef struct {
    uint32_t DCBlength, BaudRate, Flags;
    uint16_t wReserved, XonLim, XoffLim;
    uint8_t ByteSize, Parity, StopBits;
    char XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
    uint16_t wReserved1;
} DCB;

static int port_number(const char *name)
{
    const char *p = strstr(name, "COM");
    return p ? atoi(p + 3) : 0;
}

static int fd_of(HANDLE h)
{
    return (h > 0 && h <= MAX_PORTS && port_fd[h - 1]) ? port_fd[h - 1] - 1 : -1;
}

HANDLE CreateFile(const WCHAR *fileName, uint32_t access, uint32_t share, void *security,
                  int creation, int flags, HANDLE tmpl)
{
    char name[256], var[32];
    const char *tty;
    int n, fd;
    struct termios t;
    local_path(fileName, name, sizeof name);
    if (strcmp(name, "DSK1:") == 0) {
        if (!getenv("COREDLL_NAND_DIR")) { errno = ERROR_FILE_NOT_FOUND; return INVALID_HANDLE_VALUE; }
        return DSK1;
    }
    n = port_number(name);
    snprintf(var, sizeof var, "COREDLL_COM%d", n);
    tty = getenv(var);
    if (n <= 0 || n > MAX_PORTS || !tty) { errno = ERROR_FILE_NOT_FOUND; return INVALID_HANDLE_VALUE; }
    if (port_fd[n - 1]) { errno = ERROR_ACCESS_DENIED; return INVALID_HANDLE_VALUE; }
    fd = open(tty, O_RDWR | O_NOCTTY | O_NONBLOCK);
    if (fd < 0) { errno = ERROR_FILE_NOT_FOUND; return INVALID_HANDLE_VALUE; }
    if (tcgetattr(fd, &t) == 0) { cfmakeraw(&t); tcsetattr(fd, TCSANOW, &t); }
    port_fd[n - 1] = fd + 1;
    return n;
}

int CloseHandle(HANDLE h)
{
    int fd = fd_of(h);
    if (h == DSK1) return 1;
    if (fd < 0) { errno = ERROR_INVALID_HANDLE; return 0; }
    close(fd);
    port_fd[h - 1] = 0;
    return 1;
}

/* Returns at once with what has arrived (the timeouts the port is set up with ask for that). */
int ReadFile(HANDLE h, uint8_t *buf, uint32_t size, uint32_t *got, void *overlapped)
{
    int fd = fd_of(h);
    ssize_t n;
    *got = 0;
    if (fd < 0) { errno = ERROR_INVALID_HANDLE; return 0; }
    n = read(fd, buf, size);
    if (n < 0 && errno != EAGAIN && errno != EWOULDBLOCK) return 0;
    *got = n > 0 ? (uint32_t)n : 0;
    return 1;
}

int WriteFile(HANDLE h, const uint8_t *buf, uint32_t size, uint32_t *written, void *overlapped)
{
    int fd = fd_of(h);
    uint32_t done = 0;
    if (fd < 0) { errno = ERROR_INVALID_HANDLE; return 0; }
    while (done < size) {
        ssize_t n = write(fd, buf + done, size - done);
        if (n < 0 && errno != EAGAIN) break;
        if (n > 0) done += n;
    }
    *written = done;
    return done == size;
}

static const uint32_t bauds[] = { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200, 230400 };
static const speed_t speeds[] = { B1200, B2400, B4800, B9600, B19200, B38400, B57600, B115200, B230400 };

int GetCommState(HANDLE h, DCB *dcb)
{
    int fd = fd_of(h);
    struct termios t;
    size_t i;
    if (fd < 0 || tcgetattr(fd, &t) != 0) { errno = ERROR_INVALID_HANDLE; return 0; }
    memset(dcb, 0, sizeof *dcb);
    dcb->DCBlength = sizeof *dcb;
    for (i = 0; i < sizeof bauds / sizeof *bauds; i++)
        if (cfgetospeed(&t) == speeds[i]) dcb->BaudRate = bauds[i];
    dcb->ByteSize = 8;
    return 1;
}

/* Baud, data bits, parity (0 none, 1 odd, 2 even) and stop bits (0 one, 2 two) of the tty. */
int SetCommState(HANDLE h, const DCB *dcb)
{
    int fd = fd_of(h);
    struct termios t;
    size_t i;
    if (fd < 0 || tcgetattr(fd, &t) != 0) { errno = ERROR_INVALID_HANDLE; return 0; }
    for (i = 0; i < sizeof bauds / sizeof *bauds && bauds[i] != dcb->BaudRate; i++)
        ;
    if (i == sizeof bauds / sizeof *bauds) { errno = ERROR_INVALID_PARAMETER; return 0; }
    cfsetspeed(&t, speeds[i]);
    t.c_cflag &= ~(CSIZE | PARENB | PARODD | CSTOPB);
    t.c_cflag |= dcb->ByteSize == 7 ? CS7 : CS8;
    if (dcb->Parity == 1 || dcb->Parity == 2) t.c_cflag |= PARENB | (dcb->Parity == 1 ? PARODD : 0);
    if (dcb->StopBits == 2) t.c_cflag |= CSTOPB;
    return tcsetattr(fd, TCSANOW, &t) == 0;
}

static COMMTIMEOUTS timeouts[MAX_PORTS];

int GetCommTimeouts(HANDLE h, COMMTIMEOUTS *t)
{
    if (fd_of(h) < 0) { errno = ERROR_INVALID_HANDLE; return 0; }
    *t = timeouts[h - 1];
    return 1;
}

int SetCommTimeouts(HANDLE h, const COMMTIMEOUTS *t)
{
    if (fd_of(h) < 0) { errno = ERROR_INVALID_HANDLE; return 0; }
    timeouts[h - 1] = *t;
    return 1;
}

int PurgeComm(HANDLE h, uint32_t flags)
{
    int fd = fd_of(h);
    if (fd < 0) { errno = ERROR_INVALID_HANDLE; return 0; }
    tcflush(fd, (flags & 0x0A) && (flags & 0x05) ? TCIOFLUSH : (flags & 0x0A) ? TCIFLUSH : TCOFLUSH);
    return 1;
}

#define IOCTL_NAND_WRITE_NK_BIN 0x152EE0
#define IOCTL_NAND_WRITE_EBOOT_BIN 0x152EE4
#define IOCTL_NAND_WRITE_XLDR_BIN 0x152EE8
#define IOCTL_NAND_GET_UPDATE_ERROR 0x152EF8

/* The NAND driver: no error flags; each image's chunks go into its own file, the first chunk
 * (which carries the image size in the output buffer) starting it anew. */
int DeviceIoControl(HANDLE h, int code, uint8_t *in, int inSize, uint8_t *out, int outSize,
                    int *returned, int overlapped)
{
    const char *image = code == IOCTL_NAND_WRITE_NK_BIN ? "nk.bin"
                      : code == IOCTL_NAND_WRITE_EBOOT_BIN ? "eboot.bin"
                      : code == IOCTL_NAND_WRITE_XLDR_BIN ? "xldr.bin" : NULL;
    char path[1024];
    FILE *f;
    if (h != DSK1) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (code == IOCTL_NAND_GET_UPDATE_ERROR) {
        if (out && outSize > 0) out[0] = 0;
        return 1;
    }
    if (!image || !in) { errno = ERROR_INVALID_PARAMETER; return 0; }
    snprintf(path, sizeof path, "%s/%s", getenv("COREDLL_NAND_DIR"), image);
    f = fopen(path, out && outSize == 4 ? "wb" : "ab");
    if (!f) { errno = ERROR_ACCESS_DENIED; return 0; }
    fwrite(in, 1, inSize, f);
    fclose(f);
    *returned = 0;
    return 1;
}
