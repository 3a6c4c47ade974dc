using System;
using System.IO;
using AldeFen;
using GarroLio;
using QuarevelPro;

namespace Quarevel.Tests.AldeFen
{
	/// <summary>
	/// Tests that work with files: the memory manager and the main assembly as the program's start sets them (exiftool,
	/// the command-line engine, the built-in presets and temporary files are found from it), and a folder of their own.
	/// </summary>
	public abstract class FileTests : IDisposable
	{
		protected readonly string folder = Path.Combine(Path.GetTempPath(), "quarevel_tests_" + Guid.NewGuid().ToString("N"));

		protected FileTests()
		{
			MemoryManager.Initialize(RegistryAccess.UseMemoryManager, true);
			RegistryAccess.MainAssembly = typeof(MainForm).Assembly;
			Directory.CreateDirectory(folder);
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}
	}
}
