/* Stand-in for kernel32.dll, the Windows loader: only LoadLibrary, over dlopen.
 * As on Windows, a relative name is looked for first in the application's folder (here the
 * folder this file was loaded from, beside the program), then as given (current directory). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <limits.h>
#include <stdio.h>
#include <string.h>

void *LoadLibrary(const char *name)
{
    Dl_info self;
    char path[PATH_MAX];
    const char *slash;
    void *handle;
    if (!name) return NULL;
    if (name[0] != '/' && dladdr((void *)LoadLibrary, &self) && self.dli_fname
        && (slash = strrchr(self.dli_fname, '/')) != NULL) {
        snprintf(path, sizeof path, "%.*s/%s", (int)(slash - self.dli_fname), self.dli_fname, name);
        if ((handle = dlopen(path, RTLD_NOW)) != NULL) return handle;
    }
    return dlopen(name, RTLD_NOW);
}
