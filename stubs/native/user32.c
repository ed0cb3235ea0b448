/* Stands in for user32.dll: SystemParametersInfoW's mouse setting, kept in $ALDALOR_STATE/mouse. */
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

#define SPI_SETMOUSE 0x0004

int Wallpaper(unsigned action, unsigned param, unsigned short *text); /* wallpaper.c */

/* The state file NAME in $ALDALOR_STATE (else ~/.local/state/aldalor-stubs), its folders made. */
void StatePath(const char *name, char *path, size_t size)
{
    char dir[1024];
    const char *state = getenv("ALDALOR_STATE"), *home = getenv("HOME");
    if (state && *state) snprintf(dir, sizeof dir, "%s", state);
    else snprintf(dir, sizeof dir, "%s/.local/state/aldalor-stubs", home ? home : ".");
    for (char *c = dir + 1; *c; c++)
        if (*c == '/') { *c = 0; mkdir(dir, 0755); *c = '/'; }
    mkdir(dir, 0755);
    snprintf(path, size, "%s/%s", dir, name);
}

/* The mouse thresholds and acceleration ("6 10 1" with pointer precision on) live in a state file. */
int SystemParametersInfoW(unsigned action, unsigned param, int *value, unsigned winIni)
{
    char path[1100];
    if (action == 0x0014 || action == 0x0073) return Wallpaper(action, param, (unsigned short *)value);
    if (action != SPI_SETMOUSE || !value) return 0;
    StatePath("mouse", path, sizeof path);
    FILE *f = fopen(path, "w");
    if (!f) return 0;
    fprintf(f, "%d %d %d\n", value[0], value[1], value[2]);
    fclose(f);
    return 1;
}
