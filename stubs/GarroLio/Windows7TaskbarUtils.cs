// Stand-in for the Windows 7 taskbar (ITaskbarList3, a shell COM object), which Linux does not have.
// The progress it is given is kept on the object, so the caller runs as on Windows; nothing is shown.
using System;

namespace Quarevel.Utils
{
	public static class Windows7TaskbarUtils
	{
		public enum ETBProgressState { None = 0, Normal = 2 }

		public interface ITaskbarList3
		{
			void SetProgressState(IntPtr hwnd, ETBProgressState state);
			void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
		}

		private class TaskbarList : ITaskbarList3
		{
			public ETBProgressState State;
			public ulong Completed, Total;
			public void SetProgressState(IntPtr hwnd, ETBProgressState state) { State = state; }
			public void SetProgressValue(IntPtr hwnd, ulong completed, ulong total) { Completed = completed; Total = total; }
		}

		public static ITaskbarList3 MakeTaskBarListObject()
		{
			return new TaskbarList();
		}
	}
}
