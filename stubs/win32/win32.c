/*
 * Stand-in for the two Windows calls that FontInstaller makes, for running it under Mono off
 * Windows; it is not part of the program. FontInstaller.exe.config maps gdi32.dll and
 * kernel32.dll here.
 *   AddFontResource(file): registers the font file with fontconfig for this process and returns
 *     how many fonts it added, 0 when the file holds none.
 *   WriteProfileString(section, key, value): writes key=value under [section] of win.ini in
 *     %WINDIR%, replacing the key's value or adding the key and the section as needed;
 *     nonzero on success.
 */
#include <fontconfig/fontconfig.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static int app_font_count(void)
{
    FcFontSet *set = FcConfigGetFonts(NULL, FcSetApplication);
    return set ? set->nfont : 0;
}

int AddFontResource(const char *file)
{
    int before = app_font_count();
    if (!FcConfigAppFontAddFile(NULL, (const FcChar8 *)file))
        return 0;
    return app_font_count() - before;
}

/* Reads the whole file into a buffer ending in a NUL; an absent file reads as empty. */
static char *read_all(const char *path)
{
    FILE *f = fopen(path, "rb");
    long size = 0;
    char *text;

    if (f) {
        fseek(f, 0, SEEK_END);
        size = ftell(f);
        rewind(f);
    }
    text = size >= 0 ? calloc(size + 1, 1) : NULL;
    if (f && text && fread(text, 1, size, f) != (size_t)size) {
        free(text);
        text = NULL;
    }
    if (f)
        fclose(f);
    return text;
}

/* Length of the line at p, without its line break. */
static size_t line_length(const char *p)
{
    return strcspn(p, "\r\n");
}

/* The start of the next line after p, or the end of the text. */
static const char *next_line(const char *p)
{
    p += line_length(p);
    if (*p == '\r') p++;
    if (*p == '\n') p++;
    return p;
}

static int is_section(const char *line, const char *section)
{
    size_t n = strlen(section);
    return line[0] == '[' && strncasecmp(line + 1, section, n) == 0 && line[n + 1] == ']';
}

static int is_key(const char *line, const char *key)
{
    size_t n = strlen(key);
    return strncasecmp(line, key, n) == 0 && line[n] == '=';
}

int WriteProfileString(const char *section, const char *key, const char *value)
{
    const char *windir = getenv("WINDIR");
    char path[4096];
    char *text;
    const char *p, *cut = NULL, *resume = NULL;
    FILE *f;
    int in_section = 0, found, ok;

    if (!windir || snprintf(path, sizeof path, "%s/win.ini", windir) >= (int)sizeof path)
        return 0;
    if (!(text = read_all(path)))
        return 0;

    /* Find where the new line goes (cut) and where the old text goes on (resume). */
    for (p = text; *p; p = next_line(p)) {
        if (p[0] == '[') {
            if (in_section)
                break;
            in_section = is_section(p, section);
        } else if (in_section && is_key(p, key)) {
            cut = p;
            resume = next_line(p);
            break;
        }
        if (in_section && line_length(p) > 0)
            cut = resume = next_line(p);
    }

    if (!(f = fopen(path, "wb"))) {
        free(text);
        return 0;
    }
    /* No section found: it is added at the end. */
    if (!(found = cut != NULL))
        cut = resume = text + strlen(text);
    fwrite(text, 1, cut - text, f);
    if (cut > text && cut[-1] != '\n')
        fputs("\r\n", f);
    if (!found)
        fprintf(f, "[%s]\r\n", section);
    fprintf(f, "%s=%s\r\n%s", key, value, resume);
    ok = fclose(f) == 0;
    free(text);
    return ok;
}
