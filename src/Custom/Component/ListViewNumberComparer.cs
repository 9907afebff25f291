/*
 * Orders two list view rows by the integer value of one subitem column, so "10" sorts after "9";
 * text that is not an int sorts before every number.
 */
using System.Windows.Forms;

namespace Custom.Component
{
    public class ListViewNumberComparer : IListViewComparer
    {
        public int Compare(ListViewItem itemX, ListViewItem itemY, int column)
        {
            int valueX;
            // Non-integer text sorts before numbers, and two non-numbers compare equal.
            if(!int.TryParse(itemX.SubItems[column].Text.ToString(), out valueX)) return int.TryParse(itemY.SubItems[column].Text.ToString(), out _) ? -1 : 0;
            int valueY;
            // Here X is a number, so it sorts after non-numeric Y.
            if(!int.TryParse(itemY.SubItems[column].Text.ToString(), out valueY)) return 1;
            if(valueX < valueY) return -1;
            else if(valueX > valueY) return 1;
            return 0;
        }
    }
}
