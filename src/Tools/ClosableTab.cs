using System.Windows;
using System.Windows.Controls;

namespace ALVOTOR.Tools
{
    /// <summary>
    /// Tab of a page: the header is a CloseableHeader showing Title; its close button raises
    /// CloseTab. The tab does not remove itself, Item.Close does.
    /// </summary>
    public class ClosableTab : TabItem
    {
        public event RoutedEventHandler CloseTab;

        public ClosableTab()
        {
            CloseableHeader header = new CloseableHeader();
            header.button_close.Click += (s, e) => CloseTab?.Invoke(this, e);
            Header = header;
        }

        public string Title
        {
            get { return ((CloseableHeader)Header).label_TabTitle.Content as string; }
            set { ((CloseableHeader)Header).label_TabTitle.Content = value; }
        }
    }
}
