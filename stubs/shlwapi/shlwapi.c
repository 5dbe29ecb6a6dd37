/* Stand-in for PathCompactPathEx of the Windows shell library shlwapi.dll, built as
   libshlwapi.so, which Mono loads for DllImport("shlwapi.dll"). It shortens a path to fit
   cchMax characters, the terminating null included: the start of the path, "...", then the
   last separator and file name; a file name that alone is too long is cut and ends in "...". */
#include <string.h>

int PathCompactPathEx(char *out, const char *path, unsigned int cchMax, unsigned int flags)
{
    size_t length = strlen(path), nameLength, keep;
    const char *name = path + length;

    if (cchMax == 0)
        return 0;
    if (length < cchMax) {
        strcpy(out, path);
        return 1;
    }
    while (name > path && name[-1] != '\\' && name[-1] != '/')
        name--;
    if (name > path)
        name--;
    nameLength = strlen(name);
    if (cchMax >= nameLength + 3 + 1) {
        keep = cchMax - 1 - 3 - nameLength;
        memcpy(out, path, keep);
        memcpy(out + keep, "...", 3);
        strcpy(out + keep + 3, name);
    } else {
        if (*name == '\\' || *name == '/')
            name++;
        keep = cchMax > 4 ? cchMax - 4 : 0;
        memcpy(out, name, keep);
        strncpy(out + keep, "...", cchMax - 1 - keep);
        out[cchMax - 1] = '\0';
    }
    return 1;
}
