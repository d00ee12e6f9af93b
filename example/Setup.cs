// Stand-in for the Windows setup that runs the custom action in src/: it hands the
// /name=value arguments to the action as parameters, writes the registry values that the
// action reads back, and calls Install and Commit, or Rollback when Install fails; after /u
// it calls Uninstall. After Rollback or Uninstall it deletes those values.
using System;
using System.Collections;
using System.Configuration.Install;
using Microsoft.Win32;

namespace NeoSpecialSetup
{
	/// <summary>
	/// Runs the custom action as the product's setup does.
	/// </summary>
	public class Setup
	{
		public const string RegistryKeyPath = @"Software\Midevio\NEO Middleware";

		public static int Main(string[] args)
		{
			Installer installer = new Installer();
			// InstallContext(string, string[]) would lower-case every value.
			installer.Context = new InstallContext();
			if (args.Length > 0 && args[0] == "/u")
			{
				installer.Uninstall(new Hashtable());
				Registry.LocalMachine.DeleteSubKeyTree(RegistryKeyPath, false);
				return 0;
			}
			foreach (string arg in args)
			{
				int equalsIndex = arg.IndexOf('=');
				installer.Context.Parameters[arg.Substring(1, equalsIndex - 1)] = arg.Substring(equalsIndex + 1);
			}

			// The setup's registry table: the values Rollback and Uninstall read.
			RegistryKey regKey = Registry.LocalMachine.CreateSubKey(RegistryKeyPath);
			regKey.SetValue("TargetDir", installer.Context.Parameters["setupDir"]);
			regKey.SetValue("PlanRequestQueuePath", installer.Context.Parameters["mqNameRequest"]);
			regKey.SetValue("ProcessQueuePath", installer.Context.Parameters["mqNameProcess"]);
			regKey.SetValue("ResponseQueuePath", installer.Context.Parameters["mqNameResponse"]);
			regKey.SetValue("InfoQueuePath", installer.Context.Parameters["mqNameInfo"]);
			regKey.SetValue("AbortQueuePath", installer.Context.Parameters["mqNameAbort"]);
			regKey.SetValue("LogQueuePath", installer.Context.Parameters["mqNameLog"]);
			regKey.Close();

			Hashtable state = new Hashtable();
			try
			{
				installer.Install(state);
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				installer.Rollback(state);
				Registry.LocalMachine.DeleteSubKeyTree(RegistryKeyPath, false);
				return 1;
			}
			installer.Commit(state);
			return 0;
		}
	}
}
