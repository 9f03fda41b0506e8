/* Stand-in for advapi32's SetSecurityInfo, mapped by <dllentry> in TalriVia.dll.config. Objects
   here carry no Windows security descriptor: any process of this machine may open them, which is
   what the one caller (SECURITY_UTIL.all_access, a null DACL) asks for. So it answers
   ERROR_SUCCESS. */
#include <stdint.h>

#define ERROR_SUCCESS 0

uint32_t SetSecurityInfo(void *handle, int32_t object_type, uint32_t security_info,
	void *owner_sid, void *group_sid, void *dacl, void *sacl)
{
	return ERROR_SUCCESS;
}
