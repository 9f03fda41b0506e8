// FaxServiceConfig was once built against separate assemblies; their namespaces are supplied here once.
global using TalriVia.SharedUtility;
// FAXSVC_UTILS and Utils once stood in the namespace Setup_utils.
global using Setup_utils = TalriVia;
