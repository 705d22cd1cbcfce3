/* Stand-in for the maker's updater helper DLL. Nothing here carries the maker's signature,
   so ValidateSignature validates no file: the parent-process check stays in force. */
#include <stdint.h>

int ValidateSignature(const uint16_t *filePath)
{
    return 0;
}
