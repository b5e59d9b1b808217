/*
 * Resolves assemblies the runtime fails to find. It takes the simple name from the requested full
 * name, appends ".dll" and probes a directory set built once in the static constructor: the
 * resolver assembly's folder, its parent, a resources folder beside it, the working directory and
 * the executable's folder. The first existing file is loaded with LoadFrom. The nested provider
 * instead maps one assembly name to a single fixed path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.IO;


namespace UBVS.App
{
	public static class UbvsAssemblyResolver
	{
		static readonly HashSet<string> lookupDirs;

		static UbvsAssemblyResolver()
		{
			lookupDirs = new HashSet<string>();
			var retryDirs = new[] { ".", "..", @"..\resources" };
			var localPath = Path.GetDirectoryName(typeof(UbvsAssemblyResolver).Assembly.Location);

			foreach (var dir in retryDirs)
				lookupDirs.Add(Path.Combine(localPath, dir));

			lookupDirs.Add(Directory.GetCurrentDirectory());
			lookupDirs.Add(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName));
		}

		public static Assembly AssemblyResolve(object sender, ResolveEventArgs args)
		{
			string path;
			Assembly resolvedAssembly;
			// Both lookup and load must succeed; returning null tells the runtime this handler
			// could not resolve the name.
			if (LookupDependency(ExtractAssemblyName(args) + ".dll", out path) && TryLoadFrom(out resolvedAssembly, path))
				return resolvedAssembly;
			return null;
		}

		public static Assembly AssemblyResolveWithoutUbvsResources(object sender, ResolveEventArgs args)
		{
			var assemblyName = ExtractAssemblyName(args);
			if (assemblyName.Contains("UbvsResources"))
				return null;
			return AssemblyResolve(sender, args);
		}

		public static bool LookupDependency(string fileName, out string filePath)
		{
			filePath = null;
			foreach (var dir in lookupDirs)
			{
				var candidatePath = Path.Combine(dir, fileName);
				if (File.Exists(candidatePath))
				{
					filePath = candidatePath;
					return true;
				}
			}
			return false;
		}


		static string ExtractAssemblyName(ResolveEventArgs args)
		{
			// A full name looks like "Name, Version=..., Culture=..."; the text before the first
			// comma is the simple name, and a name without commas comes back whole.
			var partedName = args.Name.Split(',');
			var assemblyName = partedName[0];
			return assemblyName;
		}

		static bool TryLoadFrom(out Assembly resolvedAssembly, string path)
		{
			resolvedAssembly = null;
			try
			{
				if (File.Exists(path))
				{
					resolvedAssembly = Assembly.LoadFrom(path);
					return true;
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public class UbvsAssemblyPathProvider
		{
			public string FixedAssemblyPath { get; private set; }

			public UbvsAssemblyPathProvider(string fixedAssemblyPath)
			{
				FixedAssemblyPath = fixedAssemblyPath;
			}

			public Assembly Handler(object sender, ResolveEventArgs args)
			{
				var assemblyName = ExtractAssemblyName(args);

				// This is a case-insensitive match of the fixed file name, without extension,
				// against the requested simple name; unlike AssemblyResolve, a failed load here
				// throws instead of returning null.
				if (Path.GetFileNameWithoutExtension(FixedAssemblyPath).ToLower() == assemblyName.ToLower())
				{
					Assembly resolvedAssembly;
					if (!TryLoadFrom(out resolvedAssembly, FixedAssemblyPath))
						throw new FileNotFoundException(FixedAssemblyPath);
					return resolvedAssembly;
				}

				return null;
			}
		}
	}
}
