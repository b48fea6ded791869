/* Stand-in for the Windows sound player (winmm.dll's PlaySound), a device API these machines lack:
   it prints each call's sound path and flags and reports success. */
#include <stdio.h>

int PlaySound(const char *pszSound, void *hmod, unsigned int fdwSound)
{
    (void)hmod;
    printf("[winmm] PlaySound(%s, 0x%08x)\n", pszSound ? pszSound : "(null)", fdwSound);
    fflush(stdout);
    return 1;
}
