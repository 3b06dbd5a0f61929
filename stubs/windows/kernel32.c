/* STAND-IN for the two console calls the setup makes to Windows' kernel32.dll, so that
   `ObdanorSetup.exe --console` runs in a terminal under Mono (mapped by the dllmap in
   ObdanorSetup.mono.config). The process keeps the terminal it was started from. */
#include <unistd.h>

/* Attaches to the parent's console: here, true when standard output is a terminal. */
int AttachConsole(int processId) { (void)processId; return isatty(1); }

/* A new console: here the one the process has. */
int AllocConsole(void) { return 1; }
