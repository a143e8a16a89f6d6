// Stand-in for DialogHost.Avalonia's DialogHost (not served here): a control whose child is the normal content;
// Show(content[, identifier]) lays the content over it (on a dimmed layer) and completes with the result Close passes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;

namespace DialogHostAvalonia
{
    public class DialogHost : ContentControl
    {
        public static readonly StyledProperty<string> IdentifierProperty =
            AvaloniaProperty.Register<DialogHost, string>(nameof(Identifier));

        public static readonly StyledProperty<Thickness> DialogMarginProperty =
            AvaloniaProperty.Register<DialogHost, Thickness>(nameof(DialogMargin));

        public static readonly StyledProperty<bool> DisableOpeningAnimationProperty =
            AvaloniaProperty.Register<DialogHost, bool>(nameof(DisableOpeningAnimation));

        public static readonly StyledProperty<object> DialogContentProperty =
            AvaloniaProperty.Register<DialogHost, object>(nameof(DialogContent));

        public static readonly StyledProperty<bool> IsOpenProperty =
            AvaloniaProperty.Register<DialogHost, bool>(nameof(IsOpen));

        // hosts in the visual tree, in the order they were attached
        static readonly List<DialogHost> loaded_hosts = new List<DialogHost>();

        TaskCompletionSource<object> open_dialog;

        public DialogHost()
        {
            Template = new FuncControlTemplate<DialogHost>((host, scope) =>
            {
                var content = new ContentPresenter
                {
                    Name = "PART_ContentPresenter",
                    [!ContentPresenter.ContentProperty] = host[!ContentProperty],
                    [!ContentPresenter.ContentTemplateProperty] = host[!ContentTemplateProperty],
                };
                var dialog = new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    [!Border.BackgroundProperty] = host[!BackgroundProperty],
                    [!Border.MarginProperty] = host[!DialogMarginProperty],
                    Child = new ContentPresenter { [!ContentPresenter.ContentProperty] = host[!DialogContentProperty] },
                };
                var overlay = new Panel
                {
                    Background = new SolidColorBrush(Colors.Black, 0.5),
                    Children = { dialog },
                    [!IsVisibleProperty] = host[!IsOpenProperty],
                };
                return new Panel { Children = { content, overlay } };
            });
        }

        public string Identifier
        {
            get => GetValue(IdentifierProperty);
            set => SetValue(IdentifierProperty, value);
        }

        public Thickness DialogMargin
        {
            get => GetValue(DialogMarginProperty);
            set => SetValue(DialogMarginProperty, value);
        }

        // there is no opening animation here: kept for the XAML that sets it
        public bool DisableOpeningAnimation
        {
            get => GetValue(DisableOpeningAnimationProperty);
            set => SetValue(DisableOpeningAnimationProperty, value);
        }

        public object DialogContent
        {
            get => GetValue(DialogContentProperty);
            set => SetValue(DialogContentProperty, value);
        }

        public bool IsOpen
        {
            get => GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            loaded_hosts.Add(this);
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            loaded_hosts.Remove(this);
        }

        // without an identifier: the first host that was loaded (the main view's)
        static DialogHost GetHost(string identifier)
        {
            var host = identifier == null ? loaded_hosts.FirstOrDefault() : loaded_hosts.FirstOrDefault(h => h.Identifier == identifier);
            if (host == null)
                throw new InvalidOperationException($"No loaded DialogHost has the identifier '{identifier}'");
            return host;
        }

        public static Task<object> Show(object content)
        {
            return Show(content, null);
        }

        public static Task<object> Show(object content, string dialogIdentifier)
        {
            var host = GetHost(dialogIdentifier);

            // a dialog still open is replaced and ends without a result
            var previous = host.open_dialog;
            // The real DialogHost throws an InvalidOperationException when Show targets a host
            // that is already open, while this stub never throws in that case and ends the earlier
            // dialog's task with null.
            host.open_dialog = new TaskCompletionSource<object>();
            previous?.TrySetResult(null);

            host.DialogContent = content;
            host.IsOpen = true;
            return host.open_dialog.Task;
        }

        public static void Close(string dialogIdentifier)
        {
            Close(dialogIdentifier, null);
        }

        public static void Close(string dialogIdentifier, object parameter)
        {
            var host = GetHost(dialogIdentifier);
            var dialog = host.open_dialog;
            // With no dialog open this stub just returns, while the real Close throws an
            // InvalidOperationException saying the host is not open.
            if (dialog == null)
                return;

            host.open_dialog = null;
            host.IsOpen = false;
            host.DialogContent = null;
            dialog.TrySetResult(parameter);
        }

        public static bool IsDialogOpen(string dialogIdentifier)
        {
            return GetHost(dialogIdentifier).IsOpen;
        }
    }
}
