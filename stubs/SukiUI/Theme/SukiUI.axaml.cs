// Stand-in for SukiUI's theme class (not served here): the Styles behind avares://SukiUI/Theme/SukiUI.axaml.
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace SukiUI
{
    public class SukiTheme : Styles
    {
        public SukiTheme()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
