/* Stand-in for kernel32.dll's OOBEComplete (007): the out-of-box setup is complete once the first boot has written the machine id (/etc/machine-id: 32 hex digits). */
#include <stdio.h>
#include <string.h>

int OOBEComplete(int *isOobeComplete)
{
    char id[40] = "";
    FILE *f = fopen("/etc/machine-id", "r");
    if (f != 0)
    {
        fgets(id, sizeof id, f);
        fclose(f);
    }
    *isOobeComplete = strlen(id) >= 32;
    return 1;
}
