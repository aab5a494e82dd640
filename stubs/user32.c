/* Stand-in for the SendInput function of Windows' user32.dll, which these machines lack; built as
 * libuser32.so, Mono finds it for "user32.dll" on LD_LIBRARY_PATH. It presses no real key: it
 * writes one line for each keyboard event, the virtual-key code and "down" or "up", to standard
 * output, or appends it to the file named by $IR_KEYLOG. As Windows does, it sends nothing and
 * returns 0 when the size it is given is not that of INPUT. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define INPUT_KEYBOARD 1
#define KEYEVENTF_KEYUP 0x0002

/* Windows' INPUT: dwExtraInfo is pointer-sized, and the union is as large as MOUSEINPUT, its
 * largest member, so the size and the union's offset depend on the process's pointer size. */
typedef struct {
    uint32_t type;
    union {
        struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t dwExtraInfo; } mi;
        struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } ki;
    } u;
} INPUT;

unsigned int SendInput(unsigned int count, const INPUT *inputs, int size)
{
    const char *path = getenv("IR_KEYLOG");
    FILE *out;
    unsigned int n;

    if (size != (int)sizeof(INPUT))
        return 0;
    out = path ? fopen(path, "a") : stdout;
    if (!out)
        return 0;
    for (n = 0; n < count; n++)
        if (inputs[n].type == INPUT_KEYBOARD)
            fprintf(out, "0x%02X %s\n", inputs[n].u.ki.wVk, (inputs[n].u.ki.dwFlags & KEYEVENTF_KEYUP) ? "up" : "down");
    if (path)
        fclose(out);
    else
        fflush(out);
    return count;
}
