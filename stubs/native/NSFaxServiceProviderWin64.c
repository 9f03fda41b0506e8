/* Stand-in for the native NSFaxServiceProvider DLL (NSFaxServiceProviderWin64.dll), which the
   Windows fax service loads as its fax service provider. That DLL creates the managed
   NSFaxServiceProvider, hands it the fax service's commands through do_command, and passes the
   job updates that the provider sends back through UpdateFaxJob on to the fax service. Here the
   host example (stubs/NetSatHost) plays the fax service and registers the function that takes
   the updates. */
#include <stdint.h>

typedef int32_t (*fax_service_update_fn)(void *job_ptr, const uint16_t *update_str);

static fax_service_update_fn fax_service_update;

void SetFaxServiceUpdate(fax_service_update_fn fn)
{
	fax_service_update = fn;
}

/* job_ptr is the fax service's job and update_str its "key=value" lines (UTF-16); a null job with
   no text tells the fax service that received faxes are waiting. False when no fax service has
   registered. */
int32_t UpdateFaxJob(void *job_ptr, const uint16_t *update_str)
{
	return fax_service_update != 0 ? fax_service_update(job_ptr, update_str) : 0;
}
