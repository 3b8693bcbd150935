/* Stand-in for the machine's audio control DLL (AudioControlDLL.dll), built as
 * libAudioControlDLL.so for Mono outside Windows. It plays no sound: it keeps the mute state,
 * 0 or 1, in a text file named by AUDIO_MUTE_FILE (mute.txt in the working folder when unset). */
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

static FILE *file;

int OpenAdu(void)
{
    if (file) return 1;
    const char *path = getenv("AUDIO_MUTE_FILE");
    if (!path) path = "mute.txt";
    file = fopen(path, "r+");
    if (!file && (file = fopen(path, "w+"))) {
        fputs("0\n", file);
        fflush(file);
    }
    return file != NULL;
}

int GetMute(void)
{
    int state = 0;
    if (file) {
        rewind(file);
        if (fscanf(file, "%d", &state) != 1) state = 0;
    }
    return state;
}

int SetMute(int State)
{
    if (!file) return 0;
    rewind(file);
    int written = fprintf(file, "%d\n", State);
    if (written < 0 || fflush(file) != 0 || ftruncate(fileno(file), written) != 0) return 0;
    fprintf(stderr, "AudioControlDLL: mute %d\n", State);
    return 1;
}

void CloseAdu(void)
{
    if (file) fclose(file);
    file = NULL;
}
