using System.Html;
using System.Runtime.CompilerServices;
using jQueryApi;
using ZendeNex;

namespace VallaVo
{
    public static class RewritePage
    {
        /// <summary>
        /// Posts the page's current HTML to site.build.php as the site's home page; awp is done with
        /// true when the server answers result true, false otherwise.
        /// </summary>
        public static void StoreDocAw(Await awp)
        {
            jQuery.Ajax(new jQueryAjaxOptions
            {
                Url = Uri.Join(Project.Config.AppPath, "site.build.php"),
                Type = "POST",
                DataType = "json",
                Data = new Dictionary("cmd", "storeHomePage",
                                      "password", BrowserUser.AdminPassword ?? "",
                                      "html", "<!DOCTYPE html>\n" + Script.Literal("document.documentElement.outerHTML")),
                Success = (data, textStatus, request) => awp.Done(data != null && ((Dictionary) data)["result"] == (object) true),
                Error = (request, textStatus, error) =>
                {
                    Inform.Error("RewritePage.StoreDocAw {0}", textStatus);
                    awp.Done(false);
                }
            });
        }
    }
}
