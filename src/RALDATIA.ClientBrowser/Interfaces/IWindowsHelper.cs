/*
 * Declares one operation for raising a WPF window to the front.
 */
using System.Windows;

namespace RALDATIA.ClientBrowser.Interfaces
{
    public interface IWindowsHelper
    {
        void BringWindowToForeground(Window window);
    }
}
