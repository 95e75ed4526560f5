/*
 * Tab drawing styles, numbered 0 to 7 in declared order.
 */
namespace System.Windows.Forms;

public enum TabStyle
{
	None,
	Default,
	VisualStudio,
	Rounded,
	Angled,
	Chrome,
	IE8,
	VS2010
}
