/* Stand-in for the installed branding DLL: it answers from the environment (OBROTRO_BRAND_NAME,
   OBROTRO_HELP_URL, OBROTRO_REBRANDING_TYPE) and reports no branding when they are unset. */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* Copies the UTF-8 variable into a UTF-16 buffer of size characters, truncated to fit. */
static int CopyVariable(const char *name, uint16_t *buffer, int size)
{
    const char *value = getenv(name);
    if (size <= 0)
        return 0;
    buffer[0] = 0;
    if (value == NULL || *value == '\0')
        return 0;
    iconv_t converter = iconv_open("UTF-16LE", "UTF-8");
    char *in = (char *)value, *out = (char *)buffer;
    size_t inLeft = strlen(value), outLeft = (size_t)(size - 1) * 2;
    iconv(converter, &in, &inLeft, &out, &outLeft);
    iconv_close(converter);
    *(uint16_t *)out = 0;
    return 1;
}

int GetBrandName(uint16_t *buffer, int size, int module)
{
    return CopyVariable("OBROTRO_BRAND_NAME", buffer, size);
}

int GetHelpURL(uint16_t *buffer, int size)
{
    return CopyVariable("OBROTRO_HELP_URL", buffer, size);
}

int GetRebrandingType(void)
{
    const char *value = getenv("OBROTRO_REBRANDING_TYPE");
    return value != NULL && *value != '\0' ? atoi(value) : 2;
}
