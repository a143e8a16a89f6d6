/*
 * Registers the data templates that turn each view type into controls, and builds one of those
 * rows, the structure-effect row, in code. Each builder reaches the App through RootProvider, an
 * IServiceProvider whose only service is the root object. The App supplies resources, event
 * handlers and child content.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using Tabula.PMCore;

namespace Tabula.PWGClient
{
    public partial class App : Application
    {
        // the template builders, registered for the view type each one shows (most derived types first)
        void RegisterDataTemplates()
        {
            // One provider is shared by every builder that takes a service provider.
            var root = new RootProvider(this);
            DataTemplates.Add(new FuncDataTemplate<StructureView>((_, _) => (Control)StructureTemplate.Build(root)));
            DataTemplates.Add(new FuncDataTemplate<StructureEffectView>((_, _) => (Control)StructureEffectTemplate.Build(root)));
            DataTemplates.Add(new FuncDataTemplate<EntityView>((_, _) => BuildEntityView()));
            DataTemplates.Add(new FuncDataTemplate<CursorView>((_, _) => (Control)CursorTemplate.Build(root)));
            DataTemplates.Add(new FuncDataTemplate<OutputSurfaceView>((_, _) => (Control)ProjectionSurfaceTemplate.Build(root)));
            DataTemplates.Add(new FuncDataTemplate<ButtonFieldView>((_, _) => BuildEntityFieldButton()));
            DataTemplates.Add(new FuncDataTemplate<IntegerFieldView>((_, _) => BuildIntegerPropertyTemplate()));
            DataTemplates.Add(new FuncDataTemplate<FloatFieldView>((_, _) => BuildFloatPropertyTemplate()));
            // A FuncDataTemplate<T> also matches subclasses of T and the first match in the
            // collection wins, so if BoolCardsFieldView derives from BoolFieldView it must stay
            // above it.
            DataTemplates.Add(new FuncDataTemplate<BoolCardsFieldView>((_, _) => BuildBoolFieldRow()));
            DataTemplates.Add(new FuncDataTemplate<BoolFieldView>((_, _) => BuildBooleanPropertyTemplate()));
            DataTemplates.Add(new FuncDataTemplate<StringFieldView>((_, _) => BuildTextFieldRow()));
            DataTemplates.Add(new FuncDataTemplate<ChoiceFieldView>((_, _) => BuildChoicePropertyRow()));
            DataTemplates.Add(new FuncDataTemplate<ColorFieldView>((_, _) => BuildColorFieldRow()));
            DataTemplates.Add(new FuncDataTemplate<FileFieldView>((_, _) => BuildFileFieldRow()));
        }

        // what the template builders read the root object (this App) from
        class RootProvider : IServiceProvider, IRootObjectProvider
        {
            public RootProvider(App app) { RootObject = app; }
            public object RootObject { get; }
            public object IntermediateRootObject => RootObject;
            /// <summary>
            /// Any other service type yields null.
            /// </summary>
            public object GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
        }

        // one row of the structure's effects list: a header that expands it, a delete button, and the effect's fields
        private class StructureEffectTemplate
        {
            public static object Build(IServiceProvider serviceProvider)
            {
                // root is null unless the provider yields an App; the resource lookups below allow
                // for that with null-conditional calls.
                var root = (serviceProvider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as App;

                // "Auto,*": the header row sizes to its content and the fields take the remaining
                // height.
                var layoutRoot = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), Margin = new Thickness(0, 2, 0, 2) };

                // "*,25": the name fills the width and the delete icon sits in a fixed 25-pixel
                // column.
                var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,25") };
                header.Background = root?.FindResource("FieldGroupHeader") as IBrush;
                layoutRoot.Children.Add(header);

                var name = new TextBlock
                {
                    FontWeight = FontWeight.Bold,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(3)
                };
                // Bound to the row's DataContext, the effect view.
                name.Bind(TextBlock.TextProperty, new Binding("Name"));
                // A background brush makes the block's empty area take pointer presses too, not
                // only its text.
                name.Background = root?.FindResource("FakeBackground") as IBrush;
                // The press handlers are App methods, so every effect row shares the same two.
                name.PointerPressed += root.bt_structureeffect_header_pressed;
                header.Children.Add(name);

                var delete = new MaterialIcon { Kind = MaterialIconKind.Delete, Width = 18, Height = 18 };
                Grid.SetColumn(delete, 1);
                delete.Background = root?.FindResource("FakeBackground") as IBrush;
                delete.PointerPressed += root.bt_structure_effect_delete_pressed;
                header.Children.Add(delete);

                var groups = new ItemsControl
                {
                    ItemTemplate = new FuncDataTemplate<object>((_, _) => root.BuildBoundContent())
                };
                Grid.SetRow(groups, 1);
                groups.Bind(ItemsControl.ItemsSourceProperty, new Binding("Groups"));
                // The field groups show only while the view's IsExpanded is true; the header row
                // stays visible either way.
                groups.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
                layoutRoot.Children.Add(groups);

                return layoutRoot;
            }
        }
    }
}
