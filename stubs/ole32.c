/* Stand-in for the Windows ole32.dll CoCreateInstance call behind TaskbarProgress's
 * Activator.CreateInstance; Mono loads it as libole32.so. Plain: there is no taskbar here, so the
 * object handed back answers IUnknown alone. Mono 6.8 aborts the process when making a COM object
 * fails, so the call succeeds; the cast to ITaskbarList3 then fails and nothing is shown. */
#include <stdint.h>
#include <stddef.h>
#include <string.h>

#define E_NOINTERFACE ((int)0x80004002u)

typedef struct Unknown Unknown;

typedef struct {
    int (*QueryInterface)(Unknown *self, const unsigned char *iid, void **result);
    uint32_t (*AddRef)(Unknown *self);
    uint32_t (*Release)(Unknown *self);
} UnknownVtbl;

struct Unknown {
    const UnknownVtbl *vtbl;
};

static const unsigned char IID_IUnknown[16] = { 0, 0, 0, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };

static int QueryInterface(Unknown *self, const unsigned char *iid, void **result)
{
    *result = memcmp(iid, IID_IUnknown, sizeof IID_IUnknown) == 0 ? self : NULL;
    return *result != NULL ? 0 : E_NOINTERFACE;
}

/* The one object is static, so there is nothing to free when the last reference goes. */
static uint32_t AddRef(Unknown *self) { (void)self; return 1; }

static uint32_t Release(Unknown *self) { (void)self; return 1; }

static const UnknownVtbl vtbl = { QueryInterface, AddRef, Release };
static Unknown taskbar = { &vtbl };

int CoCreateInstance(const void *clsid, void *outer, uint32_t context, const unsigned char *iid, void **result)
{
    (void)clsid; (void)outer; (void)context;
    return QueryInterface(&taskbar, iid, result);
}
