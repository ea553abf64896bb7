using System.Html;
using jQueryApi;

namespace VallaVo
{
public class AppEvents
{
	/// <summary>
	/// Event names carry a ".VallaVo" namespace suffix.
	/// </summary>
	public const string AppFocusEv = "AppFocus.VallaVo";
	public const string SaveAll = "AppSaveAll.VallaVo";
}

}
