// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Topten.GuiKit
{
    /// <summary>
    /// Theme data by class name. GetClass&lt;T&gt; makes a T, applies the values set for the class,
    /// and fills every null drawable, colour, font and colour map with a default so controls can
    /// use them without checks. The default theme is dark with light text.
    /// </summary>
    public class Theme
    {
        public static Theme Default { get; set; } = CreateDefault();

        readonly Dictionary<string, Dictionary<string, object>> _classes = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);

        public Color TextColor { get; set; } = new Color(225, 225, 230);
        public Color FaceColor { get; set; } = new Color(70, 72, 80);
        public Color BackgroundColor { get; set; } = new Color(38, 40, 46);
        public Color AccentColor { get; set; } = new Color(80, 160, 230);

        /// <summary>Set a field of a theme class (class name, or its last segment).</summary>
        public Theme Set(string className, string field, object value)
        {
            if (!_classes.TryGetValue(className, out var fields))
                _classes[className] = fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            fields[field] = value;
            return this;
        }

        public T GetClass<T>(string className) where T : class, new()
        {
            var obj = new T();
            Apply(obj, className);
            FillDefaults(obj, null);
            return obj;
        }

        /// <summary>A tinted variant: drawables that can be recoloured take the colour.</summary>
        public T GetClass<T>(string className, Color color) where T : class, new()
        {
            var obj = new T();
            Apply(obj, className);
            FillDefaults(obj, color);
            foreach (var m in Members(typeof(T)))
            {
                if (m.Get(obj) is IDrawableRecolor rc)
                    m.Set(obj, rc.Recolor(color));
            }
            return obj;
        }

        void Apply(object obj, string className)
        {
            if (className == null)
                return;
            // Least specific first: last segment, then the full name
            var names = new List<string>();
            int dot = className.LastIndexOf('.');
            if (dot >= 0)
                names.Add(className.Substring(dot + 1));
            names.Add(className);
            foreach (var n in names)
            {
                if (!_classes.TryGetValue(n, out var fields))
                    continue;
                foreach (var m in Members(obj.GetType()))
                {
                    if (fields.TryGetValue(m.Name, out var value) && (value == null || m.Type.IsInstanceOfType(value)))
                        m.Set(obj, value);
                }
            }
        }

        void FillDefaults(object obj, Color? tint)
        {
            foreach (var m in Members(obj.GetType()))
            {
                if (m.Type.IsValueType || m.Get(obj) != null)
                    continue;
                bool isBackground = m.Name.IndexOf("Background", StringComparison.OrdinalIgnoreCase) >= 0;
                if (m.Type == typeof(IDrawable))
                    m.Set(obj, isBackground ? new ShapeDrawable(tint ?? BackgroundColor, null, 0) : new ShapeDrawable(tint ?? FaceColor, new Size(12, 12), 3));
                else if (m.Type == typeof(IColor))
                    m.Set(obj, new StateColor(isBackground ? BackgroundColor : TextColor).With(ControlState.Disabled, TextColor.WithAlpha(0.5f)).With(ControlState.Selected, Color.White));
                else if (m.Type == typeof(Font))
                    m.Set(obj, SystemMetrics.DefaultFont.Clone());
                else if (m.Type == typeof(Dictionary<string, Color>))
                    m.Set(obj, new Dictionary<string, Color>());
            }
        }

        static Theme CreateDefault()
        {
            var t = new Theme();
            t.Set("Knob", "Knob", new DialDrawable(t.FaceColor, t.AccentColor, new Size(32, 32)));

            t.Set("OnscreenKeyboard", "WhiteKey", new ShapeDrawable(new Color(236, 236, 236), null, 2));
            t.Set("OnscreenKeyboard", "MiddleCKey", new ShapeDrawable(new Color(214, 224, 246), null, 2));
            t.Set("OnscreenKeyboard", "BlackKey", new ShapeDrawable(new Color(24, 24, 28), null, 2));
            t.Set("OnscreenKeyboard", "HighlightedKey", new ShapeDrawable(t.AccentColor.WithAlpha(0.8f), null, 2));
            t.Set("OnscreenKeyboard", "PressedKey", new ShapeDrawable(new Color(40, 110, 190), null, 2));
            t.Set("OnscreenKeyboard", "OctaveBar", new ShapeDrawable(t.FaceColor, null, 0));
            t.Set("OnscreenKeyboard", "RangeBar", new ShapeDrawable(t.AccentColor, null, 3));
            t.Set("OnscreenKeyboard", "RangeHandle", new ShapeDrawable(new Color(220, 220, 228), new Size(15, 15), 3));
            t.Set("OnscreenKeyboard", "RangeTextColor", Color.White);
            t.Set("OnscreenKeyboard", "OctaveLabelTextColor", new Color(60, 60, 66));
            t.Set("OnscreenKeyboard", "OctaveLabelDividerColor", new Color(120, 120, 128));

            t.Set("MidiActivityIndicator", "Indicator", new ShapeDrawable(new Color(50, 52, 58), null, 6)
                .With(ControlState.Checked, new Color(60, 200, 90))
                .With(ControlState.Indeterminate, new Color(230, 170, 40)));

            t.Set("LevelMeter", "Frame", new ShapeDrawable(new Color(20, 21, 25), null, 0));
            t.Set("LevelMeter", "IndicatorColorCold", new Color(70, 200, 110));
            t.Set("LevelMeter", "IndicatorColorHot", new Color(240, 60, 40));
            t.Set("LevelMeter", "MajorTickColor", new Color(170, 170, 180));
            t.Set("LevelMeter", "MinorTickColor", new Color(110, 110, 120));

            t.Set("PlayPositionIndicator", "Background", new MarkerDrawable(new Color(235, 235, 240)));
            t.Set("CursorIndicator", "Background", new MarkerDrawable(new Color(150, 150, 160, 160)));
            t.Set("RangeLeftIndicator", "Background", new MarkerDrawable(new Color(230, 170, 40), true));
            t.Set("RangeRightIndicator", "Background", new MarkerDrawable(new Color(230, 170, 40), true));

            t.Set("KeyRangeIndicator", "Frame", new ShapeDrawable(new Color(20, 21, 25), null, 2));
            t.Set("KeyRangeIndicator", "KeyRangeIndicator", new ShapeDrawable(t.AccentColor, null, 2));
            t.Set("KeyRangeIndicator", "TransposeIndicator", new ShapeDrawable(new Color(230, 170, 40), null, 2));
            t.Set("KeyRangeIndicator", "OctaveIndicatorColor", new Color(90, 90, 100));

            // Table rows draw over their slot colour: no opaque background
            t.Set("TableRow", "Background", new ShapeDrawable(Color.Clear, null, 0));

            // Run mode: failed, waiting (checked and indeterminate), running; solo: solo, overridden
            t.Set("RunModeButton", "Background", new ShapeDrawable(t.FaceColor, null, 3)
                .With(ControlState.Error, new Color(220, 50, 50))
                .With(ControlState.Checked | ControlState.Indeterminate, new Color(230, 170, 40))
                .With(ControlState.Checked, new Color(60, 200, 90)));
            t.Set("SoloModeButton", "Background", new ShapeDrawable(t.FaceColor, null, 3)
                .With(ControlState.Checked, new Color(240, 210, 40))
                .With(ControlState.Indeterminate, new Color(150, 110, 200)));
            return t;
        }

        class Member
        {
            public string Name;
            public Type Type;
            public Func<object, object> Get;
            public Action<object, object> Set;
        }

        static IEnumerable<Member> Members(Type t)
        {
            foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (f.IsInitOnly || f.Name.Contains("<"))
                    continue;
                var ff = f;
                yield return new Member { Name = f.Name, Type = f.FieldType, Get = ff.GetValue, Set = ff.SetValue };
            }
            foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!p.CanRead || !p.CanWrite || p.GetIndexParameters().Length > 0)
                    continue;
                var pp = p;
                yield return new Member { Name = p.Name, Type = p.PropertyType, Get = pp.GetValue, Set = pp.SetValue };
            }
        }
    }
}
