using System.Windows;
using System.Windows.Controls;

namespace NORRAROClient.Controls
{
    /// <summary>
    /// Centred loading text, shown under content until that content draws over it.
    /// </summary>
    public class TextBusyIndicator : TextBlock
    {
        public TextBusyIndicator()
        {
            Text = "Loading...";
            HorizontalAlignment = HorizontalAlignment.Center;
            VerticalAlignment = VerticalAlignment.Center;
        }
    }
}
