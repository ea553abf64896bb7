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
      // Keyed by the full type name, so repeated loads add the style once.
      MyCss.AddStyleOnce(typeof(BelriniaFooter).FullName, Css);

      var url = "sitemap.xml";

      jQuery.Get
             (
               url
               , (rs) =>
               {
                 // The footer is cleared first, so only the built row of links is shown.
                 jQuery.Select( "div.wsite-footer" ).Empty();
                 var data = jQuery.FromObject( rs );

                 var x = "";
                 foreach( var node in data.Find( "loc" ).ToList() )
                 {
                   var xx = jQuery.FromElement( node ).GetText().Replace( "app.gamehub.example" , "www.gamehub.example" );
                   var yy = Uri.End( xx );
                   // Keeps the text before the first dot, e.g. "about.html" becomes "about".
                   yy = yy.Split( "." )[ 0 ];
                   if( yy == "index" ) yy = "home";
                   if( yy != "index" )
                   {
                     // The separator goes only between links, so the first link has no leading
                     // bullet.
                     if( !String.IsNullOrEmpty( x ) ) x += " &#8226; ";
                     x += String.Format( "<a href='{0}'>{1}</a>" , xx , yy );
                   }
                 }

                 jQuery.FromHtml( "<div id='AllFooter'/>" ).AppendTo( "div.wsite-footer" ).Append( x );
               }
             );
    }
  }
}
