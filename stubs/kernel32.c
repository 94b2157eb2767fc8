/* Stand-in for kernel32.dll (Windows only), built as libkernel32.so: the console and handle calls
 * answer as a Windows machine whose process already has a console would. */
int AllocConsole(void) { return 1; }
int CloseHandle(void *h) { return 1; }
