/* Stand-in for Windows' kernel32 off Windows: the toolhelp process snapshot, read from /proc
   and closed by CloseHandle, and LoadLibrary/GetProcAddress, which are dlopen/dlsym here. */
#include <ctype.h>
#include <dirent.h>
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Mirrors Program.PROCESSENTRY32. */
typedef struct {
    uint32_t dwSize, cntUsage, th32ProcessID;
    void *th32DefaultHeapID;
    uint32_t th32ModuleID, cntThreads, th32ParentProcessID;
    int32_t pcPriClassBase;
    uint32_t dwFlags;
    char szExeFile[260];
} PROCESSENTRY32;

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid)
{
    return opendir("/proc");
}

int Process32Next(DIR *snapshot, PROCESSENTRY32 *entry)
{
    struct dirent *dirent;
    while ((dirent = readdir(snapshot)) != NULL) {
        if (!isdigit((unsigned char)dirent->d_name[0]))
            continue;
        char path[280], stat[1024];
        snprintf(path, sizeof path, "/proc/%s/stat", dirent->d_name);
        FILE *file = fopen(path, "r");
        if (file == NULL)
            continue;
        size_t length = fread(stat, 1, sizeof stat - 1, file);
        fclose(file);
        stat[length] = '\0';
        /* "pid (name) state ppid ...": the name may hold spaces and parentheses. */
        char *open = strchr(stat, '('), *close = strrchr(stat, ')');
        unsigned ppid;
        if (open == NULL || close == NULL || sscanf(close + 2, "%*c %u", &ppid) != 1)
            continue;
        *close = '\0';
        entry->th32ProcessID = (uint32_t)atoi(stat);
        entry->th32ParentProcessID = ppid;
        snprintf(entry->szExeFile, sizeof entry->szExeFile, "%s", open + 1);
        return 1;
    }
    return 0;
}

int Process32First(DIR *snapshot, PROCESSENTRY32 *entry)
{
    rewinddir(snapshot);
    return Process32Next(snapshot, entry);
}

int CloseHandle(DIR *snapshot)
{
    return closedir(snapshot) == 0;
}

void *LoadLibrary(const char *fileName)
{
    return dlopen(fileName, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *procName)
{
    return dlsym(module, procName);
}
