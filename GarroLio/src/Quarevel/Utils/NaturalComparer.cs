/*
 * Orders strings so that runs of digits compare by numeric value. It uses StrCmpLogicalW from
 * shlwapi when that function is present and a managed loop otherwise. The presence check runs
 * once, in the static constructor, and all later calls share its result.
 */
namespace Quarevel.Utils
{
	using System;
	using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
	using System.Windows.Forms;
	using Microsoft.VisualBasic;

	public class NaturalComparer : IComparer<String>, IComparer {

		[DllImport("shlwapi.dll", EntryPoint="StrCmpLogicalW", ExactSpelling=true, CharSet=CharSet.Unicode, SetLastError=false)] 
		static extern int StrCmpLogicalW(String x, String y);
       
		// Caching dll test result
		static bool useDLL;

		static NaturalComparer() {
			// This runs before the first Compare call, so useDLL is already set when either
			// overload executes.
			useDLL = MiscUtils.DLLFunctionPresent( "shlwapi.dll", "StrCmpLogicalW" );
		}


		// IComparer.Compare method implmented by calling the DLL method above.
		public int Compare(String x, String y) {
            if ( useDLL ) {
				return StrCmpLogicalW( x, y );
            } else {
                // Without shlwapi, runs of digits are compared by their value and other characters
                // ignoring case, as StrCmpLogicalW does, so "img2" sorts before "img10".
                int i = 0, j = 0;
                while ( i < x.Length && j < y.Length ) {
                    int c;
                    if ( Char.IsDigit( x[i] ) && Char.IsDigit( y[j] ) ) {
                        // si and sj mark where the digit runs start; i and j then advance past
                        // each run.
                        int si = i, sj = j;
                        while ( i < x.Length && Char.IsDigit( x[i] ) ) i++;
                        while ( j < y.Length && Char.IsDigit( y[j] ) ) j++;
                        String a = x.Substring( si, i - si ).TrimStart( '0' ), b = y.Substring( sj, j - sj ).TrimStart( '0' );
                        // Leading zeros are dropped, so a shorter run is a smaller number. For
                        // example, "007" and "12" become "7" and "12", and length 1 against 2
                        // gives a negative result. Equal-length runs compare digit by digit. "007"
                        // and "7" compare equal here.
                        c = a.Length != b.Length ? a.Length - b.Length : String.CompareOrdinal( a, b );
                    } else
                        c = String.Compare( x, i++, y, j++, 1, StringComparison.CurrentCultureIgnoreCase );
                    if ( c != 0 )
                        return c;
                }
                // Once either string runs out, the longer remainder sorts later, so "img" comes
                // before "img2". Matching remainders give 0.
                return ( x.Length - i ) - ( y.Length - j );
            }
		}

        #region IComparer Members

        public int Compare( object x, object y ) {
            // The object overload casts to string and delegates. A non-string argument throws
            // InvalidCastException.
            return Compare( ( string ) x, ( string ) y ); 
        }

        #endregion
    }
}
