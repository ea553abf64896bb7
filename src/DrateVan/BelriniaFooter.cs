/*
 * Replaces the page footer with a centered row of links built from the site's sitemap. Load adds
 * its style once, then fetches sitemap.xml and, in the response callback, empties each
 * div.wsite-footer and appends an AllFooter div of links, one per loc entry.
 */
using System;

using jQueryApi;

using ZendeNex;

namespace DrateVan
{
  // ----------------------------
  [IgnoreNamespace]
  public static class BelriniaFooter
  {
    // ---------------------------
    // Css added once.
    private const string Css =
    // --
@"
#AllFooter {
    text-align: center;
}
";


    // ----------------------------
    public static void Load()
    {
      MyCss.AddStyleOnce(typeof(BelriniaFooter).FullName, Css);

      var url = "sitemap.xml";

      jQuery.Get
             (
               url
               , (rs) =>
               {
                 jQuery.Select( "div.wsite-footer" ).Empty();
                 var data = jQuery.FromObject( rs );

                 var links = "";
                 foreach( var node in data.Find( "loc" ).ToList() )
                 {
                   var pageUrl = jQuery.FromElement( node ).GetText().Replace( "app.gamehub.example" , "www.gamehub.example" );
                   var pageName = Uri.End( pageUrl );
                   // Keeps only the text before the first dot, so "about.html" becomes "about".
                   pageName = pageName.Split( "." )[ 0 ];
                   if( pageName == "index" ) pageName = "home";
                   if( pageName != "index" )
                   {
                     // The bullet goes only between links, so the first link has no leading
                     // separator.
                     if( !String.IsNullOrEmpty( links ) ) links += " &#8226; ";
                     links += String.Format( "<a href='{0}'>{1}</a>" , pageUrl , pageName );
                   }
                 }

                 // The link string is empty when the sitemap has no loc entries, which leaves an
                 // empty AllFooter div.
                 jQuery.FromHtml( "<div id='AllFooter'/>" ).AppendTo( "div.wsite-footer" ).Append( links );
               }
             );
    }
  }
}
