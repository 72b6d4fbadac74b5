/*
 * Stand-in for the I/O driver library eHMTIoDriverLibrary.dll (MemRead32, MemWrite32), which
 * these machines lack; Mono maps the DLL name to this library through stubs/mono/dllmap.config.
 * The simulated physical memory is the file that STUB_IO_MEMORY names: one "ADDRESS=VALUE" line,
 * both in hex, for each 32-bit word written. A word never written reads 0.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define MAX_WORDS 4096

static int load(const char *path, uint32_t *address, uint32_t *value)
{
    int count = 0;
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f)
        return 0;
    while (count < MAX_WORDS && fscanf(f, " %x=%x", &address[count], &value[count]) == 2)
        count++;
    fclose(f);
    return count;
}

uint32_t MemRead32(uint32_t index)
{
    static uint32_t address[MAX_WORDS], value[MAX_WORDS];
    int count = load(getenv("STUB_IO_MEMORY"), address, value);
    for (int i = 0; i < count; i++)
        if (address[i] == index)
            return value[i];
    return 0;
}

/* Returns 1 when the word was stored, 0 when the memory file can't be written. */
uint32_t MemWrite32(uint32_t index, uint32_t data)
{
    static uint32_t address[MAX_WORDS], value[MAX_WORDS];
    const char *path = getenv("STUB_IO_MEMORY");
    int count = load(path, address, value), i;
    for (i = 0; i < count && address[i] != index; i++)
        ;
    if (i == MAX_WORDS)
        return 0;
    address[i] = index;
    value[i] = data;
    if (i == count)
        count++;

    FILE *f = path ? fopen(path, "w") : NULL;
    if (!f)
        return 0;
    for (i = 0; i < count; i++)
        fprintf(f, "%08X=%08X\n", address[i], value[i]);
    return fclose(f) == 0;
}
