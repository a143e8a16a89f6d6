using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.LogicalTree;

namespace Tabula.PWGClient.FieldEditors
{
    // The field editors GameSettings.axaml shows for the field views: each one holds the row
    // that the GameSettings builder registered for it makes (GameSettings.FieldEditorBuilders).
    public class FieldEditor : UserControl
    {
        protected override void OnAttachedToLogicalTree(LogicalTreeAttachmentEventArgs e)
        {
            base.OnAttachedToLogicalTree(e);
            if (Content == null && this.FindLogicalAncestorOfType<GameSettings>() is GameSettings settings
                && settings.FieldEditorBuilders.TryGetValue(GetType(), out var build))
                Content = build();
        }
    }

    public class IntegerFieldView : FieldEditor { }
    public class FloatFieldView : FieldEditor { }
    public class SliderFloatFieldView : FieldEditor { }
    public class SliderFloatPercentageFieldView : FieldEditor { }
    public class BoolFieldView : FieldEditor { }
    public class StringFieldView : FieldEditor { }
    public class ChoiceFieldView : FieldEditor { }
    public class ButtonFieldView : FieldEditor { }
    public class EntityView : FieldEditor { }
}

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
            var button = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, Margin = new Thickness(10) };
            button.Classes.Add("Primary");
            button.Bind(ContentControl.ContentProperty, new Binding("Label"));
            button.Bind(ToolTip.TipProperty, new Binding("tooltip"));
            button.Click += bt_entity_field_button;
            return button;
        }
    }
}
