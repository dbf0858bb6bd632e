/* Stand-in for Netapi32.dll's server enumerations (Windows only), read from FAP_STANDIN_DIR, one entry a line,
 * fields separated by '|':
 *   shares      <name>|<type>|<remark>|<local path>|<current uses>                       (SHARE_INFO_2 / 502)
 *   openfiles   <id>|<permissions>|<locks>|<path>|<user>                                 (FILE_INFO_3)
 *   sessions    <client>|<user>|<open files>|<seconds connected>|<seconds idle>|<flags>|<client type>|<transport>
 *                                                                                        (SESSION_INFO_502)
 * Each answer is one block, entries then their UTF-16 strings, freed by NetApiBufferFree. */
#include "standin.h"
#include <strings.h>

#define NERR_Success 0
#define ERROR_INVALID_LEVEL 124
#define NERR_NetNameNotFound 2310

typedef struct { wchar16 *netname; uint32_t type; wchar16 *remark; uint32_t permissions, max_uses, current_uses;
                 wchar16 *path; wchar16 *passwd; } SHARE_INFO_2;
typedef struct { wchar16 *netname; uint32_t type; wchar16 *remark; uint32_t permissions, max_uses, current_uses;
                 wchar16 *path; wchar16 *passwd; uint32_t reserved; void *security_descriptor; } SHARE_INFO_502;
typedef struct { uint32_t id, permissions, num_locks; wchar16 *pathname; wchar16 *username; } FILE_INFO_3;
typedef struct { wchar16 *cname; wchar16 *username; uint32_t num_opens, time, idle_time, user_flags;
                 wchar16 *cltype_name; wchar16 *transport; } SESSION_INFO_502;

#define MAX_FIELDS 8
#define MAX_ENTRIES 1024

/* the lines of a data file, split into fields */
typedef struct { int count; char *fields[MAX_ENTRIES][MAX_FIELDS]; } TABLE;

static TABLE *read_table(const char *name)
{
    char path[4096], line[4096];
    TABLE *table = calloc(1, sizeof *table);
    standin_path(path, sizeof path, name);
    FILE *f = fopen(path, "r");
    while (f && table->count < MAX_ENTRIES && fgets(line, sizeof line, f)) {
        chomp(line);
        if (!*line) continue;
        char *rest = line;
        for (int i = 0; i < MAX_FIELDS; i++) {
            char *sep = rest ? strchr(rest, '|') : NULL;
            if (sep) *sep = 0;
            table->fields[table->count][i] = strdup(rest ? rest : "");
            rest = sep ? sep + 1 : NULL;
        }
        table->count++;
    }
    if (f) fclose(f);
    return table;
}

static void free_table(TABLE *table)
{
    for (int e = 0; e < table->count; e++)
        for (int i = 0; i < MAX_FIELDS; i++) free(table->fields[e][i]);
    free(table);
}

/* one block: the entries, then the strings they point to */
typedef struct { char *block; size_t used, size; } BUFFER;

static wchar16 *put_string(BUFFER *b, const char *s)
{
    wchar16 *s16 = to_utf16(s);
    size_t n = 0;
    while (s16[n]) n++;
    wchar16 *out = (wchar16 *)(b->block + b->used);
    memcpy(out, s16, (n + 1) * sizeof(wchar16));
    b->used += (n + 1) * sizeof(wchar16);
    free(s16);
    return out;
}

static BUFFER new_buffer(const TABLE *table, size_t entrySize)
{
    BUFFER b;
    b.used = (table->count * entrySize + 7) & ~(size_t)7;
    b.size = b.used;
    for (int e = 0; e < table->count; e++)
        for (int i = 0; i < MAX_FIELDS; i++) b.size += (strlen(table->fields[e][i]) + 1) * sizeof(wchar16);
    b.block = calloc(1, b.size);
    return b;
}

int NetShareEnum(const wchar16 *serverName, int level, void **bufptr, uint32_t prefmaxlen,
                 int *entriesread, int *totalentries, int *resume_handle)
{
    (void)serverName; (void)prefmaxlen; (void)resume_handle;
    if (level != 2) return ERROR_INVALID_LEVEL;
    TABLE *t = read_table("shares");
    BUFFER b = new_buffer(t, sizeof(SHARE_INFO_2));
    SHARE_INFO_2 *shares = (SHARE_INFO_2 *)b.block;
    for (int e = 0; e < t->count; e++) {
        shares[e].netname = put_string(&b, t->fields[e][0]);
        shares[e].type = (uint32_t)strtoul(t->fields[e][1], NULL, 0);
        shares[e].remark = put_string(&b, t->fields[e][2]);
        shares[e].path = put_string(&b, t->fields[e][3]);
        shares[e].current_uses = (uint32_t)strtoul(t->fields[e][4], NULL, 0);
        shares[e].max_uses = 0xFFFFFFFFu;
    }
    *bufptr = b.block;
    *entriesread = *totalentries = t->count;
    free_table(t);
    return NERR_Success;
}

int NetShareGetInfo(const wchar16 *serverName, const wchar16 *netName, int level, void **bufptr)
{
    (void)serverName;
    if (level != 502) return ERROR_INVALID_LEVEL;
    char *name = to_utf8(netName);
    TABLE *t = read_table("shares");
    int ret = NERR_NetNameNotFound;
    for (int e = 0; e < t->count && ret != NERR_Success; e++) {
        if (strcasecmp(t->fields[e][0], name) != 0) continue;
        BUFFER b = new_buffer(t, sizeof(SHARE_INFO_502));
        SHARE_INFO_502 *share = (SHARE_INFO_502 *)b.block;
        share->netname = put_string(&b, t->fields[e][0]);
        share->type = (uint32_t)strtoul(t->fields[e][1], NULL, 0);
        share->remark = put_string(&b, t->fields[e][2]);
        share->path = put_string(&b, t->fields[e][3]);
        share->current_uses = (uint32_t)strtoul(t->fields[e][4], NULL, 0);
        share->max_uses = 0xFFFFFFFFu;
        *bufptr = b.block;
        ret = NERR_Success;
    }
    free_table(t);
    free(name);
    return ret;
}

int NetFileEnum(const wchar16 *serverName, const wchar16 *basePath, const wchar16 *userName, int level, void **bufptr,
                int prefmaxlen, int *entriesread, int *totalentries, void *resume_handle)
{
    (void)serverName; (void)basePath; (void)userName; (void)prefmaxlen; (void)resume_handle;
    if (level != 3) return ERROR_INVALID_LEVEL;
    TABLE *t = read_table("openfiles");
    BUFFER b = new_buffer(t, sizeof(FILE_INFO_3));
    FILE_INFO_3 *files = (FILE_INFO_3 *)b.block;
    for (int e = 0; e < t->count; e++) {
        files[e].id = (uint32_t)strtoul(t->fields[e][0], NULL, 0);
        files[e].permissions = (uint32_t)strtoul(t->fields[e][1], NULL, 0);
        files[e].num_locks = (uint32_t)strtoul(t->fields[e][2], NULL, 0);
        files[e].pathname = put_string(&b, t->fields[e][3]);
        files[e].username = put_string(&b, t->fields[e][4]);
    }
    *bufptr = b.block;
    *entriesread = *totalentries = t->count;
    free_table(t);
    return NERR_Success;
}

/* the sessions, or those of one user */
uint32_t NetSessionEnum(const wchar16 *serverName, const wchar16 *uncClientName, const wchar16 *userName, uint32_t level,
                        void **bufptr, int prefMaxLen, uint32_t *entriesRead, uint32_t *totalEntries, void **resume_handle)
{
    (void)serverName; (void)uncClientName; (void)prefMaxLen; (void)resume_handle;
    if (level != 502) return ERROR_INVALID_LEVEL;
    char *user = to_utf8(userName);
    TABLE *t = read_table("sessions");
    BUFFER b = new_buffer(t, sizeof(SESSION_INFO_502));
    SESSION_INFO_502 *sessions = (SESSION_INFO_502 *)b.block;
    uint32_t n = 0;
    for (int e = 0; e < t->count; e++) {
        if (user && strcasecmp(user, t->fields[e][1]) != 0) continue;
        sessions[n].cname = put_string(&b, t->fields[e][0]);
        sessions[n].username = put_string(&b, t->fields[e][1]);
        sessions[n].num_opens = (uint32_t)strtoul(t->fields[e][2], NULL, 0);
        sessions[n].time = (uint32_t)strtoul(t->fields[e][3], NULL, 0);
        sessions[n].idle_time = (uint32_t)strtoul(t->fields[e][4], NULL, 0);
        sessions[n].user_flags = (uint32_t)strtoul(t->fields[e][5], NULL, 0);
        sessions[n].cltype_name = put_string(&b, t->fields[e][6]);
        sessions[n].transport = put_string(&b, t->fields[e][7]);
        n++;
    }
    *bufptr = b.block;
    *entriesRead = *totalEntries = n;
    free_table(t);
    free(user);
    return NERR_Success;
}

uint32_t NetApiBufferFree(void *buffer)
{
    free(buffer);
    return NERR_Success;
}
