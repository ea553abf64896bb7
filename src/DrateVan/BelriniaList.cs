/*
 * Converts list items in the editor's DOM into a dictionary of BelriniaListItem keyed by position,
 * and converts such a dictionary back into one HTML list string. ListFromDom reads each item's
 * markup, the list tag and the star level; ConvertToHtml rebuilds a single list element from the
 * first entry's tag. Instances carry the list data and its id for subclasses.
 */
using System.Collections.Generic;
using jQueryApi;
using ZendeNex;
using System;

namespace DrateVan
{
    [IgnoreNamespace]
    public class BelriniaList
    {
        static BelriniaList()
        {
            // Registers false as the default for the local flag that BelriniaListControl checks
            // before each autosave tick.
            Storage.DefaultLocal("@HaltListTicks", false);
        }

        public static Dictionary<string, BelriniaListItem> ListFromDom(jQueryObject items)
        {
            var list = new Dictionary<string, BelriniaListItem>();
            if (items == null || items.Length == 0) return list;

            try
            {
                // The list type comes from the first item's parent tag, lowercased (for example
                // "ol" or "ul"), and is applied to every item.
                var tag = items.First().Parent()[0].TagName.ToLowerCase();
                items.Each((i, itmEl) =>
                {
                    var el = jQuery.FromElement(itmEl);
                    if (itmEl == null || el.Length == 0) return true;

                    var item = new BelriniaListItem
                    {
                        Html = el.GetHtml(),
                        ListType = tag,
                        Stars = BelriniaStar.GetLevel(el)
                    };
                    // Keys are the item index as text ("0", "1" and so on), following DOM order.
                    list[i.ToString()] = item;
                    return true;
                });
            }
            catch (Exception e)
            {
                // If an exception occurs, the items read before it are still returned.
                Inform.Error("BelriniaList.ListFromDom() {0}", e);
            }
            return list;
        }

        public static string ConvertToHtml(Dictionary<string, BelriniaListItem> list)
        {
            var tag = "ol";
            var li = "<ol>";
            try
            {
                foreach (var kv in list)
                {
                    // Only the first entry's ListType sets the tag, and an empty one falls back to
                    // "ol". For example, two "ul" items with Html "a" and "b" give
                    // "<ul><li>a</li><li>b</li></ul>".
                    tag = kv.Value.ListType;
                    if (!String.IsNullOrEmpty(tag)) li = "<" + tag + ">";
                    else tag = "ol";
                    break;
                }
                if (list.Count > 0)
                {
                    foreach (var kv in list)
                        li += "<li>" + (kv.Value.Html ?? "") + "</li>";
                }
                else
                {
                    // An empty dictionary gives "<ol><li></li></ol>".
                    li += "<li></li>";
                }
                li += "</"+tag+">";
            }
            catch (Exception e)
            {
                Script.Literal("debugger");
                Inform.Error("BelriniaList.ConvertToHtml() {0}", e);
                // Any failure falls back to a single empty ordered list.
                li = "<ol><li></li></ol>";
            }
            return li;
        }

        public Dictionary<string, BelriniaListItem> Data = new Dictionary<string, BelriniaListItem>();
        public string ListId;

    }
}
