/*
 * Declares a progress delegate whose by-reference cancel argument lets the receiver signal back to
 * the caller.
 */
namespace GarroLio
{
    public class QuarevelCallbacks {
        public delegate void ProgressCallback( float progress, ref int cancel );
    }
}
