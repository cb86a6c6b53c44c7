/* Remplaçant de user32.dll de Windows, pour que Diapason tourne ailleurs : Mono y cherche
   libuser32.so. FlashWindowEx ne fait pas clignoter la barre des tâches, il écrit ses
   indicateurs (dwFlags) sur la sortie d'erreur et rend 0. */
#include <stdint.h>
#include <stdio.h>

typedef struct
{
    uint32_t cbSize;
    void *hwnd;
    uint32_t dwFlags;
    uint32_t uCount;
    uint32_t dwTimeout;
} FLASHWINFO;

int FlashWindowEx(FLASHWINFO *info)
{
    fprintf(stderr, "FlashWindowEx dwFlags=%u\n", info->dwFlags);
    fflush(stderr);
    return 0;
}
