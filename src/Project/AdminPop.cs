/*
 * Shows a site administration popup whose buttons run admin actions: republishing the home page,
 * logging out, asking a server build script to copy files, and overlaying the error logs as a
 * table. The constructor adds the stylesheet, opens the popup with the button markup and binds
 * each button by id to a static handler. The two copy handlers differ only in the command they
 * post, and both send the admin password from BrowserUser.
 */
using System;
using System.Collections.Generic;
using System.Html;
using ZendeNex;
using jQueryApi;
using DrateVan;

namespace Project
{
	public class AdminPop
	{

		/// <summary>
		/// Makes the log overlay cover the whole page above other content, with its done button
		/// pinned to the top right.
		/// </summary>
		private const string Css = @"
div.ShowLogs {
    position: absolute;
    top: 0;
    left: 0;
    right: 0;
    bottom: 0;
    margin: 0;
    color: black;
    background: white;
    line-height: 14pt;
    font-size: 12pt;
    z-index: 999999999;
}
div.ShowLogs button {
    position: fixed;
    top: 1px;
    right: 5px;
}
table.LogTable {
    border-collapse: collapse;
}
table.LogTable th, table.LogTable td {
    vertical-align: top;
    font-size: 9pt;
    font-family: courier new;
    white-space: no-wrap;
    border: 1px solid rgba(0,0,0,.15);
    margin: 0;
}
";

		/// <summary>
		/// Button ids here must match the selectors bound in the constructor; a renamed id leaves
		/// its button without a handler.
		/// </summary>
		private const string Html = @"
<h3>Site Administration</h3>
<dl>
<dt><button id='AdminPopRepublish'>Republish Home Page</button></dt>
<dt><button id='AdminLogout'>Log out</button></dt> 
<dt><button id='AdminCopy'>Copy VallaVo files</dt>
<dt><button id='LoveCopy'>Copy Main to Love</dt>
<dt><button id='ShowLogs'>Show Logs</dt>
</dl>
";

		public AdminPop()
		{
			MyCss.AddStyleOnce(typeof(AdminPop).FullName, Css);
			Pop.Ok( po => {
				po.Msg = Html;
				po.ModifyFn = a => {
					jQuery.Select("#AdminPopRepublish").Click(Republish);
					jQuery.Select("#AdminCopy").Click(AdminCopy);
					jQuery.Select("#AdminLogout").Click(Logout);
					jQuery.Select("#LoveCopy").Click(LoveCopy);
					jQuery.Select("#ShowLogs").Click(ShowLogs);
				};
				po.Closer = true;
				po.Ok = false; 
			});
		}


		public static void Republish(jQueryEvent e) 
		{
			Pop.CloseAll();
			// Popups are closed first; the chain then stores the rewritten page, checks its result
			// and shows a confirmation.
			new Await().AddAw(VallaVo.RewritePage.StoreDocAw).AddAw(Await.RequireResultAw, true).AddAw(Pop.OkAw, "Home page published").Commit();
		}


		public static void Logout(jQueryEvent e)
		{
			Pop.CloseAll();
			BrowserUser.Logout(e);
		}


		public static void AdminCopy(jQueryEvent e)
		{       
			Surface.Spinner(true);
			// Posts the copyToChildren command with the admin password, or an empty string when
			// none is set, and shows the reply's ot field.
			jQuery.Post("/files/belrinia/App/site.build.php", new Dictionary("cmd", "copyToChildren", "password", BrowserUser.AdminPassword ?? ""), data => {
				Surface.Spinner(false);
				var d = (Dictionary) data;
				Inform.Debug((string)d["ot"]);                    
			}, "json");                    
		}

		public static void LoveCopy(jQueryEvent e)
		{       
			Surface.Spinner(true);
			jQuery.Post("/files/belrinia/App/site.build.php", new Dictionary("cmd", "copyToLove", "password", BrowserUser.AdminPassword ?? ""), data => {
				Surface.Spinner(false);
				var d = (Dictionary) data;
				Inform.Debug((string)d["ot"]);                    
			}, "json");                    
		}

		public static void ShowLogs(jQueryEvent e)
		{
			var div = jQuery.FromHtml("<div class='ShowLogs'/>").AppendTo(Document.Body);
			// Removing the overlay div also removes the log table appended to it.
			jQuery.FromHtml("<button>done</button>").AppendTo(div).Click(a => div.Remove());
			new Await().AddAw(LocalExceptions.GetErrorLogsAw).AddDx(aw =>
				{
					var errorLogs = (List<Dictionary>) aw.Result;
					// Reversed in place so the newest entry comes first.
					errorLogs.Reverse();       // Retrieved descending instead of ascending
					Tables.AsTable(errorLogs, new TableOptions {skip=new List<string>("i", "b")}).AppendTo(div).AddClass("LogTable");
				}).Commit();
		}

	}




}
