/*
 * Stand-in for the PKCS#11 library of a single smartcard / USB token, built by the build into the
 * program folder as one-token.so. It hands every call on to Debian's SoftHSM, except that the slot
 * list leaves out the spare slot that SoftHSM always adds with an uninitialised token, so that the
 * program sees just the one token that is "plugged in", as with a real token.
 */
#include <dlfcn.h>
#include <string.h>

typedef unsigned long CK_RV, CK_ULONG;
typedef struct { unsigned char major, minor; } CK_VERSION;
typedef struct { CK_VERSION version; void *fn[68]; } CK_FUNCTION_LIST;
typedef CK_RV (*get_function_list_fn)(CK_FUNCTION_LIST **);
typedef CK_RV (*get_slot_list_fn)(unsigned char, CK_ULONG *, CK_ULONG *);
typedef CK_RV (*get_token_info_fn)(CK_ULONG, unsigned char *);

enum { C_GET_SLOT_LIST = 4, C_GET_TOKEN_INFO = 6 };
#define CKF_TOKEN_INITIALIZED 0x400
#define CKR_BUFFER_TOO_SMALL 0x150
#define CKR_GENERAL_ERROR 5

static CK_FUNCTION_LIST *softhsm, list;

static CK_RV GetSlotList(unsigned char tokenPresent, CK_ULONG *slots, CK_ULONG *count)
{
    CK_ULONG all[64], n = 64, kept = 0;
    unsigned char tokenInfo[512]; /* CK_TOKEN_INFO: label, manufacturer, model, serial (96 bytes), then flags */
    CK_RV rv = ((get_slot_list_fn)softhsm->fn[C_GET_SLOT_LIST])(tokenPresent, all, &n);
    if (rv)
        return rv;
    for (CK_ULONG i = 0; i < n; i++)
        if (((get_token_info_fn)softhsm->fn[C_GET_TOKEN_INFO])(all[i], tokenInfo) == 0
            && (*(CK_ULONG *)(tokenInfo + 96) & CKF_TOKEN_INITIALIZED))
            all[kept++] = all[i];
    if (slots && *count < kept)
        rv = CKR_BUFFER_TOO_SMALL;
    else if (slots)
        memcpy(slots, all, kept * sizeof(CK_ULONG));
    *count = kept;
    return rv;
}

CK_RV C_GetFunctionList(CK_FUNCTION_LIST **functionList)
{
    if (!softhsm) {
        void *lib = dlopen("/usr/lib/softhsm/libsofthsm2.so", RTLD_NOW | RTLD_LOCAL);
        get_function_list_fn get = lib ? (get_function_list_fn)dlsym(lib, "C_GetFunctionList") : NULL;
        if (!get || get(&softhsm))
            return CKR_GENERAL_ERROR;
        list = *softhsm;
        list.fn[C_GET_SLOT_LIST] = (void *)GetSlotList;
    }
    *functionList = &list;
    return 0;
}
