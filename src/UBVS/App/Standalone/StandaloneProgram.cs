using System;
using System.IO;
using System.Windows;

using MeldeRix;
using MeldeRix.Util;
using UBVS.App.Standalone;
using UbvsResources;
using UBVS.ViewModels.Interfaces;
using UBVS.Views;
using System.Diagnostics;

namespace UBVS.App.Standalone
{
	public class StandaloneProgram
	{
		/// <summary>
		/// The start: "-writeini" writes the default UBVS.ini, "-quiet" sends errors to the console;
		/// otherwise the given .apilog is replayed in the viewer until its window closes, and
		/// "-performance" fast-forwards it and closes the window. The assembly resolver is attached
		/// before anything else loads.
		/// </summary>
		public static int Main(string[] args)
		{
			AppDomain.CurrentDomain.AssemblyResolve += UbvsAssemblyResolver.AssemblyResolve;
			return Run(args);
		}

		private static int Run(string[] args)
		{
			if (Array.IndexOf(args, "-writeini") >= 0)
			{
				WriteDefaultIniIfNotExist();
				return 0;
			}
			bool quiet = Array.IndexOf(args, "-quiet") >= 0;
			var setup = Array.IndexOf(args, "-performance") >= 0 ? Optional.Some<ISessionSetup>(new PerformanceTestingSessionSetup()) : Optional.None<ISessionSetup>();
			try
			{
				using (var startup = new StandaloneStartup(true, !quiet))
				{
					startup.Launch(Array.Find(args, arg => !arg.StartsWith("-")), setup);
					startup.AwaitWindowClosed();
				}
				return 0;
			}
			catch (Exception ex)
			{
				HandleException(ex, quiet, ex is FileLoadException || ex is FileNotFoundException notFound && notFound.FileName != null && notFound.FileName.Contains(", Version="));
				return 1;
			}
		}

		/// <summary>
		/// In quiet mode errors go to the console instead of a dialog. The full exception is only
		/// traced, and the user sees a generic message.
		/// </summary>
		private static void HandleException(Exception ex, bool quietMode, bool missingDllHint)
		{
			IWindowService windowService;
			if (quietMode)
			{
				windowService = new ConsoleOnlyWindowService();
			}
			else
			{
				windowService = new WindowService(null);
			}

			Trace.WriteLine(ex.ToString());
			var msg = missingDllHint ? Dialogs.ErrorDependencyMissing_Message : Dialogs.ErrorUnexpected_Message;
			windowService.ShowError(msg, Dialogs.ErrorDialogException_Title);
		}

		private static void WriteDefaultIniIfNotExist()
		{
			// The relative path resolves against the current directory. An existing file is never
			// overwritten.
			var iniFilePath = "UBVS.ini";
			if (File.Exists(iniFilePath))
			{
				System.Console.WriteLine(string.Format("{0} already exists.", iniFilePath));
				return;
			}

			using (var sw = File.CreateText(iniFilePath))
			{
				sw.WriteLine(UbvsIniParams.ToString());
			}
			System.Console.WriteLine("Created " + iniFilePath);
		}

	}
}
