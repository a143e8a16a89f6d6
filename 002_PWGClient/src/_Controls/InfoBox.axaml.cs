/*
 * Backs a popup info box whose bound state lives in the nested View class, which raises change
 * notifications for the UI. The constructor binds each instance to the single View held by
 * MainWindowUI.Instance, so every InfoBox shows the same state. The Cancel and action buttons
 * forward to callbacks that the caller stores on that View. A static timer lets the caller repeat
 * a check action on the UI dispatcher until it is stopped.
 */
using System;
using System.ComponentModel;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

using Material.Icons;

namespace Tabula.PWGClient;

public partial class InfoBox : UserControl
{
    /// <summary>
    /// Static, so all InfoBox instances share one timer and only one check action is scheduled at a
    /// time.
    /// </summary>
    private static DispatcherTimer? check_timer;

    public InfoBox()
    {
        InitializeComponent();
        // Must run after InitializeComponent; the click handlers below read this DataContext to
        // find the callbacks.
        DataContext = MainWindowUI.Instance.InfoBox;
    }

    private void bt_cancel_Click(object sender, RoutedEventArgs args)
    {
        // If the DataContext is not a View, or no callback is set, the click does nothing.
        if (DataContext is InfoBox.View view)
        {
            view.OnCancelButton?.Invoke();
        }
    }
    private void bt_action_Click(object sender, RoutedEventArgs args)
    {
        if (DataContext is InfoBox.View view)
        {
            view.OnActionButton?.Invoke();
        }
    }

    public static void StartCheckAction(Action action, double interval_seconds = 0.5)
    {
        // Stopping the old timer first keeps its ticks from running alongside the new one; a
        // second call replaces the first action.
        check_timer?.Stop();
        check_timer = new DispatcherTimer(TimeSpan.FromSeconds(interval_seconds), DispatcherPriority.Default, DispatcherTimerTickHandler);
        void DispatcherTimerTickHandler(object? e, EventArgs a)
        {
            action?.Invoke();
        }
    }
    public static void StopCheckAction()
    {
        // The stopped timer is kept; the next StartCheckAction creates a new one rather than
        // restarting it.
        check_timer?.Stop();
    }

    public class View : INotifyPropertyChanged
    {
        string button_text_close = "Cancel";

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public MainWindowUI Main => MainWindowUI.Instance;

        bool isVisible;
        public bool IsVisible
        {
            get => isVisible;
            // Each setter returns early on an equal value, so bindings get notified only on a real
            // change.
            set { if (isVisible == value) return; isVisible = value; OnPropertyChanged(nameof(IsVisible)); }
        }

        MaterialIconKind icon;
        public MaterialIconKind Icon
        {
            get => icon;
            set { if (icon == value) return; icon = value; OnPropertyChanged(nameof(Icon)); }
        }

        string? message;
        public string? Message
        {
            get => message;
            set { if (string.Equals(message, value, StringComparison.Ordinal)) return; message = value; OnPropertyChanged(nameof(Message)); }
        }

        string? error_message;
        public string? ErrorMessage
        {
            get => error_message;
            // IsErrorMessageVisible is derived from ErrorMessage, so it is notified here too;
            // going from null to "" still notifies, and visibility stays false.
            set { if (string.Equals(error_message, value, StringComparison.Ordinal)) return; error_message = value; OnPropertyChanged(nameof(IsErrorMessageVisible)); OnPropertyChanged(nameof(ErrorMessage)); }
        }

        public bool IsErrorMessageVisible => !string.IsNullOrEmpty(ErrorMessage);

        bool isCancelButtonVisible;
        public bool IsCancelButtonVisible
        {
            get => isCancelButtonVisible;
            set { if (isCancelButtonVisible == value) return; isCancelButtonVisible = value; OnPropertyChanged(nameof(IsCancelButtonVisible)); }
        }

        /// <summary>
        /// Backed by button_text_close, so it reads "Cancel" until it is set.
        /// </summary>
        public string? CancelButtonText
        {
            get => button_text_close;
            set { if (string.Equals(button_text_close, value, StringComparison.Ordinal)) return; button_text_close = value; OnPropertyChanged(nameof(CancelButtonText)); }
        }

        bool isActionButtonVisible;
        public bool IsActionButtonVisible
        {
            get => isActionButtonVisible;
            set { if (isActionButtonVisible == value) return; isActionButtonVisible = value; OnPropertyChanged(nameof(IsActionButtonVisible)); }
        }

        string? action_button_text;
        public string? ActionButtonText
        {
            get => action_button_text;
            set { if (string.Equals(action_button_text, value, StringComparison.Ordinal)) return; action_button_text = value; OnPropertyChanged(nameof(ActionButtonText)); }
        }

        Action? close_action;
        public Action? OnCancelButton
        {
            get => close_action;
            // Delegate equality compares target and method, so assigning an equal delegate raises
            // no notification.
            set { if (object.Equals(close_action, value)) return; close_action = value; OnPropertyChanged(nameof(OnCancelButton)); }
        }

        Action? action_button;
        public Action? OnActionButton
        {
            get => action_button;
            set { if (object.Equals(action_button, value)) return; action_button = value; OnPropertyChanged(nameof(OnActionButton)); }
        }
    }
}
