/*
 * Stand-in for the three CryptoAPI calls of Windows' advapi32.dll that CSPUtils.FlushCSPPIN makes,
 * built by the build into the program folder as advapi32.dll, where Mono loads it. Mono's CSP
 * emulation keeps no PIN cache, so acquiring the key container, clearing a PIN parameter and
 * releasing the container all succeed with nothing to do.
 */
#include <stdint.h>

int32_t CryptAcquireContextW(intptr_t *provider, const void *container, const void *providerName, uint32_t providerType, uint32_t flags)
{
    *provider = 1;
    return 1;
}

int32_t CryptSetProvParam(intptr_t provider, uint32_t param, const void *data, uint32_t flags)
{
    return 1;
}

int32_t CryptReleaseContext(intptr_t provider, uint32_t flags)
{
    return 1;
}
