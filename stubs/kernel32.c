/* Stands in for kernel32.dll's GetCurrentPackageFullName: PACKAGE_FULL_NAME gives the process that package
   identity; without it the process has none. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

int GetCurrentPackageFullName(int *length, uint16_t *name)
{
    const char *full = getenv("PACKAGE_FULL_NAME");
    if (!full)
        return 15700; /* APPMODEL_ERROR_NO_PACKAGE */
    int needed = strlen(full) + 1;
    if (*length < needed)
    {
        *length = needed;
        return 122; /* ERROR_INSUFFICIENT_BUFFER */
    }
    for (int i = 0; i < needed; i++)
        name[i] = (unsigned char)full[i];
    *length = needed;
    return 0;
}
