/*
 * Builds in code the control tree for one structure item, and returns it from Build. The tree is
 * an expanded Expander whose header shows the item's name. Its body holds two flag checkboxes, a
 * colour row for experience mode, a colour row with an enable checkbox for game mode, and an
 * effects section with an add button and a list. The helper methods below create the repeated
 * labels, flag rows and colour pickers. FindResource and ToBrush resolve theme resources from the
 * owning App, or from the current Application when no App is found. The same serviceProvider is
 * handed on to StructureEffectTemplate.Build for every effect row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Material.Icons;
using Material.Icons.Avalonia;
using System;

namespace Tabula.PWGClient
{
    public partial class App : Application
    {
        private partial class StructureTemplate
        {
            /// <summary>
            /// All bindings created here have no source, so they resolve against the DataContext of
            /// the returned tree. A null serviceProvider leaves root null, and resources then come
            /// from Application.Current.
            /// </summary>
            public static object Build(IServiceProvider serviceProvider)
            {
                App root = null;
                // The root object is only used when it is an App; any other root leaves root null.
                if (serviceProvider?.GetService(typeof(IRootObjectProvider)) is IRootObjectProvider rootProvider)
                    root = rootProvider.RootObject as App;

                // Row 0 is Auto-sized and gets no child, so it collapses; the expander takes the
                // star row and fills the rest.
                var layoutRoot = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };

                var expander = new Expander
                {
                    ExpandDirection = ExpandDirection.Down,
                    IsExpanded = true,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                Grid.SetRow(expander, 1);
                layoutRoot.Children.Add(expander);

                // header with the element name
                var header = new Grid { Background = new SolidColorBrush(Color.FromUInt32(0xFF0000FF)) };
                var nameText = new TextBlock();
                // Shows the item's Name property as the expander header text.
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                header.Children.Add(nameText);
                expander.Header = header;

                var content = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    Margin = new Thickness(0, 10, 0, 0)
                };
                expander.Content = content;

                // flags
                var flagsPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 10, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                content.Children.Add(flagsPanel);
                flagsPanel.Children.Add(CreateFlagRow("Is Mask", "is_mask"));
                flagsPanel.Children.Add(CreateFlagRow("Is Physical", "is_physical"));

                // color in experience mode
                var experienceColorRow = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,*"),
                    Margin = new Thickness(0, 10, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Visible only while Main.IsExperience is true; the picker in this row edits
                // params0.color, the same value the game-mode picker edits.
                experienceColorRow.Bind(Visual.IsVisibleProperty, new Binding("Main.IsExperience"));
                content.Children.Add(experienceColorRow);
                experienceColorRow.Children.Add(CreatePropertyLabel("Color", 0));
                experienceColorRow.Children.Add(CreateColorPicker(root, 1));

                // color in game mode
                var gameColorRow = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,*"),
                    Margin = new Thickness(0, 10, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Visible only while Main.IsGame is true.
                gameColorRow.Bind(Visual.IsVisibleProperty, new Binding("Main.IsGame"));
                content.Children.Add(gameColorRow);

                var colorEnableCheck = new CheckBox();
                Grid.SetColumn(colorEnableCheck, 0);
                // The checkbox and the picker's IsEnabled both bind to params0.color_enable, so
                // toggling the checkbox turns the picker on or off at once.
                colorEnableCheck.Bind(ToggleButton.IsCheckedProperty, new Binding("params0.color_enable"));
                gameColorRow.Children.Add(colorEnableCheck);

                gameColorRow.Children.Add(CreatePropertyLabel("Color", 1));

                var gameColorPicker = CreateColorPicker(root, 2);
                gameColorPicker.Bind(InputElement.IsEnabledProperty, new Binding("params0.color_enable"));
                gameColorRow.Children.Add(gameColorPicker);

                // effects
                var effectsGrid = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,1,*"),
                    Margin = new Thickness(10, 10, 10, 10)
                };
                // Hides the whole effects section, header and list, unless
                // Main.CanAddStructureEffects is true.
                effectsGrid.Bind(Visual.IsVisibleProperty, new Binding("Main.CanAddStructureEffects"));
                content.Children.Add(effectsGrid);

                // effectsTitle sets no column, so it sits in column 0, the star column, and the
                // Auto column stays empty.
                var effectsHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                Grid.SetRow(effectsHeader, 0);
                // ToBrush accepts either a Color or a brush resource; anything else leaves the
                // background null.
                effectsHeader.Background = ToBrush(FindResource(root, "FakeBackground"));
                effectsGrid.Children.Add(effectsHeader);

                // The 15-wide first column matches the 15-wide icon, and the 25-wide last column
                // holds the add button.
                var effectsTitle = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("15,*,25"),
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                effectsHeader.Children.Add(effectsTitle);

                var effectsIcon = new MaterialIcon
                {
                    Width = 15,
                    Height = 15,
                    Kind = (MaterialIconKind)3024,
                    Margin = new Thickness(0, 0, 5, 0)
                };
                Grid.SetColumn(effectsIcon, 0);
                effectsTitle.Children.Add(effectsIcon);

                var effectsText = new TextBlock
                {
                    Text = "Effects",
                    FontWeight = FontWeight.Bold,
                    FontSize = 14,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Left,
                    Margin = new Thickness(3, 3, 3, 3)
                };
                Grid.SetColumn(effectsText, 1);
                effectsTitle.Children.Add(effectsText);

                // A Border acts as the add button: it has no click event, so the press is handled
                // through PointerPressed, and the Rounded class lets styles shape it.
                var addEffectButton = new Border();
                Grid.SetColumn(addEffectButton, 2);
                addEffectButton.Classes.Add("Rounded");
                addEffectButton.Background = ToBrush(FindResource(root, "SukiPrimaryColor"));
                // Presses are sent to the handler on the App instance found through the root
                // provider.
                addEffectButton.PointerPressed += root.bt_structure_effects_add_pressed;
                addEffectButton.Child = new MaterialIcon
                {
                    Width = 20,
                    Height = 20,
                    Kind = (MaterialIconKind)5238,
                    Margin = new Thickness(0, 0, 0, 0),
                    Padding = new Thickness(3, 3, 3, 3)
                };
                effectsTitle.Children.Add(addEffectButton);

                var effectsList = new ItemsControl
                {
                    Background = new SolidColorBrush(Color.FromUInt32(0x00FFFFFF)),
                    Margin = new Thickness(0, 5, 0, 0)
                };
                // Row 2 is the list; row 1 between header and list is a fixed one-unit gap.
                Grid.SetRow(effectsList, 2);
                effectsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("effects"));
                // Each effect item gets a freshly built tree; the item and nameScope arguments are
                // ignored, so the effect template binds through the DataContext it receives.
                effectsList.ItemTemplate = new FuncDataTemplate<object>((item, nameScope) => (Control)StructureEffectTemplate.Build(serviceProvider));
                effectsGrid.Children.Add(effectsList);

                return layoutRoot;
            }

            /// <summary>
            /// Lays out a label in column 0 and a checkbox in column 1 of two equal columns, with
            /// the checkbox bound to bindingPath on the current DataContext.
            /// </summary>
            private static Grid CreateFlagRow(string label, string bindingPath)
            {
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
                row.Children.Add(CreatePropertyLabel(label, 0));

                var check = new CheckBox();
                Grid.SetColumn(check, 1);
                check.Classes.Add("property");
                check.Bind(ToggleButton.IsCheckedProperty, new Binding(bindingPath));
                row.Children.Add(check);

                return row;
            }

            /// <summary>
            /// Places the label in the given grid column and marks it with the property style
            /// class.
            /// </summary>
            private static TextBlock CreatePropertyLabel(string text, int column)
            {
                var label = new TextBlock
                {
                    Text = text,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(label, column);
                label.Classes.Add("property");
                return label;
            }

            /// <summary>
            /// Hides the hex input, palette, components, model selector, accent colours and
            /// spectrum. The picker is bound to params0.color through the HexColorConverterRGBA
            /// resource.
            /// </summary>
            private static ColorPicker CreateColorPicker(App root, int column)
            {
                var picker = new ColorPicker
                {
                    IsHexInputVisible = false,
                    ColorModel = ColorModel.Hsva,
                    ColorSpectrumShape = ColorSpectrumShape.Box,
                    IsColorPaletteVisible = false,
                    IsColorComponentsVisible = false,
                    IsColorModelVisible = false,
                    IsAccentColorsVisible = false,
                    IsColorSpectrumVisible = false
                };
                Grid.SetColumn(picker, column);
                picker.Bind(ColorView.ColorProperty, new Binding("params0.color")
                {
                    Converter = (IValueConverter)FindResource(root, "HexColorConverterRGBA")
                });
                return picker;
            }

            /// <summary>
            /// Prefers the App passed in, falls back to Application.Current, and returns null when
            /// neither is available.
            /// </summary>
            private static object FindResource(App root, string key)
            {
                IResourceHost host = root ?? Application.Current;
                return host?.FindResource(key);
            }

            /// <summary>
            /// Wraps a Color in a new SolidColorBrush, passes an IBrush through unchanged, and
            /// returns null for anything else, including null.
            /// </summary>
            private static IBrush ToBrush(object resource)
            {
                if (resource is Color color)
                    return new SolidColorBrush(color);
                return resource as IBrush;
            }
        }
    }
}
