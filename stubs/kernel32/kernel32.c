/* Stand-in for the serial-port calls of Windows's kernel32.dll that NavigationReceiver makes.
   It is the plain stand-in of a device: this machine has no COM ports, so the device list is
   empty and a port can't be opened; NMEA over UDP is the working path. */
#include <errno.h>
#include <stdint.h>

#define ERROR_FILE_NOT_FOUND 2

uint32_t QueryDosDevice(const uint16_t *name, uint16_t *target, uint32_t size)
{
    (void)name; (void)target; (void)size;
    errno = ERROR_FILE_NOT_FOUND;
    return 0;
}

intptr_t CreateFile(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t mode, uint32_t flags, void *templ)
{
    (void)name; (void)access; (void)share; (void)security; (void)mode; (void)flags; (void)templ;
    errno = ERROR_FILE_NOT_FOUND;
    return -1;
}

int32_t ReadFile(intptr_t handle, uint8_t *data, int32_t size, int32_t *count, void *overlap)
{
    (void)handle; (void)data; (void)size; (void)overlap;
    *count = 0;
    return 0;
}

int32_t CloseHandle(intptr_t handle) { (void)handle; return 1; }
int32_t GetCommState(intptr_t handle, uint8_t *state) { (void)handle; (void)state; return 0; }
int32_t SetCommState(intptr_t handle, const uint8_t *state) { (void)handle; (void)state; return 0; }
int32_t BuildCommDCB(const uint16_t *definition, uint8_t *state) { (void)definition; (void)state; return 0; }
int32_t SetCommTimeouts(intptr_t handle, void *timeouts) { (void)handle; (void)timeouts; return 0; }
