/* Stand-in for the sound device behind winmm.dll's PlaySound: writes the WAV it is handed to a
   file that the host names (SetOutputPath) and prints a line; a null sound stops playback. */
#include <stdio.h>
#include <string.h>

static char output_path[4096];

void SetOutputPath(const char *path)
{
    strncpy(output_path, path ? path : "", sizeof output_path - 1);
}

int PlaySound(const unsigned char *sound, void *module, unsigned flags)
{
    (void)module;
    if (!sound) {
        printf("sound: stopped\n");
        fflush(stdout);
        return 1;
    }
    /* A RIFF file's length is the size field after "RIFF" plus the 8 bytes before it. */
    unsigned size = 8 + (sound[4] | sound[5] << 8 | sound[6] << 16 | (unsigned)sound[7] << 24);
    if (output_path[0]) {
        FILE *file = fopen(output_path, "wb");
        if (file) {
            fwrite(sound, 1, size, file);
            fclose(file);
        }
    }
    printf("sound: played %u bytes (flags %u)\n", size, flags);
    fflush(stdout);
    return 1;
}
