/* Stand-in for the WinIo driver (WinIo64.dll and its kernel driver), which reaches a device's
 * physical memory and I/O ports. Built as libWinIo64.so beside AppService.exe, exporting the five
 * functions that AppService calls. Each register is a file in the folder that WINIO_DIR names
 * (else winio/ under the current folder): phys_<address> or port_<port> in upper-case hex,
 * holding the value as hex text. A register never written reads 0. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

static const char *folder(void)
{
    const char *dir = getenv("WINIO_DIR");
    return dir != NULL && *dir != '\0' ? dir : "winio";
}

static int write_register(const char *kind, unsigned long long address, uint32_t value)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/%s_%llX", folder(), kind, address);
    FILE *file = fopen(path, "w");
    if (file == NULL)
        return 0;
    fprintf(file, "%X\n", value);
    return fclose(file) == 0;
}

int InitializeWinIo(void)
{
    return mkdir(folder(), 0777) == 0 || errno == EEXIST;
}

void ShutdownWinIo(void)
{
}

int GetPhysLong(uintptr_t address, uint32_t *value)
{
    char path[4096];
    unsigned int read = 0;
    snprintf(path, sizeof path, "%s/phys_%llX", folder(), (unsigned long long)address);
    FILE *file = fopen(path, "r");
    if (file != NULL)
    {
        if (fscanf(file, "%X", &read) != 1)
            read = 0;
        fclose(file);
    }
    *value = read;
    return 1;
}

int SetPhysLong(uintptr_t address, uint32_t value)
{
    return write_register("phys", address, value);
}

/* size is the number of bytes written to the port: 1, 2 or 4. */
int SetPortVal(uint16_t port, uint32_t value, uint8_t size)
{
    return write_register("port", port, size < 4 ? value & ((1u << (8 * size)) - 1) : value);
}
