/*
 * Stand-in for the Windows sound output (winmm.dll's mciSendString), for running the driver where
 * there is none. Mono loads it as libwinmm.so from the driver's folder. It plays nothing: it
 * answers 0 (success) and records each MCI command it gets, one line each, to the file named by the
 * OBVANEX_MCI_LOG environment variable, or else to standard error, so a run shows which cue was
 * opened, played and closed.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

/* Writes the UTF-16 command as UTF-8. */
static void write_utf8(FILE *out, const uint16_t *text)
{
    for (; *text != 0; text++)
    {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        }
        if (c < 0x80)
            fputc((int)c, out);
        else if (c < 0x800)
            fprintf(out, "%c%c", 0xC0 | (c >> 6), 0x80 | (c & 0x3F));
        else if (c < 0x10000)
            fprintf(out, "%c%c%c", 0xE0 | (c >> 12), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
        else
            fprintf(out, "%c%c%c%c", 0xF0 | (c >> 18), 0x80 | ((c >> 12) & 0x3F), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
    }
}

int mciSendStringW(const uint16_t *command, uint16_t *returnValue, int returnLength, void *callback)
{
    const char *path = getenv("OBVANEX_MCI_LOG");
    FILE *out = path != NULL && path[0] != 0 ? fopen(path, "a") : NULL;
    FILE *target = out != NULL ? out : stderr;
    (void)callback;
    if (command != NULL)
    {
        write_utf8(target, command);
    }
    fputc('\n', target);
    if (out != NULL)
    {
        fclose(out);
    }
    if (returnValue != NULL && returnLength > 0)
    {
        returnValue[0] = 0;
    }
    return 0;
}

int mciSendString(const uint16_t *command, uint16_t *returnValue, int returnLength, void *callback)
{
    return mciSendStringW(command, returnValue, returnLength, callback);
}
