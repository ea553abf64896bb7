/*
 * Builds a jQuery table element from a list of dictionaries. Keys of the first item become header
 * cells, then each item adds one row of value cells. Keys named in the options' skip list are left
 * out of both.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using jQueryApi;

namespace ZendeNex
{
   public static class Tables
   {
      [AlternateSignature]
      public extern static jQueryObject AsTable(List<Dictionary> list);

      public static jQueryObject AsTable(List<Dictionary> list, TableOptions opt)
      {
         opt = opt ?? new TableOptions();
         // A null skip list is replaced so the Contains calls below never run on null.
         opt.skip = opt.skip ?? new List<string>();

         var table = jQuery.FromHtml("<table/>");
         int count = 0;
         jQueryObject row;

         foreach (Dictionary item in list)
         {
            // Only the first item supplies headers, so later items with other keys or another key
            // order give cells that do not line up with them.
            if (count++ == 0)
            {
               row = jQuery.FromHtml("<tr/>").AppendTo(table);
               foreach (KeyValuePair<string, object> pair in item)
               {
                  if (opt.skip.Contains(pair.Key))
                     continue;

                  jQuery.FromHtml("<th/>").Text(pair.Key).AppendTo(row);
               }
            }

            row = jQuery.FromHtml("<tr/>").AppendTo(table);
            foreach (KeyValuePair<string, object> pair in item)
            {
               if (opt.skip.Contains(pair.Key))
                  continue;

               // A null value becomes an empty cell, and Text inserts the value as text rather
               // than markup.
               jQuery.FromHtml("<td/>").Text((pair.Value ?? "").ToString()).AppendTo(row);
            }
         }

         // An empty list returns a table with no rows.
         return table;
      }
   }

   public sealed class TableOptions
   {
      public List<string> @skip;
   }
}
