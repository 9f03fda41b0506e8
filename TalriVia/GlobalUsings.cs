// The parts were once separate assemblies; their old namespace usings are supplied here once.
global using TalriVia;
global using TalriVia.SharedUtility;
global using TalriVia.LogServices;
// The web server's log level enum, nested in FB_WEB_SERVER_INTERFACE and named bare by the web server's files.
global using FB_WEB_LOG_LEVEL = TalriVia.FB_WEB_SERVER_INTERFACE.FB_WEB_LOG_LEVEL;
