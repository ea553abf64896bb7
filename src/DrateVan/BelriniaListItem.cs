/*
 * One list entry: its inner HTML, star level and enclosing list tag.
 */
namespace DrateVan
{
    public sealed class BelriniaListItem
    {
        public string Html = "";
        public double Stars;
        public string ListType = "ol";
    }
}
