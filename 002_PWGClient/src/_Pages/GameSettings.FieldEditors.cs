/*
 * Maps each field editor type to the GameSettings method that builds its row, and builds the
 * button row. The map is created on first access and then kept. A FieldEditor looks up its own
 * type in it once it is attached, and calls the builder to get a fresh control.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace Tabula.PWGClient
{
    public partial class GameSettings
    {
        Dictionary<Type, Func<Control>> _field_editor_builders;

        // the GameSettings builders, by the field editor that shows them
        internal Dictionary<Type, Func<Control>> FieldEditorBuilders => _field_editor_builders ??= new Dictionary<Type, Func<Control>>
        {
            [typeof(FieldEditors.IntegerFieldView)] = BuildIntRuleView,
            [typeof(FieldEditors.FloatFieldView)] = BuildFloatSettingRow,
            [typeof(FieldEditors.SliderFloatFieldView)] = BuildFloatRuleRow,
            [typeof(FieldEditors.SliderFloatPercentageFieldView)] = BuildPercentageRuleTemplate,
            [typeof(FieldEditors.BoolFieldView)] = BuildBoolSettingRow,
            [typeof(FieldEditors.StringFieldView)] = BuildStringSettingRow,
            [typeof(FieldEditors.ChoiceFieldView)] = BuildChoicePropertyRow,
            [typeof(FieldEditors.ButtonFieldView)] = BuildFieldButton,
            [typeof(FieldEditors.EntityView)] = BuildFieldsPanel,
        };

        Control BuildFieldButton()
        {
            // Stretched across the row inside a 10-pixel margin; the caption and tooltip come from
            // the field in the data context, and clicks go to bt_entity_field_button.
            var button = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, Margin = new Thickness(10) };
            button.Classes.Add("Primary");
            button.Bind(ContentControl.ContentProperty, new Binding("Label"));
            button.Bind(ToolTip.TipProperty, new Binding("tooltip"));
            button.Click += bt_entity_field_button;
            return button;
        }
    }
}
