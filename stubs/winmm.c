/* Stand-in for Windows' winmm.dll on a machine that has no MCI and no sound device. It exports
   mciSendStringW, reads the UTF-16 command and does the work of the commands RatioSound sends:
   open (a RIFF WAVE file, kept under its alias), setaudio <alias> volume to N, play <alias> and
   close <alias>, answering MCI's error numbers. A play writes one line to standard error, which
   stands for the sound. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define MCIERR_BASE 256
#define MCIERR_UNRECOGNIZED_COMMAND (MCIERR_BASE + 5)
#define MCIERR_INVALID_DEVICE_NAME (MCIERR_BASE + 7)
#define MCIERR_OUT_OF_MEMORY (MCIERR_BASE + 8)
#define MCIERR_FILE_NOT_FOUND (MCIERR_BASE + 19)
#define MCIERR_INVALID_FILE (MCIERR_BASE + 40)
#define MAX_ALIASES 32

struct alias
{
    int used;
    int volume;
    char name[64];
    char path[1024];
};

static struct alias aliases[MAX_ALIASES];

/* UTF-16 to UTF-8, surrogate pairs included. */
static void to_utf8(const uint16_t *text, char *out, size_t size)
{
    size_t n = 0;
    for (; *text && n + 4 < size; text++)
    {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        }

        if (c < 0x80)
        {
            out[n++] = (char)c;
        }
        else if (c < 0x800)
        {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[n++] = (char)(0xF0 | c >> 18);
            out[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

static struct alias *find_alias(const char *name)
{
    for (int i = 0; i < MAX_ALIASES; i++)
    {
        if (aliases[i].used && strcmp(aliases[i].name, name) == 0)
        {
            return &aliases[i];
        }
    }
    return NULL;
}

static unsigned int open_file(const char *path, const char *name)
{
    char header[12];
    FILE *file = fopen(path, "rb");
    if (!file)
    {
        return MCIERR_FILE_NOT_FOUND;
    }
    size_t read = fread(header, 1, sizeof header, file);
    fclose(file);
    if (read < sizeof header || memcmp(header, "RIFF", 4) != 0 || memcmp(header + 8, "WAVE", 4) != 0)
    {
        return MCIERR_INVALID_FILE;
    }

    struct alias *slot = find_alias(name);
    for (int i = 0; !slot && i < MAX_ALIASES; i++)
    {
        if (!aliases[i].used)
        {
            slot = &aliases[i];
        }
    }
    if (!slot)
    {
        return MCIERR_OUT_OF_MEMORY;
    }

    slot->used = 1;
    slot->volume = 1000;
    snprintf(slot->name, sizeof slot->name, "%s", name);
    snprintf(slot->path, sizeof slot->path, "%s", path);
    return 0;
}

unsigned int mciSendStringW(const uint16_t *command, uint16_t *returnString, unsigned int returnLength, void *callback)
{
    char text[2048];
    char verb[32];
    char name[64];
    char path[1024];
    int volume;
    to_utf8(command, text, sizeof text);

    if (sscanf(text, "open \"%1023[^\"]\" type mpegvideo alias %63s", path, name) == 2)
    {
        return open_file(path, name);
    }
    if (sscanf(text, "%31s %63s", verb, name) != 2)
    {
        return MCIERR_UNRECOGNIZED_COMMAND;
    }

    struct alias *sound = find_alias(name);
    if (!sound)
    {
        return MCIERR_INVALID_DEVICE_NAME;
    }
    if (strcmp(verb, "close") == 0)
    {
        sound->used = 0;
        return 0;
    }
    if (strcmp(verb, "setaudio") == 0 && sscanf(text, "setaudio %*s volume to %d", &volume) == 1)
    {
        sound->volume = volume;
        return 0;
    }
    if (strcmp(verb, "play") == 0)
    {
        fprintf(stderr, "winmm: play %s \"%s\" volume %d\n", sound->name, sound->path, sound->volume);
        fflush(stderr);
        return 0;
    }
    return MCIERR_UNRECOGNIZED_COMMAND;
}
