/* Stand-in for the advapi32 service calls WinService.Install/UnInstall make: there is no
   service control manager here, so the services live in a plain file (SERVICES_FILE, else
   services.list), one a line: name<TAB>display name<TAB>state. As with the service control
   manager, DeleteService only marks a service; it leaves the list when its last handle closes. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#define MAX 256
static char *names[MAX]; /* service handle h is names[h - 2]; 1 is the manager */
static char lines[MAX][1024];
static char *marked[MAX]; /* services marked for deletion */

static const char *path(void)
{
    const char *p = getenv("SERVICES_FILE");
    return p && *p ? p : "services.list";
}

/* Reads the file into lines; returns the count. */
static int load(void)
{
    int n = 0;
    FILE *f = fopen(path(), "r");
    if (!f) return 0;
    while (n < MAX && fgets(lines[n], 1024, f)) {
        lines[n][strcspn(lines[n], "\r\n")] = 0;
        if (lines[n][0]) n++;
    }
    fclose(f);
    return n;
}

static void save(int n)
{
    FILE *f = fopen(path(), "w");
    for (int i = 0; i < n; i++) fprintf(f, "%s\n", lines[i]);
    fclose(f);
}

static int find(int n, const char *name)
{
    size_t len = strlen(name);
    for (int i = 0; i < n; i++)
        if (strncmp(lines[i], name, len) == 0 && lines[i][len] == '\t') return i;
    return -1;
}

static intptr_t handle(const char *name)
{
    for (int i = 0; i < MAX; i++)
        if (!names[i]) { names[i] = strdup(name); return i + 2; }
    return 0;
}

static const char *nameof(intptr_t h)
{
    return h >= 2 && h < MAX + 2 ? names[h - 2] : NULL;
}

intptr_t OpenSCManager(const char *machine, const char *db, int access) { return 1; }

intptr_t CreateService(intptr_t scm, const char *name, const char *display, int access, int type,
                       int start, int error, const char *binPath, const char *group, int tag,
                       const char *deps, const char *user, const char *password)
{
    int n = load();
    if (scm != 1 || !name || find(n, name) >= 0 || n == MAX) return 0;
    snprintf(lines[n++], 1024, "%s\t%s\tStopped", name, display ? display : name);
    save(n);
    return handle(name);
}

int StartService(intptr_t h, int argc, const char *argv)
{
    const char *name = nameof(h);
    int n = load(), i = name ? find(n, name) : -1;
    if (i < 0) return 0;
    strcpy(strrchr(lines[i], '\t') + 1, "Running");
    save(n);
    return 1;
}

intptr_t OpenService(intptr_t scm, const char *name, int access)
{
    int n = load();
    if (scm != 1 || !name || find(n, name) < 0) return 0;
    return handle(name);
}

static int ismarked(const char *name)
{
    for (int i = 0; i < MAX; i++)
        if (marked[i] && strcmp(marked[i], name) == 0) return i;
    return -1;
}

int DeleteService(intptr_t h)
{
    const char *name = nameof(h);
    int n = load(), i = name ? find(n, name) : -1;
    if (i < 0 || ismarked(name) >= 0) return 0;
    for (i = 0; i < MAX && marked[i]; i++) ;
    if (i == MAX) return 0;
    marked[i] = strdup(name);
    return 1;
}

void CloseServiceHandle(intptr_t h)
{
    char *name = (char *)nameof(h);
    int m, n, i;
    if (!name) return;
    names[h - 2] = NULL;
    for (i = 0; i < MAX; i++)
        if (names[i] && strcmp(names[i], name) == 0) { free(name); return; }
    if ((m = ismarked(name)) >= 0) {
        n = load();
        if ((i = find(n, name)) >= 0) {
            memmove(lines[i], lines[i + 1], (size_t)(n - i - 1) * 1024);
            save(n - 1);
        }
        free(marked[m]);
        marked[m] = NULL;
    }
    free(name);
}
