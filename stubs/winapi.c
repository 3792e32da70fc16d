/*
 * Stand-in for the Windows API (kernel32, advapi32, user32) off Windows, mapped by the dllmap in
 * IXVEVO.Vision.Utils.FWFlash.dll.config. LoadLibrary, GetProcAddress and FreeLibrary go to
 * dlopen, dlsym and dlclose; the token calls succeed; ExitWindowsEx prints what it would do and
 * shuts nothing down. errno is what Marshal.GetLastWin32Error reads after each call.
 */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>

void *LoadLibrary(const char *path)
{
    void *module = dlopen(path, RTLD_NOW);
    errno = module ? 0 : ENOENT;
    return module;
}

void *GetProcAddress(void *module, const char *name)
{
    void *proc = dlsym(module, name);
    errno = proc ? 0 : ENOENT;
    return proc;
}

int FreeLibrary(void *module)
{
    int ok = dlclose(module) == 0;
    errno = ok ? 0 : EINVAL;
    return ok;
}

void *GetCurrentProcess(void)
{
    return (void *)(intptr_t)-1;
}

int OpenProcessToken(void *process, int access, void **token)
{
    *token = process;
    errno = 0;
    return 1;
}

int LookupPrivilegeValue(const char *system, const char *name, int64_t *luid)
{
    *luid = 19;
    errno = 0;
    return 1;
}

int AdjustTokenPrivileges(void *token, int disableAll, void *newState, int length, void *previous, void *returnLength)
{
    errno = 0;
    return 1;
}

int ExitWindowsEx(int flags, unsigned int reason)
{
    printf("ExitWindowsEx(flags 0x%x, reason 0x%x): the machine would shut down now; the stand-in shuts nothing down\n", flags, reason);
    fflush(stdout);
    errno = 0;
    return 1;
}
