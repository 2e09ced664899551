/* Stand-in for shell32's CommandLineToArgvW and kernel32's LocalFree; Mono loads it as libshell32.so. */
#include <stdint.h>
#include <stdlib.h>

/* Splits at spaces outside double quotes; pointers and strings share one block. */
uint16_t **CommandLineToArgvW(const uint16_t *line, int *count)
{
    size_t length = 0;
    while (line[length])
        length++;
    uint16_t **argv = malloc((length + 1) * (sizeof *argv + sizeof *line));
    uint16_t *out = (uint16_t *)(argv + length + 1);
    int started = 0, quoted = 0;
    *count = 0;
    for (;; line++) {
        int separator = !*line || (*line == ' ' && !quoted);
        if (separator && started)
            *out++ = 0;
        if (!*line)
            return argv;
        if (!separator && !started)
            argv[(*count)++] = out;
        started = !separator;
        if (*line == '"')
            quoted = !quoted;
        else if (!separator)
            *out++ = *line;
    }
}

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}
