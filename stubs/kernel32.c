/* Stand-in for kernel32.dll on Linux: only GetCurrentThreadId, which EosSdkThread calls. */
#define _GNU_SOURCE
#include <sys/syscall.h>
#include <unistd.h>

unsigned int GetCurrentThreadId(void)
{
	return (unsigned int) syscall(SYS_gettid);
}
