using System.Windows.Forms;

namespace Custom.Component
{
    public class ListViewNumberComparer : IListViewComparer
    {
        public int Compare(ListViewItem itemX, ListViewItem itemY, int column)
        {
            int valueX;
            // Non-integer text on X returns -1 before Y is checked. Two non-numbers therefore give
            // -1, not 0.
            if(!int.TryParse(itemX.SubItems[column].Text.ToString(), out valueX)) return -1;
            int valueY;
            if(!int.TryParse(itemY.SubItems[column].Text.ToString(), out valueY)) return 1;
            if(valueX < valueY) return -1;
            else if(valueX > valueY) return 1;
            return 0;
        }
    }
}
