/* Stand-in for the kernel32 job-object calls that Tunnel makes (CreateJobObject, SetInformationJobObject,
   AssignProcessToJobObject, CloseHandle): under Mono "kernel32.dll" maps to the runtime, which lacks them.
   Built off Windows as libkernel32.so and reached by the dllmap in stubs/Almerio.exe.config. There are no job
   objects here: a handle is a number and the calls succeed; the sing-box stand-in ends itself when its parent
   process ends, as the kill-on-close job would end it. */
#include <stdint.h>

static intptr_t jobs;

void *CreateJobObject(void *attributes, const char *name) { return (void *)++jobs; }

int SetInformationJobObject(void *job, int type, const void *data, unsigned size) { return job != 0 && data != 0; }

int AssignProcessToJobObject(void *job, void *process) { return job != 0 && process != 0; }

int CloseHandle(void *handle) { return handle != 0; }
