/* Stand-in for Secur32.dll's logon sessions (Windows only): LsaGetLogonSessionData gives the logon session of a
 * LUID from FAP_STANDIN_DIR/logon.sessions, one session a line:
 *   <LUID LowPart> <LUID HighPart> <logon type: 2 interactive, 3 network, ...> <logon time, FILETIME> <user> <SID>
 * The answer, in the layout of SECURITY_LOGON_SESSION_DATA, is freed by LsaFreeReturnBuffer. */
#include "standin.h"
#include <stddef.h>

#define STATUS_SUCCESS 0u
#define STATUS_NO_SUCH_LOGON_SESSION 0xC000005Fu

typedef struct { uint32_t LowPart; int32_t HighPart; } LUID;
typedef struct { uint16_t Length; uint16_t MaximumLength; wchar16 *Buffer; } LSA_UNICODE_STRING;
typedef struct {
    uint32_t Size;
    LUID LogonId;
    LSA_UNICODE_STRING UserName, LogonDomain, AuthenticationPackage;
    uint32_t LogonType, Session;
    void *Sid;
    uint64_t LogonTime;
    LSA_UNICODE_STRING LogonServer, DnsDomainName, Upn, HomeDirectory, HomeDirectoryDrive;
} SECURITY_LOGON_SESSION_DATA;

/* the session and its strings in one block, so that one LsaFreeReturnBuffer frees it all */
typedef struct {
    uint32_t magic;
    SECURITY_LOGON_SESSION_DATA data;
    wchar16 user[256];
    char sid[256];
} SESSION_BLOCK;
#define BLOCK_MAGIC 0x4C534131u

uint32_t LsaGetLogonSessionData(const LUID *luid, SECURITY_LOGON_SESSION_DATA **ppLogonSessionData)
{
    char path[4096], line[1024], user[256], sid[256];
    unsigned long low, type;
    long high;
    unsigned long long time;
    standin_path(path, sizeof path, "logon.sessions");
    FILE *f = fopen(path, "r");
    if (!f) return STATUS_NO_SUCH_LOGON_SESSION;
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, "%lu %ld %lu %llu %255s %255s", &low, &high, &type, &time, user, sid) != 6) continue;
        if (low != luid->LowPart || high != luid->HighPart) continue;
        SESSION_BLOCK *block = calloc(1, sizeof *block);
        block->magic = BLOCK_MAGIC;
        wchar16 *user16 = to_utf16(user);
        size_t n = 0;
        while (user16[n] && n < 255) { block->user[n] = user16[n]; n++; }
        free(user16);
        strcpy(block->sid, sid);
        block->data.Size = sizeof block->data;
        block->data.LogonId = *luid;
        block->data.UserName.Length = (uint16_t)(n * 2);
        block->data.UserName.MaximumLength = (uint16_t)(n * 2 + 2);
        block->data.UserName.Buffer = block->user;
        block->data.LogonType = (uint32_t)type;
        block->data.Sid = block->sid;
        block->data.LogonTime = time;
        *ppLogonSessionData = &block->data;
        fclose(f);
        return STATUS_SUCCESS;
    }
    fclose(f);
    return STATUS_NO_SUCH_LOGON_SESSION;
}

/* frees what LsaGetLogonSessionData gave, and nothing else */
uint32_t LsaFreeReturnBuffer(void *buffer)
{
    if (!buffer) return STATUS_SUCCESS;
    SESSION_BLOCK *block = (SESSION_BLOCK *)((char *)buffer - offsetof(SESSION_BLOCK, data));
    if (block->magic != BLOCK_MAGIC) return 0xC000000Du; /* STATUS_INVALID_PARAMETER */
    block->magic = 0;
    free(block);
    return STATUS_SUCCESS;
}
