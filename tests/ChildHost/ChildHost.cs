// Runs one public static method of a test assembly in a process of its own, started from the
// folder this exe is copied to: there Application.StartupPath and the exe's .config are that
// folder's, as they are for a program started from it.
//   mono ChildHost.exe <assembly file> <type> <method>     exit code 0, or 1 with the error
using System;
using System.IO;
using System.Reflection;

static class ChildHost
{
	[STAThread]
	static int Main(string[] args)
	{
		try
		{
			Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, args[0])).GetType(args[1], true).GetMethod(args[2]).Invoke(null, null);
			return 0;
		}
		catch (TargetInvocationException e)
		{
			Console.Error.WriteLine(e.InnerException);
			return 1;
		}
	}
}
