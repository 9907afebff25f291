/*
 * Contract for comparing two ListView items on a given column index.
 */
using System.Windows.Forms;

namespace Custom.Component
{
    public interface IListViewComparer
    {
        int Compare(ListViewItem itemX, ListViewItem itemY, int column);
    }
}
