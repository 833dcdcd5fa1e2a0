using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using System.Threading;

namespace ResurrectionUpdaterStarter
{
	class Program
	{
		static void Main(string[] args)
		{
			// Any exception from here on is shown to the user rather than ending the process
			// silently.
			try
			{
				// Show information message if not started by updater with correct parameters
				if (args.Length != 2)
				{
					MessageBox.Show("To update Painkiller Resurrection, start ResurrectionUpdater.exe.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
					return;
				}

				// Show confirmation dialog
				if (MessageBox.Show("The updater updated itself. It will now try to restart and continue updating the application automatically.", "Self-update finished.", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.Cancel)
					return;

				// Set up paths
				Assembly thisAssembly = Assembly.GetExecutingAssembly();
				string fullAssemblyPath = thisAssembly.Location;
				string assemblyPath = Path.GetDirectoryName(fullAssemblyPath);
				// args[0] is the path of the downloaded updater; it is moved over mainExe later,
				// so it must be on a volume where File.Move works.
				string tempExe = args[0];
				
				// Make sure the new updater exists
				if (!File.Exists(tempExe))
				{
					MessageBox.Show("Error while finishing update of ResurrectionUpdater.exe. Please run the updater again.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
				
				// Wait for all running updater instances to exit with timeout
				Process[] runningUpdaters = Process.GetProcessesByName("ResurrectionUpdater");
				// Each instance gets up to 2000 ms in turn, so three slow instances can hold this
				// step for about six seconds.
				foreach (Process process in runningUpdaters)
				{
					// Wait with timeout instead of indefinitely
					if (!process.WaitForExit(2000))
					{
						// If process doesn't exit within timeout, kill it
						process.Kill();
						// Kill only requests termination, so wait again until the process is gone
						// before touching its executable.
						process.WaitForExit();
					}
				}
				
				string mainExe = Path.Combine(assemblyPath, "ResurrectionUpdater.exe");
				
				// Try to delete old executable with retries
				int retryCount = 0;
				// The retry budget counts only failed deletes; ten failures with a 100 ms pause
				// give up after about one second. A successful delete ends the loop through
				// File.Exists.
				while (File.Exists(mainExe) && retryCount < 10)
				{
					try 
					{ 
						File.Delete(mainExe);
					}
					catch 
					{ 
						retryCount++;
						Thread.Sleep(100); // Small delay between retries
					}
				}
				
				// If deletion still failed, show error
				if (File.Exists(mainExe))
				{
					MessageBox.Show("The updater could not be replaced with the new version. Please re-run the update process.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
				
				// Move new updater into place
				File.Move(tempExe, mainExe);
				
				// Start new updater in automatic mode
				Process updaterProcess = new Process();
				// args[1] is wrapped in quotes so a value with spaces reaches the new updater as
				// one argument after "auto".
				string arguments = "auto \"" + args[1] + "\"";
				ProcessStartInfo processInfo = new ProcessStartInfo(mainExe, arguments);
				updaterProcess.StartInfo = processInfo;
				
				if (!updaterProcess.Start())
				{
					MessageBox.Show("The updater could not be restarted. Please run it again manually.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("An unexpected error occurred while finishing the updater update: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
	}
}
