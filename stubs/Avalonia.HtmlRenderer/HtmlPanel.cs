// Stand-in for Avalonia.HtmlRenderer's HtmlPanel (not served here): shows the text content of the HTML it is given
// (no layout, images or links), wrapped and scrollable.
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Metadata;
using static Avalonia.HtmlRenderer.HtmlText;

[assembly: XmlnsDefinition("https://github.com/avaloniaui", "TheArtOfDev.HtmlRenderer.Avalonia")]

namespace TheArtOfDev.HtmlRenderer.Avalonia
{
    public class HtmlPanel : ScrollViewer
    {
        public static readonly StyledProperty<string> TextProperty =
            AvaloniaProperty.Register<HtmlPanel, string>(nameof(Text));

        readonly TextBlock text_block = new TextBlock { TextWrapping = TextWrapping.Wrap };

        public HtmlPanel()
        {
            Content = text_block;
        }

        protected override Type StyleKeyOverride => typeof(ScrollViewer);

        public string Text
        {
            get => GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        /// <summary>
        /// Returns Text exactly as it was set; the library's HtmlPanel instead builds the HTML from
        /// its parsed DOM, with styles inlined.
        /// </summary>
        public string GetHtml()
        {
            return Text;
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == TextProperty)
                text_block.Text = ToPlainText(Text);
        }
    }
}
