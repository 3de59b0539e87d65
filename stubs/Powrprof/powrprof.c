/* Stand-in for powrprof.dll's power-mode overlay calls (020), built as libpowrprof.so beside the add-in. */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { unsigned int a; unsigned short b, c; unsigned char d[8]; } GUID;

/* The machine's overlay, kept as its 16 bytes in $VANTAGE_ROOT/PowerOverlay (Mono's common application
   data folder without it) so that every process reads the one set last; none set yet is Balanced (zero). */
static void overlay_file(char *path)
{
    const char *root = getenv("VANTAGE_ROOT");
    snprintf(path, 4096, "%s/PowerOverlay", root ? root : "/usr/share/Evritra/Vantage");
}

unsigned int PowerGetEffectiveOverlayScheme(GUID *effective)
{
    char path[4096];
    FILE *f;
    overlay_file(path);
    memset(effective, 0, sizeof *effective);
    if ((f = fopen(path, "rb")) == 0)
    {
        return errno == ENOENT ? 0 : errno;
    }
    fread(effective, sizeof *effective, 1, f);
    fclose(f);
    return 0;
}

unsigned int PowerSetActiveOverlayScheme(GUID overlay)
{
    char path[4096], *p;
    FILE *f;
    overlay_file(path);
    for (p = strchr(path + 1, '/'); p != 0; p = strchr(p + 1, '/'))
    {
        *p = 0;
        mkdir(path, 0755);
        *p = '/';
    }
    if ((f = fopen(path, "wb")) == 0)
    {
        return errno;
    }
    fwrite(&overlay, sizeof overlay, 1, f);
    return fclose(f) == 0 ? 0 : errno;
}
