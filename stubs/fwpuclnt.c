/* Stand-in for the Windows Filtering Platform client library fwpuclnt.dll.
 * It answers success to the six calls the service makes, hands out filter ids
 * and forgets them on delete. It does not filter any traffic.
 * Built by FenvoTro.csproj: gcc -shared -fPIC -o obj/libfwpuclnt.so ../../stubs/fwpuclnt.c */
#include <stdint.h>
#include <stdlib.h>

#define MAX_FILTERS 4096
#define FWP_E_FILTER_NOT_FOUND 0x80320003u

static uint64_t next_id = 1;
static uint64_t filters[MAX_FILTERS];

uint32_t FwpmEngineOpen0(const void *server, uint32_t authn, void *identity, const void *session, void **engine)
{
    *engine = malloc(1); /* a handle that FwpmEngineClose0 releases */
    return 0;
}

uint32_t FwpmEngineClose0(void *engine)
{
    free(engine);
    return 0;
}

uint32_t FwpmSubLayerAdd0(void *engine, const void *sublayer, const void *sd)
{
    return 0;
}

uint32_t FwpmSubLayerDeleteByKey0(void *engine, const void *key)
{
    return 0;
}

uint32_t FwpmFilterAdd0(void *engine, const void *filter, const void *sd, uint64_t *id)
{
    for (int i = 0; i < MAX_FILTERS; i++) {
        if (filters[i] == 0) {
            filters[i] = next_id++;
            *id = filters[i];
            return 0;
        }
    }
    return 8; /* ERROR_NOT_ENOUGH_MEMORY */
}

uint32_t FwpmFilterDeleteById0(void *engine, uint64_t id)
{
    for (int i = 0; i < MAX_FILTERS; i++) {
        if (id != 0 && filters[i] == id) {
            filters[i] = 0;
            return 0;
        }
    }
    return FWP_E_FILTER_NOT_FOUND;
}
