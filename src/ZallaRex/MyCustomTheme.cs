using System.Windows;
using System.Windows.Media;

namespace ZallaRex
{
    /// <summary>
    /// The program's chart theme, registered with the ThemeManager as "MyCustomTheme". It holds
    /// the brushes the program reads from it by key.
    /// </summary>
    public class MyCustomTheme : ResourceDictionary
    {
        public MyCustomTheme()
        {
            Add("GridBorderBrush", Brushes.Gray);
        }
    }
}
