// The parts were once separate assemblies; their old namespace usings are supplied here once.
global using TalriVia;
global using TalriVia.SharedUtility;
global using TalriVia.LogServices;
