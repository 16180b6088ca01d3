/*
 * Stand-in for Windows' msi.dll (MsiGetProductCode and MsiGetComponentPath, which
 * Nordalix.AutoUpdate.UpdateLauncher calls to find UpdateLauncher.exe), for Mono on Linux,
 * where the add-in's dllmap points msi.dll at this library.
 *
 * Every component is installed in the folder named by the MSI_STUB_INSTALL_DIR setting (an
 * environment variable), under one product code; without it, no component is installed.
 */
#include <stdint.h>
#include <stdlib.h>

#define ERROR_SUCCESS 0u
#define ERROR_UNKNOWN_COMPONENT 1607u
#define ERROR_MORE_DATA 234u
#define INSTALLSTATE_UNKNOWN -1
#define INSTALLSTATE_LOCAL 3

static const char ProductCode[] = "{00000000-0000-0000-0000-00000000115C}";

static uint32_t copy(const char *text, uint16_t *buffer, uint32_t size)
{
    uint32_t i = 0;
    for (; text[i] && i + 1 < size; i++) buffer[i] = (unsigned char)text[i];
    if (size > 0) buffer[i] = 0;
    return i;
}

uint32_t MsiGetProductCode(const uint16_t *component, uint16_t *productCode)
{
    (void)component;
    const char *dir = getenv("MSI_STUB_INSTALL_DIR");
    if (!dir || !*dir) return ERROR_UNKNOWN_COMPONENT;
    copy(ProductCode, productCode, sizeof ProductCode);
    return ERROR_SUCCESS;
}

/* the component's key path: a file in the install folder */
int32_t MsiGetComponentPath(const uint16_t *product, const uint16_t *component, uint16_t *path, uint32_t *size)
{
    (void)product; (void)component;
    const char *dir = getenv("MSI_STUB_INSTALL_DIR");
    if (!dir || !*dir) return INSTALLSTATE_UNKNOWN;
    char key[4096];
    uint32_t n = 0;
    for (const char *p = dir; *p && n < sizeof key - 16; p++) key[n++] = *p;
    for (const char *p = "/component"; *p; p++) key[n++] = *p;
    key[n] = 0;
    if (*size <= n) { *size = n; return INSTALLSTATE_LOCAL; }
    *size = copy(key, path, *size);
    return INSTALLSTATE_LOCAL;
}
