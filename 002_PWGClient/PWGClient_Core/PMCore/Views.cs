/*
 * View models for an Avalonia editor over a model tree that is shared with a module. Each view
 * wraps one model object, and its setters go through Set. Child and Views expose nested objects
 * and lists, and CallMethod asks the module to run a method by name. OnChanged receives the names
 * of changed model fields, and views re-announce the derived properties that read those fields.
 * ScreenView builds a perspective mapping from calibration markers on every call. EntityView and
 * FieldView add field grouping, preset selection, button menus and field edits that stay local
 * while an entity is not synced.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using HomographySharp;
using SkiaSharp;
using Tabula.SharedObjectMap;
using Tabula.WebServices.Arguments;
using MenuItem = Avalonia.Controls.MenuItem;

namespace Tabula.PMCore
{
    // The views of the model: one property per model field (sets reach the module), nested objects as views,
    // lists as collections of views. The pattern lives in GuidObjectSyncView.

    public class ModelView : GuidObjectSyncView<Model>
    {
        /// <summary>
        /// Set in OnBind to the most recently bound ModelView; it is null until a model is bound.
        /// </summary>
        public static ModelView Instance;

        protected override void OnBind() { Instance = this; }

        public ScreenView Screen => Child<ScreenView>(Model.Screen);
        public CursorView Cursor => Child<CursorView>(Model.Cursor);
        public PolygonView Polygon => Child<PolygonView>(Model.Polygon);
        public ObservableCollection<StructureView> Structures => Views<StructureView>();
        public ObservableCollection<EntityView> Entities => Views<EntityView>();
        public ObservableCollection<OutputSurfaceView> OutputSurfaces => Views<OutputSurfaceView>();

        public int Version { get => Model.Version; set => Set(ref Model.Version, value); }
        public string ProjectName { get => Model.ProjectName; set => Set(ref Model.ProjectName, value); }
        public int ProjectFlags { get => Model.ProjectFlags; set => Set(ref Model.ProjectFlags, value); }
        public bool ModuleFocus { get => Model.ModuleFocus; set => Set(ref Model.ModuleFocus, value); }

        /// <summary>
        /// List operations name their list by the view property's name.
        /// </summary>
        public void Structures_Clear() { ListClear(nameof(Structures)); }

        // the module shows (and empties) the polygon being drawn
        public void SetEditingPolygon(bool editing) { _ = CallMethod(nameof(SetEditingPolygon), editing); }

        // the module writes its project
        public async Task SaveModel() { await CallMethod(nameof(SaveModel)); }

        /// <summary>
        /// Delegates to the entity's own RemoveFromParent.
        /// </summary>
        public void RemoveEntity(EntityView entity) { entity.Remove(); }

        // the module turns the calibration's shapes (each a list of [x, y] screen points) into structures
        public async Task AddStructuresFromCalibration(ImageData image_data, bool clear_structures)
        {
            // Only the shapes of image_data are sent to the module.
            await CallMethod(nameof(AddStructuresFromCalibration), image_data.Shapes, clear_structures);
        }
    }

    public class ScreenView : GuidObjectSyncView<Screen>
    {
        public Size2i size => Model.size;
        public ObservableCollection<ImageMarkerView> image_markers => Views<ImageMarkerView>();
        public ObservableCollection<ScreenMarkerView> screen_markers => Views<ScreenMarkerView>();

        // the perspective transform from the calibration photo (enabled image markers) to the screen (screen markers);
        // null without 4 + 4 markers or when they are degenerate
        public object CreateHomography() => _homography();

        // the corners of a w x h photo placed on the screen by the homography (none when there is none)
        public void GetImageWarpedVertices(int w, int h, List<SKPoint> output)
        {
            // Cleared first so that a missing homography leaves an empty list rather than stale
            // corners.
            output.Clear();
            var hm = _homography();
            if (hm == null) return;
            // Corners go clockwise from top-left; for a 1920 x 1080 photo they are (0,0),
            // (1920,0), (1920,1080) and (0,1080), each mapped onto the screen.
            foreach (var p in new[] { new SKPoint(0, 0), new SKPoint(w, 0), new SKPoint(w, h), new SKPoint(0, h) })
            {
                var q = hm.Translate(p.X, p.Y);
                output.Add(new SKPoint(q.X, q.Y));
            }
        }

        /// <summary>
        /// Recomputed from the current markers on every call; nothing is cached.
        /// </summary>
        HomographyMatrix<float> _homography()
        {
            // Only enabled image markers count, and the first four are paired with the first four
            // screen markers by list position: with the second of five image markers disabled,
            // markers 1, 3, 4 and 5 pair with screen markers 1 to 4.
            var src = Model.image_markers.Where(m => m.enabled).Take(4).Select(m => new Point2<float>(m.position.x, m.position.y)).ToList();
            var dst = Model.screen_markers.Take(4).Select(m => new Point2<float>(m.position.x, m.position.y)).ToList();
            // Fewer than four markers on either side gives null.
            if (src.Count < 4 || dst.Count < 4) return null;
            // An ArgumentException from Find also gives null, so callers see the same result as
            // with missing markers.
            try { return Homography.Find(src, dst); }
            catch (ArgumentException) { return null; }
        }
    }

    public class Vector2fView : GuidObjectSyncView<Vector2f>
    {
        public float x { get => Model.x; set => Set(ref Model.x, value); }
        public float y { get => Model.y; set => Set(ref Model.y, value); }
    }

    public class Vector2iView : GuidObjectSyncView<Vector2i>
    {
        public int x { get => Model.x; set => Set(ref Model.x, value); }
        public int y { get => Model.y; set => Set(ref Model.y, value); }
    }

    public class ImageMarkerView : GuidObjectSyncView<ImageMarker>
    {
        public int type { get => Model.type; set => Set(ref Model.type, value); }
        /// <summary>
        /// A disabled marker is left out of the homography.
        /// </summary>
        public bool enabled { get => Model.enabled; set => Set(ref Model.enabled, value); }
        public Vector2fView position => Child<Vector2fView>(Model.position);

        // the inspector's "Disable"
        public void Delete() { enabled = false; }
    }

    public class ScreenMarkerView : GuidObjectSyncView<ScreenMarker>
    {
        public Vector2fView position => Child<Vector2fView>(Model.position);
    }

    public class CursorView : GuidObjectSyncView<Cursor>
    {
        public bool draw { get => Model.draw; set => Set(ref Model.draw, value); }
        public Vector2fView position => Child<Vector2fView>(Model.position);
    }

    public class PolygonView : GuidObjectSyncView<Polygon>
    {
        public ObservableCollection<Vector2iView> vertices => Views<Vector2iView>();

        /// <summary>
        /// Adds a model Vector2i, not a view, to the module's list.
        /// </summary>
        public void vertices_Add(Vector2i v) { ListAdd(nameof(vertices), v); }
    }

    public class StructureParamsView : GuidObjectSyncView<StructureParams>
    {
        public string color { get => Model.color; set => Set(ref Model.color, value); }
        public bool color_enable { get => Model.color_enable; set => Set(ref Model.color_enable, value); }
    }

    public class StructureView : GuidObjectSyncView<Structure>
    {
        public string name { get => Model.name; set => Set(ref Model.name, value); }
        /// <summary>
        /// Reads the same field as name under another property name, so OnChanged announces it when
        /// name changes.
        /// </summary>
        public string Name => Model.name;
        public double FontSize => 12;
        public FontWeight FontWeight => FontWeight.Normal;
        public Thickness Padding => new Thickness(10, 2, 2, 2);
        public object Main => Tabula.PWG.SARGAME.SARGAME.iMainWindowUI;

        public Vector2fView position => Child<Vector2fView>(Model.position);
        public ObservableCollection<Vector2fView> vertices => Views<Vector2fView>();
        public bool is_mask { get => Model.is_mask; set => Set(ref Model.is_mask, value); }
        public bool is_physical { get => Model.is_physical; set => Set(ref Model.is_physical, value); }
        public bool selected_for_editing { get => Model.selected_for_editing; set => Set(ref Model.selected_for_editing, value); }
        public StructureParamsView params0 => Child<StructureParamsView>(Model.params0);
        public ObservableCollection<StructureEffectView> effects => Views<StructureEffectView>();

        public void effects_Remove(int index) { ListRemove(nameof(effects), index); }

        public void Remove() { RemoveFromParent(); }

        /// <summary>
        /// name is the model field that changed.
        /// </summary>
        protected override void OnChanged(string name)
        {
            if (name == "name") RaisePropertyChanged(nameof(Name));
        }
    }

    public class EntityView : GuidObjectSyncView<Entity>
    {
        /// <summary>
        /// The entity name that FieldView.IsRuleAndSelectedPresetEditable checks for.
        /// </summary>
        public const string RulesSettingsName = "#RulesSettings";

        public string name => Model.name;
        public string Name => Model.name;
        public string type => Model.type;
        public string icon => Model.icon;
        public bool HasIcon => !string.IsNullOrEmpty(Model.icon);
        public double FontSize => 13;
        public FontWeight FontWeight => FontWeight.Normal;
        public object Main => Tabula.PWG.SARGAME.SARGAME.iMainWindowUI;

        public Vector2fView position => Child<Vector2fView>(Model.position);
        public bool show_editor { get => Model.show_editor; set => Set(ref Model.show_editor, value); }
        /// <summary>
        /// The property name differs from the model field, so Set is given "is_locked", and
        /// OnChanged maps that name back to IsLocked.
        /// </summary>
        public bool IsLocked { get => Model.is_locked; set => Set(ref Model.is_locked, value, "is_locked"); }
        public bool sync_fields { get => Model.sync_fields; set => Set(ref Model.sync_fields, value); }
        public string preset { get => Model.preset; set => Set(ref Model.preset, value); }
        public bool CanBeDeleted => !Model.flags.HasFlag(Entity.Flags.NotDeletable);
        public bool HasVisual => Model.flags.HasFlag(Entity.Flags.Visualizable);

        // entities have no children in the hierarchy
        public IEnumerable<object> items_shown_in_editor => Enumerable.Empty<object>();
        public bool HasItems => false;

        public ObservableCollection<FieldView> fields => Views<FieldView>();
        public bool HasFields => fields.Count > 0;
        /// <summary>
        /// NormalFieldsShown and AdvancedFieldsShown split the fields by their advanced flag, so
        /// every field is in exactly one of them.
        /// </summary>
        public IEnumerable<FieldView> NormalFieldsShown => fields.Where(f => !f.Model.advanced);
        public IEnumerable<FieldView> AdvancedFieldsShown => fields.Where(f => f.Model.advanced);
        public bool HasAdvancedFieldsShown => AdvancedFieldsShown.Any();

        List<FieldGroup> _groups;
        /// <summary>
        /// Built once and cached until a "fields" change clears it; fields without a group share
        /// the key "", groups keep first-seen order, and each rebuild makes new groups that start
        /// expanded.
        /// </summary>
        public List<FieldGroup> Groups => _groups ??= fields.GroupBy(f => f.Model.group ?? "").Select(g => new FieldGroup() { Name = g.Key, Fields = g.ToList(), IsExpanded = true }).ToList();

        // new items on each get: a MenuItem can sit in one menu only
        public ObservableCollection<MenuItem> MenuItems
        {
            get
            {
                var menu_items = new ObservableCollection<MenuItem>();
                foreach (var b in fields.OfType<ButtonFieldView>())
                {
                    var item = new MenuItem() { Header = b.Label };
                    // A click asks the module to run the button's action, or the field's name when
                    // action is empty; the task is discarded.
                    item.Click += (s, a) => { _ = CallMethod(string.IsNullOrEmpty(b.action) ? b.name : b.action); };
                    menu_items.Add(item);
                }
                return menu_items;
            }
        }
        public bool HasMenuItems => fields.OfType<ButtonFieldView>().Any();

        // presets
        public ObservableCollection<PresetView> presets => Views<PresetView>();
        /// <summary>
        /// ToList takes a snapshot, so a later change to presets shows only after Presets is raised
        /// again.
        /// </summary>
        public IEnumerable<string> Presets => presets.Select(p => p.name).ToList();
        public IEnumerable<string> CustomPresets => presets.Where(p => !p.is_readonly).Select(p => p.name).ToList();
        public bool HasPresets => presets.Count > 0;
        public string PresetLabel => "Preset";

        string _selected_preset;
        public string SelectedPreset
        {
            // Falls back to the model's preset until one is picked here; setting it changes only
            // this view, not Model.preset.
            get => _selected_preset ?? Model.preset;
            // Refreshing the fields lets IsRuleAndSelectedPresetEditable be read again for the new
            // preset.
            set { _selected_preset = value; RaisePropertyChanged(nameof(SelectedPreset)); RefreshAllFields(); }
        }

        string _custom_preset_to_overwrite;
        public string CustomPresetToOverwrite
        {
            get => _custom_preset_to_overwrite;
            set { _custom_preset_to_overwrite = value; RaisePropertyChanged(nameof(CustomPresetToOverwrite)); }
        }

        /// <summary>
        /// Null when no preset has that name.
        /// </summary>
        public PresetView GetPresetView(string name) => presets.FirstOrDefault(p => p.name == name);

        // the value of a field converted to T, null when the field is missing or cannot be converted
        public object GetFieldValue<T>(string name)
        {
            // Reads the model's fields, not the views, and takes the first field with that name.
            var f = Model.fields?.FirstOrDefault(x => x.name == name);
            if (f?.value == null) return null;
            // For example, a double 0.5 with T float gives 0.5f, while "abc" with T int throws and
            // gives null.
            try { return Convert.ChangeType(f.value, typeof(T)); }
            catch { return null; }
        }

        public void SetFieldValue(string name, object value)
        {
            // Matched by __Name, which FieldView maps to the field's name; an unknown name is
            // ignored.
            var f = fields.FirstOrDefault(x => x.__Name == name);
            if (f != null) f.value = value;
        }

        public void RefreshAllFields()
        {
            // An empty property name tells bindings that every property of the field changed.
            foreach (var f in fields)
                f.RaisePropertyChanged(string.Empty);
        }

        public void Remove() { RemoveFromParent(); }

        protected override void OnChanged(string name)
        {
            switch (name)
            {
                case "is_locked": RaisePropertyChanged(nameof(IsLocked)); break;
                // Groups, HasFields, menus and field lists all derive from fields, so the cache is
                // dropped and every property is raised.
                case "fields": _groups = null; RaisePropertyChanged(string.Empty); break;
                case "presets": RaisePropertyChanged(nameof(Presets)); RaisePropertyChanged(nameof(CustomPresets)); RaisePropertyChanged(nameof(HasPresets)); break;
            }
        }
    }

    /// <summary>
    /// Inherits everything from EntityView; StructureView.effects holds views of this type.
    /// </summary>
    public class StructureEffectView : EntityView
    {
    }

    public class OutputSurfaceView : GuidObjectSyncView<OutputSurface>
    {
        public string Name => Model.name;
        public float x { get => Model.x; set => Set(ref Model.x, value); }
        public float y { get => Model.y; set => Set(ref Model.y, value); }
        public float width { get => Model.width; set => Set(ref Model.width, value); }
        public float height { get => Model.height; set => Set(ref Model.height, value); }
        public ObservableCollection<Vector2fView> vertices => Views<Vector2fView>();
        public Vector2fView offset => Child<Vector2fView>(Model.offset);
        public Vector2fView tiling => Child<Vector2fView>(Model.tiling);

        // the module puts the warp corners back on the output's corners
        public void ResetSurfaceWarp() { _ = CallMethod(nameof(ResetSurfaceWarp)); }

        // the module puts offset 0,0 and tiling 1,1 back
        public void ResetOffsetTiling() { _ = CallMethod(nameof(ResetOffsetTiling)); }
    }

    public class FieldView : GuidObjectSyncView<Field>
    {
        /// <summary>
        /// Lets SetFieldValue find a field by its model name.
        /// </summary>
        public override string __Name => Model.name;

        // the fields of an entity with sync_fields off (rules being edited) stay local; with it on a set reaches the module even when equal (a preset applied).
        // Float kinds read as float, whatever number the JSON gave
        public object value
        {
            // Any float kind reads as float, with the invariant culture: an int 1 gives 1f, and a
            // string "0.5" gives 0.5f whatever the local culture.
            get => this is FloatFieldView && Model.value != null ? Convert.ToSingle(Model.value, System.Globalization.CultureInfo.InvariantCulture) : Model.value;
            // Without sync the model field is written and announced locally only; otherwise, when
            // Set returns false, the value is sent directly through the shared client under this
            // field's guid, and nothing is sent when Client is null.
            set { if (__Parent is EntityView e && !e.sync_fields) { Model.value = value; RaisePropertyChanged(nameof(value)); OnChanged(nameof(value)); } else if (!Set(ref Model.value, value)) SharedObjectMap.SharedObjectMap.Client?.SendSet(__Guid, nameof(value), value); }
        }
        public string name => Model.name;
        /// <summary>
        /// Falls back to the field name when there is no description.
        /// </summary>
        public string Label => string.IsNullOrEmpty(Model.name_desc) ? Model.name : Model.name_desc;
        public string tooltip => Model.tooltip;
        public bool HasTooltip => !string.IsNullOrEmpty(Model.tooltip);
        public string info => Model.info;
        public float min => Model.min;
        public float max => Model.max;
        public float percentage_factor => Model.percentage_factor;
        /// <summary>
        /// Each choice is both key and value; null when the model has no choices.
        /// </summary>
        public List<KeyValuePair<string, string>> Choices => Model.choices?.Select(c => new KeyValuePair<string, string>(c, c)).ToList();

        // rules fields are read-only while a read-only preset is selected
        public bool IsRuleAndSelectedPresetEditable
        {
            get
            {
                // Only fields of the rules entity can be locked; a selected preset that is not
                // found counts as editable.
                if (__Parent is EntityView e && e.name == EntityView.RulesSettingsName)
                    return !(e.GetPresetView(e.SelectedPreset)?.is_readonly ?? false);
                return true;
            }
        }
    }

    public class IntegerFieldView : FieldView { }
    public class FloatFieldView : FieldView { }
    public class SliderFloatFieldView : FloatFieldView { }
    public class SliderFloatPercentageFieldView : FloatFieldView { }
    public class BoolFieldView : FieldView { }
    public class StringFieldView : FieldView { }
    public class ChoiceFieldView : FieldView { }
    public class ColorFieldView : FieldView { }

    public class ButtonFieldView : FieldView
    {
        public string action => Model.action;
    }

    public class FileFieldView : FieldView
    {
        public List<string> file_types => Model.file_types;
        public string title => Model.title;
    }

    public class BoolCardsFieldView : FieldView
    {
        /// <summary>
        /// A bool is used as it is; otherwise, for example, "true" gives true, 0 gives false and
        /// null gives false.
        /// </summary>
        public bool IsTrue => value is bool b ? b : Convert.ToBoolean(value ?? false);
        public int width => Model.width;
        public int height => Model.height;
        /// <summary>
        /// Exactly one of ZTrue and ZFalse is 1, which puts the card for the current value on top.
        /// </summary>
        public int ZTrue => IsTrue ? 1 : 0;
        public int ZFalse => IsTrue ? 0 : 1;
        public string true_label => Model.true_label;
        public string false_label => Model.false_label;

        protected override void OnChanged(string name)
        {
            // Only a change of value affects IsTrue and the two z-orders.
            if (name != "value") return;
            RaisePropertyChanged(nameof(IsTrue));
            RaisePropertyChanged(nameof(ZTrue));
            RaisePropertyChanged(nameof(ZFalse));
        }
    }

    public class PresetView : GuidObjectSyncView<Preset>
    {
        public string name => Model.name;
        public bool is_readonly => Model.is_readonly;
        public Dictionary<string, Preset_fieldsView> fields => Entries<Preset_fieldsView>();

        // both wait for the module's acknowledgement
        public Task fields_AddAsync(string key, object value, int timeout_ms = 5000) { return DictAddAsync(nameof(fields), key, value, timeout_ms); }
        /// <summary>
        /// Both complete when the module acknowledges, with a default timeout of 5000 ms.
        /// </summary>
        public Task fields_ClearAsync(int timeout_ms = 5000) { return DictClearAsync(nameof(fields), timeout_ms); }
    }

    public class Preset_fieldsView : DictionaryEntryView
    {
    }

    // a group of an entity's fields in the editor (UI only)
    public class FieldGroup : BasePropertyChanged
    {
        public string Name { get; set; }
        public List<FieldView> Fields { get; set; }

        bool _is_expanded;
        public bool IsExpanded
        {
            get => _is_expanded;
            // Skips the notification when the value has not changed.
            set { if (_is_expanded == value) return; _is_expanded = value; RaisePropertyChanged(nameof(IsExpanded)); }
        }
    }
}
