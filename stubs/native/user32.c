/* Stands in for user32.dll: SystemParametersInfoW's mouse and wallpaper settings, kept in $ALDALOR_STATE (mouse, wallpaper). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define SPI_SETMOUSE 0x0004
#define SPI_SETDESKWALLPAPER 0x0014
#define SPI_GETDESKWALLPAPER 0x0073

/* Opens a state file, making the state folder first when writing. */
static FILE *state_file(const char *name, const char *mode)
{
    char dir[1024], path[1100];
    const char *state = getenv("ALDALOR_STATE"), *home = getenv("HOME");
    if (state && *state) snprintf(dir, sizeof dir, "%s", state);
    else snprintf(dir, sizeof dir, "%s/.local/state/aldalor-stubs", home ? home : ".");
    if (*mode == 'w') {
        for (char *c = dir + 1; *c; c++)
            if (*c == '/') { *c = 0; mkdir(dir, 0755); *c = '/'; }
        mkdir(dir, 0755);
    }
    snprintf(path, sizeof path, "%s/%s", dir, name);
    return fopen(path, mode);
}

/* The mouse thresholds and acceleration ("6 10 1" with pointer precision on); the wallpaper's path
   (UTF-16 as Windows passes it, kept as UTF-8 for the Latin-1 range it holds here). */
int SystemParametersInfoW(unsigned action, unsigned param, void *value, unsigned winIni)
{
    FILE *f;
    if (!value) return 0;
    if (action == SPI_SETMOUSE && (f = state_file("mouse", "w"))) {
        int *mouse = value;
        fprintf(f, "%d %d %d\n", mouse[0], mouse[1], mouse[2]);
        return fclose(f) == 0;
    }
    if (action == SPI_SETDESKWALLPAPER && (f = state_file("wallpaper", "w"))) {
        for (uint16_t *c = value; *c; c++) {
            if (*c < 0x80) fputc(*c, f);
            else if (*c < 0x800) { fputc(0xC0 | (*c >> 6), f); fputc(0x80 | (*c & 0x3F), f); }
            else { fputc(0xE0 | (*c >> 12), f); fputc(0x80 | ((*c >> 6) & 0x3F), f); fputc(0x80 | (*c & 0x3F), f); }
        }
        return fclose(f) == 0;
    }
    if (action == SPI_GETDESKWALLPAPER) {
        uint16_t *out = value;
        unsigned n = 0;
        int c;
        if ((f = state_file("wallpaper", "r"))) {
            while (n + 1 < param && (c = fgetc(f)) != EOF) {
                if (c >= 0xE0) { int b = fgetc(f), d = fgetc(f); c = ((c & 0x0F) << 12) | ((b & 0x3F) << 6) | (d & 0x3F); }
                else if (c >= 0xC0) c = ((c & 0x1F) << 6) | (fgetc(f) & 0x3F);
                out[n++] = (uint16_t)c;
            }
            fclose(f);
        }
        if (param) out[n] = 0;
        return 1;
    }
    return 0;
}
