/* Stand-in for the two user32.dll calls of the setup window, built as libuser32.so beside
 * AeriaCoreSetup.exe, where Mono looks for user32.dll. The window move that Windows runs for the
 * WM_NCLBUTTONDOWN message is Windows' own and is not rebuilt: a drag on the title bar leaves the
 * window where it is. */
#include <stdint.h>

int ReleaseCapture(void)
{
    return 1;
}

intptr_t SendMessage(intptr_t handle, int message, intptr_t wParam, intptr_t lParam)
{
    return 0;
}
