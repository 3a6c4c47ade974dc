// Stand-in for the native image engine (InteropPM), which cannot be had here.
// Every member the program calls is declared in the form its callers imply, in the InteropPM.*.cs
// file of its job; a member that throws NotYet is not in the stand-in. Buffers are PBuffers; offsets and lengths into them are in bytes; row strides are
// counted in samples (bytes at 8 bits per sample), as QuarevelLib.CalcRowStride gives them.
using System;

namespace AldeFen
{
	public static partial class InteropPM
	{
		private static Exception NotYet(string name)
		{
			return new NotSupportedException(name + ": not in the engine stand-in yet");
		}
	}
}
