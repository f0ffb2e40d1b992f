/* Stand-in for the Windows user32.dll calls that Native makes; Mono loads it as libuser32.so.
 * Plain: no real windows exist here, so every call succeeds or reports "nothing to do". */
#include <stdint.h>
#include <stddef.h>

typedef struct {
    unsigned int cbSize;
    void *hwnd;
    unsigned int dwFlags;
    unsigned int uCount;
    unsigned int dwTimeout;
} FLASHWINFO;

int AllowSetForegroundWindow(unsigned int processId) { (void)processId; return 1; }

int IsWindow(void *hwnd) { return hwnd != NULL; }

int IsIconic(void *hwnd) { (void)hwnd; return 0; }

int ShowWindow(void *hwnd, int cmd) { (void)hwnd; (void)cmd; return 0; }

int SetForegroundWindow(void *hwnd) { (void)hwnd; return 1; }

int FlashWindowEx(FLASHWINFO *info) { (void)info; return 0; }

/* Windows hands out the same id in 0xC000..0xFFFF for the same name in every process, so the id
 * is derived from the name alone. Names are compared case-insensitively there (they are atoms),
 * hence ASCII letters are folded before hashing. */
unsigned int RegisterWindowMessageW(const uint16_t *name)
{
    uint32_t h = 2166136261u;
    if (name == NULL || name[0] == 0)
        return 0;
    for (; *name; name++) {
        uint16_t c = *name;
        if (c >= 'A' && c <= 'Z')
            c += 'a' - 'A';
        h = (h ^ (c & 0xFF)) * 16777619u;
        h = (h ^ (c >> 8)) * 16777619u;
    }
    return 0xC000u + (h % 0x4000u);
}

/* There is no other window to deliver the message to, so posting always "succeeds". */
int PostMessageW(void *hwnd, unsigned int msg, uintptr_t wParam, intptr_t lParam)
{
    (void)hwnd; (void)msg; (void)wParam; (void)lParam;
    return 1;
}
