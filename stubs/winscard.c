/*
 * Stand-in for Windows' WinScard.dll, built as WinScard.dll into the program folder, where Mono
 * loads it for WinSCard.cs. It exports the five entry points that WinSCard.cs declares, with their
 * Windows widths (32-bit DWORD and LONG; reader names as the 8-bit strings Mono passes), and hands
 * each call on to pcsclite, whose DWORD and LONG are 64-bit on Linux. Like Windows, SCardListReaders
 * also runs with a null context (all readers), which pcsclite refuses.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

typedef long (*establish_fn)(unsigned long, const void *, const void *, long *);
typedef long (*release_fn)(long);
typedef long (*connect_fn)(long, const char *, unsigned long, unsigned long, long *, unsigned long *);
typedef long (*disconnect_fn)(long, unsigned long);
typedef long (*list_fn)(long, const char *, char *, unsigned long *);

static void *pcsc(const char *name)
{
    static void *lib;
    if (!lib)
        lib = dlopen("libpcsclite.so.1", RTLD_NOW | RTLD_LOCAL);
    return lib ? dlsym(lib, name) : NULL;
}

#define SCARD_E_NO_SERVICE ((int32_t)0x8010001D)
#define CALL(type, name, ...) (pcsc(name) ? (int32_t)((type)pcsc(name))(__VA_ARGS__) : SCARD_E_NO_SERVICE)

int32_t SCardEstablishContext(uint32_t scope, const void *reserved1, const void *reserved2, intptr_t *context)
{
    long ctx = 0;
    int32_t rv = CALL(establish_fn, "SCardEstablishContext", scope, reserved1, reserved2, &ctx);
    *context = ctx;
    return rv;
}

int32_t SCardReleaseContext(intptr_t context)
{
    return CALL(release_fn, "SCardReleaseContext", context);
}

int32_t SCardConnectW(intptr_t context, const char *reader, uint32_t shareMode, uint32_t protocols, intptr_t *card, uint32_t *activeProtocol)
{
    long handle = 0;
    unsigned long protocol = 0;
    int32_t rv = CALL(connect_fn, "SCardConnect", context, reader, shareMode, protocols, &handle, &protocol);
    *card = handle;
    *activeProtocol = (uint32_t)protocol;
    return rv;
}

int32_t SCardDisconnect(intptr_t card, int32_t disposition)
{
    return CALL(disconnect_fn, "SCardDisconnect", card, disposition);
}

int32_t SCardListReadersA(intptr_t context, const char *groups, char *readers, uint32_t *length)
{
    intptr_t ownContext = 0;
    unsigned long len = *length;
    int32_t rv;
    if (!context) {
        if ((rv = SCardEstablishContext(0, NULL, NULL, &ownContext)) != 0)
            return rv;
        context = ownContext;
    }
    rv = CALL(list_fn, "SCardListReaders", context, groups, readers, &len);
    *length = (uint32_t)len;
    if (ownContext)
        SCardReleaseContext(ownContext);
    return rv;
}
