/*
 * Shows a live log of pointer and tap events raised on this control, with a switch per event type.
 * InitializeComponent subscribes nine input events, and each handler checks the matching boolean
 * on EventList before formatting a line through one of the AddPointerEvent overloads. EventList is
 * set as the DataContext, so bindings on the page resolve against its toggles and its events
 * collection. New lines go to the front and the collection is trimmed to 100 entries.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using System.Collections.ObjectModel;

namespace Tabula.PWGClient;


public partial class PointerTestPage : UserControl
{
    public PointerTestPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The initializer runs before the constructor body, so the instance already exists when
    /// InitializeComponent attaches handlers and assigns it as DataContext.
    /// </summary>
    public EventList event_list { get; set; } = new();

    /// <summary>
    /// The XAML is loaded before handlers are attached and DataContext is set. Capture-lost entries
    /// carry no position, because they use the overload without a visual. Tapped and DoubleTapped
    /// log only their names.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);

        PointerEntered += (s, e) => { if (event_list.PointerEntered) event_list.AddPointerEvent("PointerEntered", this, e); };
        PointerMoved += (s, e) => { if (event_list.PointerMoved) event_list.AddPointerEvent("PointerMoved", this, e); };
        PointerExited += (s, e) => { if (event_list.PointerExited) event_list.AddPointerEvent("PointerExited", this, e); };
        PointerPressed += (s, e) => { if (event_list.PointerPressed) event_list.AddPointerEvent("PointerPressed", this, e); };
        PointerReleased += (s, e) => { if (event_list.PointerReleased) event_list.AddPointerEvent("PointerReleased", this, e); };
        PointerWheelChanged += (s, e) => { if (event_list.PointerWheelChanged) event_list.AddPointerEvent("PointerWheelChanged", this, e); };
        PointerCaptureLost += (s, e) => { if (event_list.PointerCaptureLost) event_list.AddPointerEvent("PointerCaptureLost", e); };
        Tapped += (s, e) => { if (event_list.Tapped) event_list.AddPointerEvent("Tapped"); };
        DoubleTapped += (s, e) => { if (event_list.DoubleTapped) event_list.AddPointerEvent("DoubleTapped"); };

        DataContext = event_list;
    }

    /// <summary>
    /// Holds the on-screen log together with one toggle per subscribed event, each raising change
    /// notifications for bindings.
    /// </summary>
    public class EventList : BasePropertyChanged
    {
        public ObservableCollection<string> events
        {
            get
            {
                return events_;
            }

            set
            {
                // ObservableCollection does not override Equals, so this is a reference check:
                // assigning the same instance again raises no notification.
                if (Equals(events_, value))
                {
                    return;
                }

                events_ = value;
                RaisePropertyChanged(nameof(events));
            }
        }
        private ObservableCollection<string> events_ = new ObservableCollection<string>();

        /// <summary>
        /// Every toggle defaults to true, so all nine events are logged until a binding turns one
        /// off. Like the other toggles, the setter notifies only when the value actually changes.
        /// </summary>
        public bool PointerEntered
        {
            get
            {
                return this.PointerEntered_;
            }

            set
            {
                if (this.PointerEntered_ == value)
                {
                    return;
                }

                this.PointerEntered_ = value;
                this.RaisePropertyChanged(nameof(this.PointerEntered));
            }
        }
        private bool PointerEntered_ = true;

        public bool PointerMoved
        {
            get
            {
                return this.PointerMoved_;
            }

            set
            {
                if (this.PointerMoved_ == value)
                {
                    return;
                }

                this.PointerMoved_ = value;
                this.RaisePropertyChanged(nameof(this.PointerMoved));
            }
        }
        private bool PointerMoved_ = true;

        public bool PointerExited
        {
            get
            {
                return this.PointerExited_;
            }

            set
            {
                if (this.PointerExited_ == value)
                {
                    return;
                }

                this.PointerExited_ = value;
                this.RaisePropertyChanged(nameof(this.PointerExited));
            }
        }
        private bool PointerExited_ = true;

        public bool PointerPressed
        {
            get
            {
                return this.PointerPressed_;
            }

            set
            {
                if (this.PointerPressed_ == value)
                {
                    return;
                }

                this.PointerPressed_ = value;
                this.RaisePropertyChanged(nameof(this.PointerPressed));
            }
        }
        private bool PointerPressed_ = true;

        public bool PointerReleased
        {
            get
            {
                return this.PointerReleased_;
            }

            set
            {
                if (this.PointerReleased_ == value)
                {
                    return;
                }

                this.PointerReleased_ = value;
                this.RaisePropertyChanged(nameof(this.PointerReleased));
            }
        }
        private bool PointerReleased_ = true;

        public bool PointerWheelChanged
        {
            get
            {
                return this.PointerWheelChanged_;
            }

            set
            {
                if (this.PointerWheelChanged_ == value)
                {
                    return;
                }

                this.PointerWheelChanged_ = value;
                this.RaisePropertyChanged(nameof(this.PointerWheelChanged));
            }
        }
        private bool PointerWheelChanged_ = true;

        public bool PointerCaptureLost
        {
            get
            {
                return this.PointerCaptureLost_;
            }

            set
            {
                if (this.PointerCaptureLost_ == value)
                {
                    return;
                }

                this.PointerCaptureLost_ = value;
                this.RaisePropertyChanged(nameof(this.PointerCaptureLost));
            }
        }
        private bool PointerCaptureLost_ = true;

        public bool Tapped
        {
            get
            {
                return this.Tapped_;
            }

            set
            {
                if (this.Tapped_ == value)
                {
                    return;
                }

                this.Tapped_ = value;
                this.RaisePropertyChanged(nameof(this.Tapped));
            }
        }
        private bool Tapped_ = true;

        public bool DoubleTapped
        {
            get
            {
                return this.DoubleTapped_;
            }

            set
            {
                if (this.DoubleTapped_ == value)
                {
                    return;
                }

                this.DoubleTapped_ = value;
                this.RaisePropertyChanged(nameof(this.DoubleTapped));
            }
        }
        private bool DoubleTapped_ = true;

        public void AddPointerEvent(string event_desc, Avalonia.Visual visual, PointerEventArgs args)
        {
            // Positions are taken relative to the given visual, which is the page itself in every
            // call shown.
            var pos = args.GetPosition(visual);
            // F0 rounds the coordinates to whole numbers, so a point at (12.4, 80.6) is written as
            // "Pos:(12,81)", after the pointer id, pointer type and update kind.
            var desc = $"{event_desc} Id:{args.Pointer.Id} {args.Pointer.Type} {args.GetCurrentPoint(visual).Properties.PointerUpdateKind} Pos:({pos.X:F0},{pos.Y:F0})";
            // Only wheel events carry a Delta. The same overload serves all pointer events, so the
            // type is tested at runtime.
            if (args is PointerWheelEventArgs)
            {
                desc += $" Delta:{(args as PointerWheelEventArgs).Delta}";
            }
            // Inserting at index 0 keeps the newest entry at the top of the list.
            events.Insert(0, desc);
            _limit_events();
        }

        public void AddPointerEvent(string event_desc, PointerCaptureLostEventArgs args)
        {
            events.Insert(0, $"{event_desc} Id:{args.Pointer.Id} {args.Pointer.Type} CAPTURE LOST");
            _limit_events();
        }

        public void AddPointerEvent(string desc)
        {
            events.Insert(0, desc);
            _limit_events();
        }

        /// <summary>
        /// Only one item is removed per call. This is enough because every add inserts exactly one
        /// entry first, so a full log of 100 grows to 101 and drops back to 100 by losing its
        /// oldest, last entry.
        /// </summary>
        private void _limit_events()
        {
            if (events.Count > 100)
            {
                events.RemoveAt(events.Count - 1);
            }
        }
    }
}
