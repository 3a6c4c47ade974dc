/*
 * Contract for a zoomable view of a PhotoImage that maps mouse positions to image points.
 */
using System.Drawing;
using System.Windows.Forms;
namespace AldeFen 
{
	public interface IDisplayableImage 
	{
		event MouseEventHandler ImageMouseMove;
		
		Point GetImagePoint(Point mousePoint);
		float ZoomFactor { get; set; }
		PhotoImage Photo { get; }
		void ZoomTo(float factor);
	}
}
