/*
 * Edits an integer with a slider, a two-digit hex text box and six check boxes for printer
 * extension values. Moving the slider rewrites the hex text. Typing a hex digit or leaving the box
 * parses the text back into the slider. Checking a box sets the slider to that extension's number.
 * The check boxes are set from the slider only when its maximum is 6.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Tabula.PWGClient.Enums;

namespace Tabula.PWGClient.Controls;

partial class IntegerPropertyView : UserControl
{
    public IntegerPropertyView()
    {
        InitializeComponent();

        if (slider.Maximum == 6)
        {
            hex1.IsChecked = (PrinterExtension)slider.Value == PrinterExtension.LM_PEX_OPOS2;
            hex2.IsChecked = (PrinterExtension)slider.Value == PrinterExtension.LM_PEX_UPOS1;
            hex3.IsChecked = (PrinterExtension)slider.Value == PrinterExtension.LM_PEX;
            hex4.IsChecked = (PrinterExtension)slider.Value == PrinterExtension.LM_PEX_UPOS2;
            hex5.IsChecked = (PrinterExtension)slider.Value == PrinterExtension.LM_PEX_SP500;
            hex6.IsChecked = (PrinterExtension)slider.Value == PrinterExtension.LM_PEX_LEARNING;
        }
    }

    private void Slider_ValueChanged(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // X2 gives uppercase hex padded to two digits, so 10 shows as 0A.
        hex.Text = ((int)slider.Value).ToString("X2");
    }

    private void InputElement_OnTextInput(object? sender, TextInputEventArgs e)
    {
        if (e.Text?.Length == 1 && Tool.IsHex(e.Text))
        {
            // Joins the current text with the typed character, so 0A plus F parses as 0AF = 175.
            // If parsing fails, value stays 0 and the slider is set to 0.
            _ = int.TryParse(hex.Text + e.Text, System.Globalization.NumberStyles.HexNumber, null, out int value);
            slider.Value = value;
        }
    }

    private void InputElement_OnLostFocus(object? sender, RoutedEventArgs e)
    {
        _ = int.TryParse(hex.Text, System.Globalization.NumberStyles.HexNumber, null, out int value);
        slider.Value = value;
    }

    private void CheckBox_Switch(object? sender, RoutedEventArgs e)
    {
        // Matches the box's Content against enum member names. A null sender or an unmatched
        // Content leaves the slider unchanged.
        switch (((CheckBox?)sender)?.Content)
        {
            case nameof(PrinterExtension.LM_PEX_LEARNING):
                slider.Value = (int)PrinterExtension.LM_PEX_LEARNING;
                break;
            case nameof(PrinterExtension.LM_PEX_OPOS2):
                slider.Value = (int)PrinterExtension.LM_PEX_OPOS2;
                break;
            case nameof(PrinterExtension.LM_PEX_SP500):
                slider.Value = (int)PrinterExtension.LM_PEX_SP500;
                break;
            case nameof(PrinterExtension.LM_PEX_UPOS1):
                slider.Value = (int)PrinterExtension.LM_PEX_UPOS1;
                break;
            case nameof(PrinterExtension.LM_PEX):
                slider.Value = (int)PrinterExtension.LM_PEX;
                break;
            case nameof(PrinterExtension.LM_PEX_UPOS2):
                slider.Value = (int)PrinterExtension.LM_PEX_UPOS2;
                break;
        };
    }
}
