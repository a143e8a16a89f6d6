using Avalonia.Controls;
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
            // Content is built once, on the first attach, and only when an enclosing GameSettings
            // has a builder for this exact type; a base type's builder is not used. Otherwise the
            // editor stays empty.
            if (Content == null && this.FindLogicalAncestorOfType<GameSettings>() is GameSettings settings
                && settings.FieldEditorBuilders.TryGetValue(GetType(), out var build))
                Content = build();
        }
    }

    /// <summary>
    /// These types only act as keys into FieldEditorBuilders.
    /// </summary>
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
