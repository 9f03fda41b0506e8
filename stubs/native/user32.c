/*
 * Stand-in for user32's SetForegroundWindow, mapped by <dllentry> in FaxServiceConfig.exe.config
 * (from 006_TalriVia/src/App.config).
 * Windows here are X11 windows of Mono's own forms driver, which this library cannot reach, and
 * another process's main window comes as a null handle (Mono's Process.MainWindowHandle). So it
 * brings no window forward and answers FALSE, as Windows does when it declines.
 */
#include <stdint.h>

int32_t SetForegroundWindow(void *hwnd)
{
	return 0;
}
