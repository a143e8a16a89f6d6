/*
 * Plain data classes that Json.NET reads and writes as the scene model shared by a game module and
 * the editor. Every class except Size2i, RectI, PropertyList and NamedValue derives from
 * GuidObject. Model is the root: it holds the screen and its markers, the output surfaces,
 * structures, entities, the cursor and the polygon being drawn. It also turns an output surface's
 * fractional region into screen pixels. Field picks its view class from its type string through
 * GetViewType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Tabula.SharedObjectMap;

namespace Tabula.PMCore
{
    // The scene model a game module shares with the editor (plain JSON objects)
    public class Model : GuidObject
    {
        /// <summary>
        /// Bit values meant to be combined with OR. For example, IS_GAME | CAN_CREATE_ENTITIES
        /// gives 10, and None (0) means no bit is set.
        /// </summary>
        [Flags]
        public enum Flags
        {
            None = 0,
            DETECT_INPUT_FOCUS = 1,
            IS_GAME = 2,
            IS_EXPERIENCE = 4,
            CAN_CREATE_ENTITIES = 8,
            CAN_CREATE_STRUCTURE_EFFECTS = 16
        }

        /// <summary>
        /// These field initializers are the defaults of a new Model. Json.NET overwrites only the
        /// members present in the incoming JSON, so any member the JSON leaves out keeps its value
        /// here.
        /// </summary>
        public int Version = 10;
        public string ProjectName;
        public string ScenarioId;
        public int ProjectFlags;
        public bool ModuleFocus = true;

        public Screen Screen = new Screen();
        public List<OutputSurface> OutputSurfaces = new List<OutputSurface>();
        public List<Structure> Structures = new List<Structure>();
        public List<Entity> Entities = new List<Entity>();
        public Cursor Cursor = new Cursor();
        public Polygon Polygon = new Polygon();

        /// <summary>
        /// Returns the first entity whose name matches exactly (a case-sensitive ordinal
        /// comparison). Returns null when none matches or when Entities itself is null.
        /// </summary>
        public Entity FindEntityByName(string name)
        {
            return Entities?.FirstOrDefault(e => e.name == name);
        }

        // the area of the screen an output surface shows, in screen pixels (the whole screen without surfaces)
        public RectI GetVisualScreenSize(int index = 0)
        {
            int w = Screen.size.width, h = Screen.size.height;
            // A missing list or an out-of-range index falls back to the whole screen, so every
            // index yields a rectangle. Otherwise the fractions scale by the screen size: on
            // 1920x1080, a surface at x 0.5, y 0, width 0.5, height 1 gives RectI(960, 0, 960,
            // 1080).
            if (OutputSurfaces == null || index < 0 || index >= OutputSurfaces.Count)
                return new RectI(0, 0, w, h);
            var s = OutputSurfaces[index];
            return new RectI((int)Math.Round(s.x * w), (int)Math.Round(s.y * h), (int)Math.Round(s.width * w), (int)Math.Round(s.height * h));
        }

        // where the screen markers must lie: the visual area less the screen's marker margin on every side
        public RectI GetVisualMarkerSafeArea(int index = 0)
        {
            var r = GetVisualScreenSize(index);
            // The margin is a fraction of the shorter side of the visual area and is applied to
            // all four sides. For RectI(960, 0, 960, 1080) and a margin of 0.05 it is 48, which
            // gives RectI(1008, 48, 864, 984). Math.Max keeps width and height from going negative
            // when the margin exceeds half a side.
            int m = (int)Math.Round(Math.Min(r.width, r.height) * Screen.marker_margin);
            return new RectI(r.x + m, r.y + m, Math.Max(0, r.width - 2 * m), Math.Max(0, r.height - 2 * m));
        }
    }

    public class Screen : GuidObject
    {
        /// <summary>
        /// Screen size in pixels. It stays 0 x 0 until set, and then GetVisualScreenSize returns an
        /// empty rectangle.
        /// </summary>
        public Size2i size = new Size2i();
        public float marker_margin = 0.05f;     // fraction of the smaller side
        public List<ImageMarker> image_markers = new List<ImageMarker>();
        public List<ScreenMarker> screen_markers = new List<ScreenMarker>();
    }

    // a marker found in the calibration photo (photo pixels)
    public class ImageMarker : GuidObject
    {
        public int type;
        public bool enabled;
        public Vector2f position = new Vector2f();
    }

    // a marker shown on the screen (screen pixels)
    public class ScreenMarker : GuidObject
    {
        public Vector2f position = new Vector2f();
    }

    public class Cursor : GuidObject
    {
        public bool draw = true;
        public Vector2f position = new Vector2f();
    }

    // the shape being drawn in the editor
    public class Polygon : GuidObject
    {
        /// <summary>
        /// Integer vertices, unlike the float vertices of Structure.
        /// </summary>
        public List<Vector2i> vertices = new List<Vector2i>();
    }

    public class StructureParams : GuidObject
    {
        public string color = "#FFFFFFFF";      // #RRGGBBAA
        public bool color_enable;
    }

    public class Structure : GuidObject
    {
        public string name;
        public Vector2f position = new Vector2f();
        public List<Vector2f> vertices = new List<Vector2f>();     // relative to position
        public bool is_mask;
        public bool is_physical = true;
        public bool selected_for_editing;
        /// <summary>
        /// Fill settings read by the structure's visual; color takes effect only when color_enable
        /// is true.
        /// </summary>
        public StructureParams params0 = new StructureParams();
        public List<StructureEffect> effects = new List<StructureEffect>();
    }

    public class Entity : GuidObject
    {
        [Flags]
        public enum Flags
        {
            None = 0,
            Visualizable = 1,
            NotDeletable = 2
        }

        public string name;
        public string type;
        public string icon;
        public Flags flags;
        public Vector2f position = new Vector2f();
        public bool show_editor = true;
        public bool is_locked;
        public List<Field> fields = new List<Field>();
        public List<Preset> presets = new List<Preset>();
        public string preset;
        public bool sync_fields = true;

        /// <summary>
        /// Hides the base getView with a typed version. The cast throws InvalidCastException if the
        /// base returns a view of another type. A call made through a GuidObject reference still
        /// runs the base method.
        /// </summary>
        public new EntityView getView()
        {
            return (EntityView)base.getView();
        }
    }

    public class StructureEffect : Entity
    {
        /// <summary>
        /// Hides Entity.getView in turn, and the static type of the reference decides which version
        /// runs. Code holding an Entity reference therefore gets the EntityView cast instead.
        /// </summary>
        public new StructureEffectView getView()
        {
            return (StructureEffectView)base.getView();
        }
    }

    // what the module can create
    public class EntityCreate : Entity
    {
        public string category;
        public string name_desc;
        public string license_feature;
        public bool has_visual;
        public PropertyList properties = new PropertyList();

        /// <summary>
        /// JsonIgnore keeps these read-only helpers out of the serialized JSON.
        /// </summary>
        [JsonIgnore] public string Icon { get { return icon; } }
        /// <summary>
        /// Falls back to type when name_desc is null or empty.
        /// </summary>
        [JsonIgnore] public string NameDesc { get { return string.IsNullOrEmpty(name_desc) ? type : name_desc; } }
    }

    public class PropertyList : Dictionary<string, string>
    {
        public bool HasProperty(string key, string value)
        {
            // True only when the key exists and its value is equal by ordinal comparison. A
            // missing key gives false rather than an exception.
            return TryGetValue(key, out var v) && v == value;
        }
    }

    // a setting of an entity; its type picks the view (and the editor's control)
    public class Field : GuidObject
    {
        public string name;
        public string name_desc;
        public string type;         // int, float, slider, slider_percentage, bool, bool_cards, string, choice, button, file, color
        /// <summary>
        /// Typed as object, so after Json.NET reads it the runtime type follows the JSON token; a
        /// number arrives as long or double.
        /// </summary>
        public object value;
        public string tooltip;
        public string info;
        public string group;
        public bool advanced;
        /// <summary>
        /// Bounds for the numeric controls; both default to 0.
        /// </summary>
        public float min, max;
        public float percentage_factor = 100f;
        public List<string> choices;
        public string action;       // button
        public string title;        // file
        public List<string> file_types;
        public string true_label, false_label;
        public int width, height;

        public object GetValue() { return value; }

        /// <summary>
        /// Maps each type string to a view class. The table is static and readonly, so one instance
        /// serves every Field.
        /// </summary>
        static readonly Dictionary<string, Type> _views = new Dictionary<string, Type>()
        {
            ["int"] = typeof(IntegerFieldView),
            ["float"] = typeof(FloatFieldView),
            ["slider"] = typeof(SliderFloatFieldView),
            ["slider_percentage"] = typeof(SliderFloatPercentageFieldView),
            ["bool"] = typeof(BoolFieldView),
            ["bool_cards"] = typeof(BoolCardsFieldView),
            ["string"] = typeof(StringFieldView),
            ["choice"] = typeof(ChoiceFieldView),
            ["button"] = typeof(ButtonFieldView),
            ["file"] = typeof(FileFieldView),
            ["color"] = typeof(ColorFieldView)
        };

        public override Type GetViewType()
        {
            // A null type, or one not in the table, falls back to the generic FieldView instead of
            // throwing. The lookup is case-sensitive.
            return type != null && _views.TryGetValue(type, out var t) ? t : typeof(FieldView);
        }
    }

    public class Preset : GuidObject
    {
        public string name;
        public bool is_readonly;
        public Dictionary<string, object> fields = new Dictionary<string, object>();
    }

    // a projector output: the region of the screen it shows (fractions of the screen) and its warp
    public class OutputSurface : GuidObject
    {
        public string name;
        /// <summary>
        /// The defaults (x = y = 0, width = height = 1) cover the whole screen.
        /// </summary>
        public float x, y, width = 1f, height = 1f;
        public List<Vector2f> vertices = new List<Vector2f>();     // warp corners, fractions of the output
        public Vector2f offset = new Vector2f();
        public Vector2f tiling = new Vector2f(1f, 1f);
    }

    public class Vector2f : GuidObject
    {
        public float x, y;

        public Vector2f() { }
        public Vector2f(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public class Vector2i : GuidObject
    {
        public int x, y;

        public Vector2i() { }
        /// <summary>
        /// Uses Math.Round's default banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        public Vector2i(float x, float y)
        {
            this.x = (int)Math.Round(x);
            this.y = (int)Math.Round(y);
        }
    }

    public class Size2i
    {
        public int width, height;
    }

    /// <summary>
    /// A value type: every assignment or return hands out an independent copy.
    /// </summary>
    public struct RectI
    {
        public int x, y, width, height;

        public RectI(int x, int y, int width, int height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public class NamedValue
    {
        public string name;
        public object value;

        public NamedValue() { }
        public NamedValue(string name, object value)
        {
            this.name = name;
            this.value = value;
        }

        // throws when the name is missing
        public static int GetInt(List<NamedValue> values, string name)
        {
            // Convert.ToInt32 accepts the long or double a JSON number may arrive as; a double is
            // rounded to the nearest integer, and a null value gives 0.
            return Convert.ToInt32(values.First(v => v.name == name).value);
        }
    }
}
