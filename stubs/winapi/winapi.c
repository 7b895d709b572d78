/* Stand-in for the Windows calls of the installer window (user32.dll and dwmapi.dll), which do not
   exist under Mono. gcc builds this file into libuser32.so and libdwmapi.so; with this folder on
   LD_LIBRARY_PATH Mono finds them. Each call does nothing and returns success. */
int SetWindowPos(void *window, void *after, int x, int y, int width, int height, unsigned flags) { return 1; }
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *window, int message, int wParam, int lParam) { return 0; }
int DwmSetWindowAttribute(void *window, int attribute, int *value, int size) { return 0; }
