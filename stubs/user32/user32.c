/*
 * Stand-in for Windows' user32.dll, for running the helper under Mono on Linux.
 * Only SendInput, the one call the helper makes: it checks cbSize as Windows does, prints each
 * keyboard input to stderr instead of pressing it, and returns how many inputs it took.
 * Build: gcc -shared -fPIC -o libuser32.so user32.c; run with LD_LIBRARY_PATH naming this folder.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>

#define INPUT_KEYBOARD 1
#define KEYEVENTF_KEYUP 0x0002

typedef struct {
    int32_t dx, dy;
    uint32_t mouseData, dwFlags, time;
    uintptr_t dwExtraInfo;
} MOUSEINPUT;

typedef struct {
    uint16_t wVk, wScan;
    uint32_t dwFlags, time;
    uintptr_t dwExtraInfo;
} KEYBDINPUT;

typedef struct {
    uint32_t type;
    union {
        MOUSEINPUT mi;
        KEYBDINPUT ki;
    } u;
} INPUT;

unsigned int SendInput(unsigned int count, const INPUT *inputs, int cbSize)
{
    if (cbSize != (int)sizeof(INPUT)) {
        errno = EINVAL;
        return 0;
    }
    for (unsigned int i = 0; i < count; i++) {
        if (inputs[i].type != INPUT_KEYBOARD) continue;
        fprintf(stderr, "SendInput: vk=0x%02x %s\n", inputs[i].u.ki.wVk,
                (inputs[i].u.ki.dwFlags & KEYEVENTF_KEYUP) ? "up" : "down");
    }
    return count;
}
