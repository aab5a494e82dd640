/* Stand-in for the SendInput function of Windows' user32.dll, which these machines lack; built as
 * libuser32.so, Mono finds it for "user32.dll" on LD_LIBRARY_PATH. It presses no real key: it
 * writes one line for each keyboard event, the virtual-key code and "down" or "up", to standard
 * output, or appends it to the file named by $IR_KEYLOG. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define INPUT_KEYBOARD 1
#define KEYEVENTF_KEYUP 0x0002

unsigned int SendInput(unsigned int count, const unsigned char *inputs, int size)
{
    const char *path = getenv("IR_KEYLOG");
    FILE *out = path ? fopen(path, "a") : stdout;
    unsigned int n;

    if (!out)
        return 0;
    for (n = 0; n < count; n++) {
        const unsigned char *input = inputs + (size_t)n * size;
        uint32_t type, flags;
        uint16_t vk;

        /* The layout that the program marshals: type at byte 0, wVk at 4, dwFlags at 8. */
        memcpy(&type, input, sizeof type);
        memcpy(&vk, input + 4, sizeof vk);
        memcpy(&flags, input + 8, sizeof flags);
        if (type == INPUT_KEYBOARD)
            fprintf(out, "0x%02X %s\n", vk, (flags & KEYEVENTF_KEYUP) ? "up" : "down");
    }
    if (path)
        fclose(out);
    else
        fflush(out);
    return count;
}
