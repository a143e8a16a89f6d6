/*
 * Builds a two-column property row and provides a hex-text check. OnInitialized falls back to Tag
 * for the row's key when none was set, then renders only if Validate accepts it. Render puts each
 * non-null control of _els into the grid column of its index and makes that grid the content.
 */
using System;
using System.Linq;
using Avalonia.Controls;

namespace Tabula.PWGClient.Controls
{
    // base of the property rows (LabelPropertyView): _els are the label and editor columns, _element the row's key
    public class PropertyView : UserControl
    {
        protected Control[] _els = new Control[2];
        protected object _element;

        protected override void OnInitialized()
        {
            base.OnInitialized();
            _element ??= Tag;
            if (Validate())
                Render();
        }

        protected virtual void Render()
        {
            // The label column is 70 pixels wide and the editor column takes the rest; a null
            // entry leaves its column empty.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("70,*") };
            for (int i = 0; i < _els.Length; i++)
            {
                if (_els[i] == null) continue;
                Grid.SetColumn(_els[i], i);
                grid.Children.Add(_els[i]);
            }
            Content = grid;
        }

        protected virtual bool Validate() => _element != null;
    }

    internal static class Tool
    {
        /// <summary>
        /// Null or empty text is not hex; otherwise every character must be 0-9, a-f or A-F.
        /// </summary>
        public static bool IsHex(string text) => !string.IsNullOrEmpty(text) && text.All(Uri.IsHexDigit);
    }
}

namespace Tabula.PWGClient.Enums
{
    // the printer extension the IntegerPropertyView slider picks (0..6)
    public enum PrinterExtension { LM_PEX, LM_PEX_OPOS2, LM_PEX_UPOS1, LM_PEX_UPOS2, LM_PEX_SP500, LM_PEX_LEARNING }
}
