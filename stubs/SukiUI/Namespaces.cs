// Stand-in for SukiUI's namespaces SukiUI, SukiUI.Controls and SukiUI.Toasts (not served here): the editor names them
// in using lines but uses none of their types, so each child namespace holds only this marker to exist (and so SukiUI).
namespace SukiUI.Controls
{
    public static class SukiControls
    {
    }
}

namespace SukiUI.Toasts
{
    public static class SukiToasts
    {
    }
}
