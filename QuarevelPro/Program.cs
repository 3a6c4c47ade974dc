/*
 * Initializes the memory manager from RegistryAccess.UseMemoryManager, then runs MainForm on an
 * STA thread until it closes.
 */
using System;
using System.Windows.Forms;
using GarroLio;

namespace QuarevelPro
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			MemoryManager.Initialize(RegistryAccess.UseMemoryManager, true);
			Application.EnableVisualStyles();
			Application.Run(new MainForm());
		}
	}
}
