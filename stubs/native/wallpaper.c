/* Stands in for the wallpaper part of user32.dll's SystemParametersInfoW (SPI_SETDESKWALLPAPER and
   SPI_GETDESKWALLPAPER): the picture's path, kept as UTF-8 in $ALDALOR_STATE/wallpaper. */
#include <stdio.h>
#include <stddef.h>

void StatePath(const char *name, char *path, size_t size); /* user32.c */

#define SPI_SETDESKWALLPAPER 0x0014

/* The path comes and goes as UTF-16, as the W call has it; no wallpaper reads as "". */
int Wallpaper(unsigned action, unsigned param, unsigned short *text)
{
    char path[1100];
    if (!text) return 0;
    StatePath("wallpaper", path, sizeof path);
    if (action == SPI_SETDESKWALLPAPER) {
        FILE *f = fopen(path, "w");
        if (!f) return 0;
        for (; *text; text++) {
            unsigned c = *text;
            if (c < 0x80) fputc(c, f);
            else if (c < 0x800) { fputc(0xC0 | c >> 6, f); fputc(0x80 | (c & 0x3F), f); }
            else { fputc(0xE0 | c >> 12, f); fputc(0x80 | (c >> 6 & 0x3F), f); fputc(0x80 | (c & 0x3F), f); }
        }
        fclose(f);
        return 1;
    }
    FILE *f = fopen(path, "r");
    unsigned n = 0;
    int b;
    while (f && n + 1 < param && (b = fgetc(f)) != EOF) {
        unsigned c = b;
        if (c >= 0xE0) { c = (c & 0x0F) << 12; c |= (fgetc(f) & 0x3F) << 6; c |= fgetc(f) & 0x3F; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6; c |= fgetc(f) & 0x3F; }
        text[n++] = c;
    }
    if (f) fclose(f);
    text[n] = 0;
    return 1;
}
