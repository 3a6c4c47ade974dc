/*
 * Declares two sequential-layout structs that carry image dimensions and processing options across
 * a platform-invoke boundary. Their field order and field types must match what the native side
 * reads.
 */
namespace GarroLio
{
    using System.Runtime.InteropServices;

    public class InteropPMStructs
	{
        /// <summary>
        /// Ten 32-bit ints in declared order. Adding, removing or reordering a field shifts the
        /// offset of every later field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct dim_param_struct
        {
	        public int	wImage;
	        public int	hImage;
	        public int	spp;
            public int	bpsIn;
	        public int	bpsOut;
            public int	rowIn;
	        public int	rowOut;
	        public int	isBGR;
            public int	colorPlanes;
			public int	pluginPS;
        }

        /// <summary>
        /// Three ints followed by six string fields, each marshaled as an ANSI character pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
        public struct optim_param_struct
        {
            public int	nbProc;
            public int	readFromDisk;
            public int	methodType;
            /// <summary>
            /// LPStr passes the string as a null-terminated ANSI char pointer, so characters
            /// outside the current code page do not survive the conversion.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string	sourceFile;
            [MarshalAs(UnmanagedType.LPStr)]
           public string	tempFile0;
            [MarshalAs(UnmanagedType.LPStr)]
           public string	tempFile1;
            [MarshalAs(UnmanagedType.LPStr)]
           public string	tempFile2;
            [MarshalAs(UnmanagedType.LPStr)]
           public string	tempFile3;
            [MarshalAs(UnmanagedType.LPStr)]
           public string	tempFile4;
            [MarshalAs(UnmanagedType.LPStr)]
           public string	tempFile5;
        }
	}
}
