/*
 * STAND-IN for the Windows CE kernel library coredll.dll, built as libcoredll.so and put beside
 * each program that imports it (Mono maps DllImport("coredll.dll") to it). It does the calls'
 * work on this machine, with its devices named by settings (environment variables):
 *   COREDLL_VPN_LINK      a file that RasDial creates and RasHangUp removes (the VPN link's state)
 *   COREDLL_VPN_ACCOUNTS  the VPN's accounts: a folder with <user>/vpn-password (the Sellelin
 *                         server stand-in's folder); unset, any user name and password dial
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/statvfs.h>
#include <unistd.h>

typedef uint16_t WCHAR;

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
