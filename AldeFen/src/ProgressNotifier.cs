/*
 * Relays progress text and counts to subscribed handlers through one lazily created shared
 * instance. The shorter SetProgress overloads fill in the missing text or total from the last
 * values delivered. The start and stop methods simply raise their events when a handler is
 * attached.
 */
using System;

namespace AldeFen 
{
	public class ProgressNotifier
	{
		#region Delegates
		public delegate void SetProgressHandler(string text, int progress, int total);
		public delegate void StartStopHandler();
		#endregion

		#region Singleton
		private static ProgressNotifier instance;
		public static ProgressNotifier Instance 
		{
			get 
			{
				// Created on first access and reused afterwards.
				if ( instance == null )
				{
					instance = new ProgressNotifier();
				}
				return instance;
			}
		}
		#endregion

		#region Events
		public event SetProgressHandler NotifyProgress;
		public event StartStopHandler NotifyStartProgress;
		public event StartStopHandler NotifyStopProgress;
		#endregion

		#region Member Variables
		String lastText = String.Empty;
		Int32 lastProg = -1;
		Int32 lastTot = -1;
		#endregion

		#region Methods
		/// <summary>
		/// This to be set by the first BaseProcessor in a processing
		/// chain only.
		/// </summary>
		public void SetProgress(String text, Int32 progress, Int32 total)
		{
			// With no NotifyProgress subscriber nothing is sent, and the last values are not
			// updated either.
			if ( NotifyProgress != null )
			{
				NotifyProgress(text, progress, total);
				lastText = text;
				lastProg = progress;
				lastTot = total;
			}
		}

		public void SetProgress(String text)
		{
			// Text only, reported as 0 of 1.
			this.SetProgress(text, 0, 1);
		}

		public void SetProgress(Int32 progress, Int32 total)
		{
			this.SetProgress(this.lastText, progress, total);
		}
		
		public void SetProgress(Int32 progress)
		{
			// Reuses the last text and total; before any delivered call these are an empty string
			// and -1.
			this.SetProgress(this.lastText, progress, this.lastTot);
		}

		public void StartProgress()
		{
			if (this.NotifyStartProgress != null)
			{
				this.NotifyStartProgress();
			}
		}
		
		public void StopProgress()
		{
			if (this.NotifyStopProgress != null)
			{
				this.NotifyStopProgress();
			}
		}
		#endregion
	}
}
