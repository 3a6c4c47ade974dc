/*
 * Keeps an undo/redo history of XmpSettings snapshots, with curIdx marking the current one. Add
 * drops any entries after the cursor, appends the new entry, moves the cursor to the end and
 * forwards the entry's change events through SettingsChanged. Undo and Redo move the cursor and
 * set a flag that makes the next Add call return without adding.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using GarroLio;


namespace AldeFen.Processing.Settings
{
	/// <summary>
	/// Summary description for SettingsList.
	/// </summary>
	public class XmpSettingsList : ArrayList
	{
		protected int curIdx;

		public XmpSettings CurrentSetting
		{
			get { return this[curIdx] as XmpSettings; }
			set { this[curIdx] = value; }
		}

		public XmpSettings PreviousSetting
		{
			// Null at index 0.
			get { return (curIdx > 0) ? (this[curIdx-1] as XmpSettings) : null; }
			set { this[curIdx-1] = value; }
		}

		public int CurrentIndex
		{
			get { return curIdx; }
		}

		public event QuarevelEvents.SettingsChangedHandler SettingsChanged;

		public void FireSettingsChangedEvent (bool manual)
		{
			if (SettingsChanged != null)
				SettingsChanged( manual );
		}

		protected void FireSettingsChangedEvent()
		{
			FireSettingsChangedEvent( true );
		}
		protected bool isUndoing=false;
		protected bool isRedoing=false;

		public XmpSettingsList() : base()
		{
		}

		public XmpSettingsList (XmpSettings initialSettings) : this()
		{
			Add (initialSettings);
		}

		public int Add (XmpSettings setting)
		{
			// The first Add after Undo or Redo is skipped and both flags are reset: Undo followed
			// by AddSettings(x) leaves x out of the list.
			if (isUndoing || isRedoing)
			{	
				isUndoing = false;
				isRedoing = false;
				return 0;
			}

			// An entry equal to the current one by its Equals override is not added again.
			if (Count > 0 && ((XmpSettings) CurrentSetting).Equals(setting))
				return 0;

			if (curIdx < Count -1)
			{
				// Adding after an undo discards the redo tail: with Count 5 and curIdx 2, entries
				// 3 and 4 are removed.
				this.RemoveRange (curIdx+1, Count-curIdx-1);
			}
			
			int retVal = base.Add(setting);
			curIdx = this.Count -1;
			// Each added entry's changes are forwarded with their manual flag through
			// CurrentSettingSettingsChanged.
			CurrentSetting.SettingsChanged += new GarroLio.QuarevelEvents.SettingsChangedHandler( this.CurrentSettingSettingsChanged );

			return retVal;
		}

		public bool CanUndo
		{
			get { return curIdx > 0; }
		}

		public bool CanRedo
		{
			get { return curIdx < Count-1 && Count > 0; }
		}

		// Undo/Redo are transparent now; if at top, does not change index and just returns same entry
		public XmpSettings Undo()
		{
			isUndoing=true;
			if (CanUndo) 
				curIdx--;
			FireSettingsChangedEvent(false);
			return CurrentSetting;
		}

		public XmpSettings Redo()
		{
			isRedoing=true;
			if (CanRedo) 
				curIdx++;
			FireSettingsChangedEvent(false);
			return CurrentSetting;
		}

		public void RemoveRedoHistory()
		{
			RemoveRange (curIdx+1, Count-curIdx-1);
		}

		public XmpSettings LoadSettings( string xmpFileName )
		{
			XmpSettings xmpSettings = XmpSettings.GetSettingsForFile( xmpFileName );
			Add( xmpSettings );
			FireSettingsChangedEvent(false);
			return xmpSettings;
		}

		public XmpSettings AddSettings (XmpSettings setting)
		{
			Add (setting);
			FireSettingsChangedEvent(false);
			return setting;
		}

		public XmpSettings SetDefault ()
		{
			XmpSettings newCopy = CurrentSetting.GetCopy();
			newCopy.SetDefault();
			Add (newCopy);

			return newCopy;
		}

		public XmpSettings SetSticky ()
		{
			XmpSettings newCopy = CurrentSetting.GetCopy();
			newCopy.SetSticky();
			Add (newCopy);

			return newCopy;
		}

		private void CurrentSettingSettingsChanged( bool manual )
		{
			FireSettingsChangedEvent (manual);
		}
	}
}
