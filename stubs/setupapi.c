/*
 * Stand-in for Windows' setupapi.dll: only the five calls DetectUSBDevice makes.
 * The "Ports" class lists the friendly names in TORVOLIO_PORTS, separated by ';'
 * (e.g. "WEBLINK (COM7)" or "USB Serial Port (COM7)"). A port is present only while a
 * file named after its COMn part exists in the current folder (the cable is plugged in).
 * Built as libsetupapi.so, which Mono loads for DllImport("setupapi.dll").
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;

static const unsigned char ports_guid[16] = { 0x78, 0xe9, 0x36, 0x4d, 0x25, 0xe3, 0xce, 0x11,
                                              0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18 };
static unsigned last_index;

/* Copies the index-th present port's friendly name into name; false when there is none. */
static BOOL present_port(unsigned index, char *name, size_t size)
{
    const char *list = getenv("TORVOLIO_PORTS");
    char buf[1024], com[64];
    if (!list)
        return 0;
    snprintf(buf, sizeof buf, "%s", list);
    for (char *save, *entry = strtok_r(buf, ";", &save); entry; entry = strtok_r(NULL, ";", &save)) {
        const char *open = strchr(entry, '('), *close = strchr(entry, ')');
        if (!open || !close || close <= open || (size_t)(close - open) > sizeof com)
            continue;
        snprintf(com, (size_t)(close - open), "%s", open + 1);
        if (access(com, F_OK) != 0)
            continue;
        if (index-- == 0) {
            if (name)
                snprintf(name, size, "%s", entry);
            return 1;
        }
    }
    return 0;
}

BOOL SetupDiClassGuidsFromNameA(const char *name, unsigned char *guids, unsigned size, unsigned *required)
{
    *required = strcmp(name, "Ports") == 0 ? 1 : 0;
    if (*required == 0 || size < 1)
        return 0;
    memcpy(guids, ports_guid, sizeof ports_guid);
    return 1;
}

void *SetupDiGetClassDevsA(const unsigned char *guid, unsigned enumerator, void *parent, unsigned flags)
{
    return (void *)1;
}

BOOL SetupDiEnumDeviceInfo(void *set, unsigned index, void *data)
{
    last_index = index;
    return present_port(index, NULL, 0);
}

BOOL SetupDiDestroyDeviceInfoList(void *set)
{
    return 1;
}

BOOL SetupDiGetDeviceRegistryPropertyA(void *set, void *data, unsigned property, unsigned *type,
                                       char *buffer, unsigned size, unsigned *required)
{
    return property == 12 && present_port(last_index, buffer, size);
}
