/* Stand-in for coredll's waveOutSetVolume and waveOutGetVolume (the phone's volume).
 * The device is not rebuilt here: the volume is kept in memory, each call prints it to
 * standard error and returns MMSYSERR_NOERROR (0). Built into libcoredll.so beside DDR.exe. */
#include <stdio.h>
#include <stdint.h>

static uint32_t nVolume = 0xFFFFFFFF;

int waveOutSetVolume(void *hDevice, uint32_t nNewVolume)
{
	nVolume = nNewVolume;
	/* low word: left channel, high word: right channel, 0xFFFF full */
	fprintf(stderr, "coredll: waveOutSetVolume 0x%08X (%u%%)\n", nVolume, (nVolume & 0xFFFF) * 100 / 0xFFDC);
	return 0;
}

int waveOutGetVolume(void *hDevice, uint32_t *pVolume)
{
	*pVolume = nVolume;
	fprintf(stderr, "coredll: waveOutGetVolume 0x%08X\n", nVolume);
	return 0;
}
