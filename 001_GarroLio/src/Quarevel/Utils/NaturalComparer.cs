namespace Quarevel.Utils
{
	using System;
	using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
	using System.Windows.Forms;
	using Microsoft.VisualBasic;

	public class NaturalComparer : IComparer<String>, IComparer {

		/// <summary>
		/// StrCmpLogicalW orders digit runs by numeric value, so "img2" sorts before "img10".
		/// </summary>
		[DllImport("shlwapi.dll", EntryPoint="StrCmpLogicalW", ExactSpelling=true, CharSet=CharSet.Unicode, SetLastError=false)] 
		static extern int StrCmpLogicalW(String x, String y);
       
		// Caching dll test result
		static bool useDLL;

		static NaturalComparer() {
			// The export is probed once per process and the result cached, so Compare never pays
			// for the lookup.
			useDLL = MiscUtils.DLLFunctionPresent( "shlwapi.dll", "StrCmpLogicalW" );
		}


		// IComparer.Compare method implmented by calling the DLL method above.
		public int Compare(String x, String y) {
            if ( useDLL ) {
				return StrCmpLogicalW( x, y );
            } else {
                // Without shlwapi this falls back to culture-sensitive ordinal-free comparison,
                // and "img10" sorts before "img2".
                return x.CompareTo( y );
            }
		}

        #region IComparer Members

        /// <summary>
        /// Non-string arguments throw InvalidCastException here.
        /// </summary>
        public int Compare( object x, object y ) {
            return Compare( ( string ) x, ( string ) y ); 
        }

        #endregion
    }
}
