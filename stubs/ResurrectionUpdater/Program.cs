// A plain stand-in for ResurrectionUpdater.exe, the updater that starts ResurrectionUpdaterStarter
// and cannot be had here. It writes the arguments it was given, one to a line, to
// ResurrectionUpdater.log beside its own .exe, and ends.
using System.IO;
using System.Reflection;

namespace ResurrectionUpdater
{
	class Program
	{
		static void Main(string[] args)
		{
			string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			File.WriteAllLines(Path.Combine(folder, "ResurrectionUpdater.log"), args);
		}
	}
}
