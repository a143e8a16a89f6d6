// Stand-in for the maker's addition to Avalonia.HtmlRenderer (not served here): the folder the guide's relative
// links and images are taken from. The HtmlPanel here shows text only, so it keeps the value for its callers.
namespace TheArtOfDev.HtmlRenderer.Core.Handlers
{
    public static class TabulaExtensions
    {
        public static string BaseUri { get; set; }
    }
}
