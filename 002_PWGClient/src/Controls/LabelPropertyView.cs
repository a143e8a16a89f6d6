/*
 * A property view whose label cell is a TextBlock bound through a converter taken from the
 * application resources. Validate resolves that converter from the key held in _element for the
 * current theme variant. A change of Label then rebuilds the second element, binding on the Label
 * text as its path and using whatever converter is stored at that moment.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Avalonia.Xaml.Interactivity;
using System;

namespace Tabula.PWGClient.Controls
{
    public class LabelPropertyView : PropertyView
    {
        static LabelPropertyView()
        {
            LabelProperty.Changed.AddClassHandler<LabelPropertyView>((t, e) =>
            {
                if (e.NewValue is not null)
                {
                    var label = (string)e.NewValue!;
                    // Assumes _els already holds at least two slots. If Validate has not run yet,
                    // the converter used here is null.
                    t._els![1] = new TextBlock { Classes = { "property" }, [!TextBlock.TextProperty] = new Binding(label) { Converter = t._converter! } };
                }
            });
        }

        private IValueConverter? _converter;

        public string Label
        {
            get => GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public static readonly StyledProperty<string> LabelProperty = AvaloniaProperty.Register<LabelPropertyView, string>(nameof(Label));

        protected override void Render()
        {
            base.Render();
        }

        protected override bool Validate()
        {
            bool result = base.Validate();

            if (Application.Current!.TryGetResource((string)_element!, this.ActualThemeVariant, out object? resource))
            {
                _converter = (IValueConverter?)resource;

                result = result && _converter is not null;
            }
            else
            {
                result = false;
            }

            return result;
        }
    }
}
