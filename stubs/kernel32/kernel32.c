/* Stand-in for the four functions of Windows' kernel32 that EVDANO imports (NeFilter.IniFile and
   EVDANO.HiPerfTimer); off Windows they do not exist. The EVDANO build compiles this file with gcc
   into its output folder as libkernel32.so, and EVDANO.dll.config maps "Kernel32.dll" and
   "kernel32" to it for Mono. The INI functions read and write Windows INI files as Windows does:
   sections and keys are found without regard to case and values are trimmed; a NULL value deletes
   the key and a NULL key the whole section; backslashes in the file name are path separators.
   The counter is CLOCK_MONOTONIC in nanoseconds. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

int QueryPerformanceCounter(long long *plCount)
{
    struct timespec oTime;
    clock_gettime(CLOCK_MONOTONIC, &oTime);
    *plCount = oTime.tv_sec * 1000000000LL + oTime.tv_nsec;
    return 1;
}

int QueryPerformanceFrequency(long long *plFrequency)
{
    *plFrequency = 1000000000LL;
    return 1;
}

static void unix_path(const char *sFile, char *sPath, size_t nSize)
{
    size_t i;
    for (i = 0; sFile[i] && i + 1 < nSize; i++)
        sPath[i] = sFile[i] == '\\' ? '/' : sFile[i];
    sPath[i] = '\0';
}

/* the whole file, zero-terminated, or NULL when it cannot be read */
static char *read_file(const char *sPath)
{
    FILE *pFile = fopen(sPath, "rb");
    char *sData;
    long nLength;
    if (!pFile)
        return NULL;
    fseek(pFile, 0, SEEK_END);
    nLength = ftell(pFile);
    fseek(pFile, 0, SEEK_SET);
    sData = malloc(nLength + 1);
    nLength = (long)fread(sData, 1, nLength, pFile);
    sData[nLength] = '\0';
    fclose(pFile);
    return sData;
}

static char *trim(char *s)
{
    char *pEnd;
    while (isspace((unsigned char)*s))
        s++;
    pEnd = s + strlen(s);
    while (pEnd > s && isspace((unsigned char)pEnd[-1]))
        *--pEnd = '\0';
    return s;
}

/* A "[section]" line gives its name, else NULL; a "key=value" line splits into its trimmed parts. */
static char *section_of(char *sLine)
{
    char *pEnd;
    sLine = trim(sLine);
    if (*sLine != '[' || !(pEnd = strchr(sLine, ']')))
        return NULL;
    *pEnd = '\0';
    return trim(sLine + 1);
}

static int key_of(char *sLine, char **psKey, char **psValue)
{
    char *pEqual = strchr(sLine, '=');
    if (!pEqual)
        return 0;
    *pEqual = '\0';
    *psKey = trim(sLine);
    *psValue = trim(pEqual + 1);
    return 1;
}

int GetPrivateProfileString(const char *sSection, const char *sKey, const char *sDefault,
                            char *sReturned, int nSize, const char *sFile)
{
    char sPath[4096];
    char *sData, *sLine, *sNext, *sName, *sKeyName, *sValue;
    const char *sFound = sDefault ? sDefault : "";
    int bInSection = 0, nCopied;

    unix_path(sFile, sPath, sizeof sPath);
    sData = read_file(sPath);
    for (sLine = sData; sLine && *sLine; sLine = sNext)
    {
        sNext = strchr(sLine, '\n');
        if (sNext)
            *sNext++ = '\0';
        else
            sNext = sLine + strlen(sLine);
        if ((sName = section_of(sLine)) != NULL)
            bInSection = strcasecmp(sName, sSection) == 0;
        else if (bInSection && key_of(sLine, &sKeyName, &sValue) && strcasecmp(sKeyName, sKey) == 0)
        {
            sFound = sValue;
            break;
        }
    }
    nCopied = (int)strlen(sFound);
    if (nCopied > nSize - 1)
        nCopied = nSize > 0 ? nSize - 1 : 0;
    if (nSize > 0)
    {
        memcpy(sReturned, sFound, nCopied);
        sReturned[nCopied] = '\0';
    }
    free(sData);
    return nCopied;
}

long WritePrivateProfileString(const char *sSection, const char *sKey, const char *sValue, const char *sFile)
{
    char sPath[4096];
    char *sData, *sLine, *sNext, *sCopy, *sName, *sKeyName, *sOldValue;
    int bInSection = 0, bSectionFound = 0, bWritten = 0;
    FILE *pFile;

    unix_path(sFile, sPath, sizeof sPath);
    sData = read_file(sPath);
    pFile = fopen(sPath, "wb");
    if (!pFile)
    {
        free(sData);
        return 0;
    }
    for (sLine = sData; sLine && *sLine; sLine = sNext)
    {
        sNext = strchr(sLine, '\n');
        if (sNext)
            *sNext++ = '\0';
        else
            sNext = sLine + strlen(sLine);
        sCopy = strdup(sLine);
        if ((sName = section_of(sCopy)) != NULL)
        {
            /* the key goes at the end of its section when it was not there */
            if (bInSection && !bWritten && sKey && sValue)
            {
                fprintf(pFile, "%s=%s\n", sKey, sValue);
                bWritten = 1;
            }
            bInSection = strcasecmp(sName, sSection) == 0;
            bSectionFound |= bInSection;
        }
        else if (bInSection && sKey && !bWritten && key_of(sCopy, &sKeyName, &sOldValue) && strcasecmp(sKeyName, sKey) == 0)
        {
            if (sValue)
                fprintf(pFile, "%s=%s\n", sKey, sValue);
            bWritten = 1;
            free(sCopy);
            continue;
        }
        free(sCopy);
        /* a NULL key leaves out its section, the section line with it */
        if (sKey || !bInSection)
            fprintf(pFile, "%s\n", sLine);
    }
    if (!bWritten && sKey && sValue)
    {
        if (!bSectionFound)
            fprintf(pFile, "[%s]\n", sSection);
        fprintf(pFile, "%s=%s\n", sKey, sValue);
    }
    fclose(pFile);
    free(sData);
    return 1;
}
