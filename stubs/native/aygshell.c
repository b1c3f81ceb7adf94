/* Stand-in for aygshell.dll, Windows Mobile's sound player (SndOpen, SndPlayAsync, ...).
 * The phone's sound device is not rebuilt here: each call prints what it was asked
 * to standard error and returns S_OK (0). Built into libaygshell.so beside DDR.exe. */
#include <stdio.h>
#include <stdint.h>

uint32_t SndOpen(const char *szFile, void **phSound)
{
	fprintf(stderr, "aygshell: SndOpen %s\n", szFile);
	*phSound = (void *)1;
	return 0;
}

uint32_t SndPlayAsync(void *hSound, uint32_t nFlags)
{
	fprintf(stderr, "aygshell: SndPlayAsync flags %u\n", nFlags);
	return 0;
}

uint32_t SndPlaySync(const char *szFile, uint32_t nFlags)
{
	fprintf(stderr, "aygshell: SndPlaySync %s\n", szFile);
	return 0;
}

uint32_t SndClose(void *hSound)
{
	fprintf(stderr, "aygshell: SndClose\n");
	return 0;
}

uint32_t SndStop(int nSoundScope, void *hSound)
{
	fprintf(stderr, "aygshell: SndStop\n");
	return 0;
}
