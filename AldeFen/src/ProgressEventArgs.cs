using System;

namespace AldeFen
{
	/// <summary>
	/// A progress report: the text shown and the progress out of a total, as ProgressNotifier
	/// passes them.
	/// </summary>
	public class ProgressEventArgs : EventArgs
	{
		private readonly string text;
		private readonly int progress;
		private readonly int total;

		public ProgressEventArgs(string text, int progress, int total)
		{
			this.text = text;
			this.progress = progress;
			this.total = total;
		}

		public string Text
		{
			get { return text; }
		}

		public int Progress
		{
			get { return progress; }
		}

		public int Total
		{
			get { return total; }
		}
	}
}
