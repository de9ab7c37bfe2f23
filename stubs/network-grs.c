/*
 * Stand-in for the vendor's GRS library (network-grs.dll), built for the tests as a shared object
 * named network-grs.dll: the functions GrsUtil imports. GrsInit reads the configure file, one
 * address a line in this stand-in's own plain format:
 *     <serviceName> <key> <serving country> <address>
 * Blank lines and lines starting with '#' are skipped. SyncGetGrsUrl gives the address listed for
 * the service, the key and the base info's serving country.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define GRS_SUCCESS 10109000
#define GRS_CONFIG_UNREADABLE 10109001

typedef struct GrsEntry {
    char service[256], key[64], country[16], url[1024];
    struct GrsEntry *next;
} GrsEntry;

typedef struct {
    char *packageName, *packageVersion, *productName, *productLine;
    char *configureFilePath, *appName, *serCountry, *regCountry, *issueCountry;
} GrsBaseInfo;

typedef struct {
    GrsBaseInfo *baseInfo;
    void *moduleContext;
    GrsEntry *entries;
} GrsClient;

static void set_string(char **field, const char *value)
{
    free(*field);
    *field = value ? strdup(value) : NULL;
}

void *GrsBaseInfoCreate(void) { return calloc(1, sizeof(GrsBaseInfo)); }
void GrsBaseInfoSetPackageName(GrsBaseInfo *self, const char *v) { set_string(&self->packageName, v); }
void GrsBaseInfoSetPackageVersion(GrsBaseInfo *self, const char *v) { set_string(&self->packageVersion, v); }
void GrsBaseInfoSetProductName(GrsBaseInfo *self, const char *v) { set_string(&self->productName, v); }
void GrsBaseInfoSetProductLine(GrsBaseInfo *self, const char *v) { set_string(&self->productLine, v); }
void GrsBaseInfoSetConfigureFilePath(GrsBaseInfo *self, const char *v) { set_string(&self->configureFilePath, v); }
void GrsBaseInfoSetAppName(GrsBaseInfo *self, const char *v) { set_string(&self->appName, v); }
void GrsBaseInfoSetSerCountry(GrsBaseInfo *self, const char *v) { set_string(&self->serCountry, v); }
void GrsBaseInfoSetRegCountry(GrsBaseInfo *self, const char *v) { set_string(&self->regCountry, v); }
void GrsBaseInfoSetIssueCountry(GrsBaseInfo *self, const char *v) { set_string(&self->issueCountry, v); }

void *GrsModuleContextCreate(void) { return calloc(1, 1); }

void *GrsClientCreateByContext(GrsBaseInfo *baseInfo, void *moduleContext)
{
    GrsClient *client = calloc(1, sizeof(GrsClient));
    client->baseInfo = baseInfo;
    client->moduleContext = moduleContext;
    return client;
}

int GrsInit(GrsClient *client)
{
    char line[1400];
    FILE *file;

    if (client->baseInfo->configureFilePath == NULL
        || (file = fopen(client->baseInfo->configureFilePath, "r")) == NULL) {
        return GRS_CONFIG_UNREADABLE;
    }
    while (fgets(line, sizeof line, file) != NULL) {
        GrsEntry entry = { 0 };
        if (line[0] == '#'
            || sscanf(line, "%255s %63s %15s %1023s", entry.service, entry.key, entry.country, entry.url) != 4) {
            continue;
        }
        entry.next = client->entries;
        client->entries = malloc(sizeof entry);
        *client->entries = entry;
    }
    fclose(file);
    return GRS_SUCCESS;
}

const char *SyncGetGrsUrl(GrsClient *client, const char *serviceName, const char *key)
{
    const char *country = client->baseInfo->serCountry;
    GrsEntry *entry;

    for (entry = client->entries; entry != NULL; entry = entry->next) {
        if (serviceName && key && country && strcmp(entry->service, serviceName) == 0
            && strcmp(entry->key, key) == 0 && strcmp(entry->country, country) == 0) {
            return entry->url;
        }
    }
    return NULL;
}

/* The marshaller frees the returned copy. */
char *GrsGetUrl(const char *url) { return strdup(url ? url : ""); }
