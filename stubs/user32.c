/* Stand-in for the Windows input API (user32.dll) on Linux: Mono loads it as libuser32.so for
   Native's DllImport. Nothing is moved or pressed; each call prints its name and arguments. */
#include <stdio.h>

int SetCursorPos(int x, int y)
{
    printf("SetCursorPos %d %d\n", x, y);
    fflush(stdout);
    return 1;
}

void mouse_event(unsigned flags, unsigned x, unsigned y, unsigned data, void *extra)
{
    printf("mouse_event %u %u %u %u\n", flags, x, y, data);
    fflush(stdout);
}

void keybd_event(unsigned char key, unsigned char scan, unsigned flags, void *extra)
{
    printf("keybd_event %u %u %u\n", key, scan, flags);
    fflush(stdout);
}
