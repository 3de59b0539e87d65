/* Test double of the graphics driver library GraphicsCardSetting.dll for the gaming plug-in's tests:
   it reports a dGPU hot-plug and GSync system, and answers HandleRequest with "<command>:<parameter>"
   (UTF-16, allocated with malloc, which the runtime frees). */
#include <stdlib.h>
#include <string.h>

typedef unsigned short char16;

int is_support_igpu_mode(void) { return 1; }
int LoadRequest(void) { return 1; }
int is_support_gsync(void) { return 1; }
int GetGSyncStatus(void) { return 0; }
int SetGSyncStatus(int status) { return 1; }

char16 *HandleRequest(const char16 *command, const char16 *param)
{
    size_t a = 0, b = 0;
    while (command[a]) a++;
    while (param[b]) b++;
    char16 *answer = malloc((a + b + 2) * sizeof(char16));
    memcpy(answer, command, a * sizeof(char16));
    answer[a] = ':';
    memcpy(answer + a + 1, param, b * sizeof(char16));
    answer[a + b + 1] = 0;
    return answer;
}
