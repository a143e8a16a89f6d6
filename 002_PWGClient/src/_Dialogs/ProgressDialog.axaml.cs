/*
 * Shows a modal dialog through DialogHostAvalonia whose message, progress bar, cancel button and
 * up to four choice buttons are driven by a ProgressDialogView bound as DataContext. The static
 * helpers build a view and pass it either to Show, which returns the dialog at once, or to
 * ShowAsync, which waits for the DialogHost result. Both link the view and dialog to each other,
 * start the view's Action through Execute, close any dialog already open under the same
 * identifier, and then open the new one. The static IsOpen flag is shared by every instance and
 * reflects the most recent open or close made through this class.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.TextInput;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using DialogHostAvalonia;

namespace Tabula.PWGClient;

public partial class ProgressDialog : UserControl
{
    public ProgressDialogView View;
    public string DialogIdentifier;
    public static bool IsOpen { get; private set; }
    
    public ProgressDialog()
    {
        InitializeComponent();
    }

    public static ProgressDialog Show(ProgressDialogView view, string identifier = "dialog")
    {
        ProgressDialog dialog = new ProgressDialog();
        dialog.View = view;
        view.Dialog = dialog;
        dialog.DialogIdentifier = identifier;
        // Execute runs before the old dialog is closed and before DataContext is set, so the
        // view's task can already be running when the dialog appears.
        dialog.Execute();
        _close_existing_dialog(identifier);
        dialog.DataContext = view;
        IsOpen = true;
        // The returned task is not awaited, so IsOpen stays true until Close runs or another
        // dialog replaces this one.
        DialogHost.Show(dialog, identifier);
        return dialog;
    }

    public static ProgressDialog ShowMessage(string message, string cancel_button_text = "", CancellationToken cancellation_token = new CancellationToken(), Action on_cancel_button_click = null, bool progress = false, bool show_logo = false, string identifier = "dialog")
    {

        ProgressDialog dialog = Show(new ProgressDialogView
        {
            ShowLogo = show_logo,
            Message = message,
            ShowProgress = progress,
            IsProgressIndeterminate = true,
            ShowCancelButton = !string.IsNullOrEmpty(cancel_button_text),
            CancellationToken = cancellation_token,
            CancelText = cancel_button_text,
            OnCancelButtonClicked = on_cancel_button_click
        }, identifier);
        
        return dialog;
    }

    /// <summary>
    /// The cancel button is the only button, and clicking it calls Close with no result, so the
    /// awaited value is null in that case.
    /// </summary>
    public static async Task<object> ShowMessageAsync(string message, string cancel_button_text = "OK", bool show_logo = false, string identifier = "dialog") =>
        await ShowAsync(new ProgressDialogView
        {
            ShowLogo = show_logo,
            Message = message,
            ShowProgress = false,
            ShowCancelButton = true,
            CancelText = cancel_button_text
        }, identifier);
    
    /// <summary>
    /// With an empty cancel_button_text no button is shown, so the dialog can close only through
    /// the view or another caller.
    /// </summary>
    public static async Task<object> ShowProgressAsync(string message, Func<CancellationToken, Task> action, string cancel_button_text = "", string identifier = "dialog") =>
        await ShowAsync(new ProgressDialogView
        {
            Message = message,
            IsProgressIndeterminate = true,
            Action = action,
            ShowCancelButton = !string.IsNullOrEmpty(cancel_button_text),
            CancelText = cancel_button_text,
            CloseOnTaskFinish = true
        }, identifier);

    public enum Choice { None, Choice1, Choice2, Choice3, Choice4 }
    /// <summary>
    /// Missing or empty texts hide their buttons. For example, {"Yes", "", "No"} shows buttons 1
    /// and 3, and clicking "No" returns Choice3.
    /// </summary>
    public static async Task<Choice> ShowChoicesAsync(string message, string[] choice_texts, string identifier = "dialog")
    {
        object result = await ShowAsync(new ProgressDialogView
        {
            Message = message,
            ShowProgress = false,
            ShowChoicePanel = true,
            ShowCancelButton = false,
            ShowChoice1Button = choice_texts.Length > 0 && !string.IsNullOrEmpty(choice_texts[0]),
            ShowChoice2Button = choice_texts.Length > 1 && !string.IsNullOrEmpty(choice_texts[1]),
            ShowChoice3Button = choice_texts.Length > 2 && !string.IsNullOrEmpty(choice_texts[2]),
            ShowChoice4Button = choice_texts.Length > 3 && !string.IsNullOrEmpty(choice_texts[3]),
            Choice1Text = choice_texts.Length > 0 ? choice_texts[0] : "",
            Choice2Text = choice_texts.Length > 1 ? choice_texts[1] : "",
            Choice3Text = choice_texts.Length > 2 ? choice_texts[2] : "",
            Choice4Text = choice_texts.Length > 3 ? choice_texts[3] : "",
            CloseOnTaskFinish = true
        }, identifier);
        // A null result, such as when another dialog replaced this one, maps to None. Otherwise
        // the boxed Choice passed by bt_choice_Click is unboxed.
        return result == null ? Choice.None : (Choice)result;
    }

    public static async Task<object> ShowAsync(ProgressDialogView view, string identifier = "dialog")
    {
        ProgressDialog dialog = new ProgressDialog();
        dialog.View = view;
        view.Dialog = dialog;
        dialog.DialogIdentifier = identifier;
        // When the third choice is shown, the choice buttons stack vertically.
        if (view.ShowChoice3Button)
            dialog.stackpanel_choice.Orientation = Avalonia.Layout.Orientation.Vertical;
        dialog.Execute();
        _close_existing_dialog(identifier);
        dialog.DataContext = view;
        IsOpen = true;
        var result = await DialogHost.Show(dialog, identifier);
        // Rechecks the host instead of setting false, because another dialog may have opened under
        // this identifier while this one was awaited.
        IsOpen = DialogHost.IsDialogOpen(identifier);
        return result;
    }

    private static void _close_existing_dialog(string identifier = "dialog")
    {
        // IsOpen is reset only if a dialog was actually open.
        if (DialogHost.IsDialogOpen(identifier))
        {
            DialogHost.Close(identifier);
            IsOpen = false;
        }
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
    }

    protected void Execute()
    {
        // The task starts only if an Action is set, and it receives the view's token.
        if (View.Action != null)
            View.StartTask(View.CancellationToken);
    }

    /// <summary>
    /// Switches the bar to determinate and truncates the value, so 42.9 displays as 42.
    /// </summary>
    public void SetProgress(double progress)
    {
        View.IsProgressIndeterminate = false;
        View.ShowProgress = true;
        View.ProgressValue = (int)progress;
    }

    
    // close dialog
    private bool _is_closed = false;
    public void Close(object result = null)
    {
        // Only the first call reaches DialogHost, so a button click and another Close call cannot
        // close the host twice.
        if (_is_closed)
            return;
        
        _is_closed = true;
        IsOpen = false;
        // Invoke runs the close on the UI thread, so Close can be called from a background task.
        Dispatcher.UIThread.Invoke(() => DialogHost.Close(DialogIdentifier, result));
    }

    private void bt_cancel_Click(object sender, RoutedEventArgs args)
    {
        // The callback runs before the dialog closes.
        View.OnCancelButtonClicked?.Invoke();
        Close();
    }

    private void bt_choice_Click(object sender, RoutedEventArgs args)
    {
        // The button's Tag picks the result. A sender that is not a Button, or any other tag,
        // falls through to None.
        var semantic_tag = (sender as Button)?.Tag as string;
        switch (semantic_tag)
        {
            case "1": Close(Choice.Choice1); return;
            case "2": Close(Choice.Choice2); return;
            case "3": Close(Choice.Choice3); return;
            case "4": Close(Choice.Choice4); return;
        }
        
        Close(Choice.None);
    }

}
