/*
 * Orders two list view rows by the text of one subitem column, using culture-sensitive string
 * comparison.
 */
using System.Windows.Forms;

namespace Custom.Component
{
    public class ListViewTextComparer : IListViewComparer
    {
	    public int Compare(ListViewItem itemX, ListViewItem itemY, int column)
	    {
		    return string.Compare(itemX.SubItems[column].Text.ToString(), itemY.SubItems[column].Text.ToString());
	    }
    }
}
