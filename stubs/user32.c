/*
 * Stand-in for Windows' user32.dll and kernel32.dll, so that Native's DllImports resolve under
 * Mono on Linux (built as libuser32.so and libkernel32.so next to RDP4me.exe). It holds exactly
 * the entry points Native declares. No input is injected here: SendInput writes each event as
 * one line to stderr. There is no keyboard to hook, so the hook is never called.
 */
#include <stdint.h>
#include <stdio.h>

typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; void *extra; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; void *extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

int FlashWindow(void *hwnd, int invert) { return 1; }

void *SetWindowsHookEx(int id, void *proc, void *module, uint32_t thread) { return (void *)1; }

void *CallNextHookEx(void *hook, int code, void *wparam, void *lparam) { return 0; }

int UnhookWindowsHookEx(void *hook) { return 1; }

void *GetModuleHandleW(const uint16_t *name) { return (void *)1; }

uint32_t SendInput(uint32_t count, INPUT *inputs, int size)
{
    uint32_t i;
    if (size != sizeof(INPUT))
        return 0;
    for (i = 0; i < count; i++) {
        INPUT *in = &inputs[i];
        if (in->type == 0 && (in->u.mi.dwFlags & 0x1800))
            fprintf(stderr, "SendInput wheel data=%d flags=0x%x\n", (int)in->u.mi.mouseData, in->u.mi.dwFlags);
        else if (in->type == 0)
            fprintf(stderr, "SendInput mouse x=%d y=%d flags=0x%x\n", in->u.mi.dx, in->u.mi.dy, in->u.mi.dwFlags);
        else
            fprintf(stderr, "SendInput key vk=%u scan=%u flags=0x%x\n", in->u.ki.wVk, in->u.ki.wScan, in->u.ki.dwFlags);
    }
    fflush(stderr);
    return count;
}
