using System;
using System.Windows.Forms.Design;

namespace Quarevel.Controls
{
	/// <summary>
	/// Design-time support for BatchPresetControl: lets the Forms designer treat it as a container
	/// of its combo boxes and label. It is not used at run time.
	/// </summary>
	public class BatchPresetControlDesigner : ParentControlDesigner
	{
	}
}
