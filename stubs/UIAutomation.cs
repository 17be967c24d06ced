// Stand-in for Windows' UI Automation client (UIAutomationClient and UIAutomationTypes) on
// machines without Windows.  It serves the desktop described in the text file named by the
// DESKTOP environment variable (format in README.md), with only the members VideoProbe calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;

namespace System.Windows.Automation
{
    public enum TreeScope { Element = 1, Descendants = 4 }

    public class ElementNotAvailableException : Exception
    {
        public ElementNotAvailableException(string message) : base(message) { }
    }

    public class ControlType
    {
        static readonly Dictionary<string, ControlType> named = new Dictionary<string, ControlType>();
        public static readonly ControlType TabItem = Named("TabItem");
        public static readonly ControlType Document = Named("Document");
        public static readonly ControlType Group = Named("Group");
        public static readonly ControlType Custom = Named("Custom");
        public static readonly ControlType Pane = Named("Pane");

        public string ProgrammaticName { get; private set; }

        // One instance per name, so conditions can compare control types as the real ones do.
        internal static ControlType Named(string name)
        {
            ControlType type;
            if (!named.TryGetValue(name, out type))
                named[name] = type = new ControlType { ProgrammaticName = "ControlType." + name };
            return type;
        }
    }

    public class AutomationProperty
    {
        internal readonly Func<AutomationElement.AutomationElementInformation, object> Read;
        internal AutomationProperty(Func<AutomationElement.AutomationElementInformation, object> read) { Read = read; }
    }

    public class AutomationPattern
    {
    }

    public class Condition
    {
        public static readonly Condition TrueCondition = new Condition();
        internal Condition() { }
        internal virtual bool Matches(AutomationElement element) { return true; }
    }

    public class PropertyCondition : Condition
    {
        readonly AutomationProperty property;
        readonly object value;
        public PropertyCondition(AutomationProperty property, object value) { this.property = property; this.value = value; }
        internal override bool Matches(AutomationElement element) { return Equals(property.Read(element.Current), value); }
    }

    public class OrCondition : Condition
    {
        readonly Condition[] conditions;
        public OrCondition(params Condition[] conditions) { this.conditions = conditions; }
        internal override bool Matches(AutomationElement element) { return Array.Exists(conditions, c => c.Matches(element)); }
    }

    // Every element already holds its whole line, so a request only has to be accepted.
    public class CacheRequest
    {
        public TreeScope TreeScope { get; set; }
        /// <summary>
        /// Add ignores the property and Activate pushes nothing, unlike UI Automation, where an
        /// active request makes later element fetches fill the cache with the added properties for
        /// its scope.
        /// </summary>
        public void Add(AutomationProperty property) { }
        public IDisposable Activate() { return new Activation(); }
        class Activation : IDisposable { public void Dispose() { } }
    }

    public class AutomationElementCollection : ReadOnlyCollection<AutomationElement>
    {
        internal AutomationElementCollection(IList<AutomationElement> elements) : base(elements) { }
    }

    public class SelectionItemPattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern();
        public struct SelectionItemPatternInformation { public bool IsSelected { get; internal set; } }
        public SelectionItemPatternInformation Current { get; internal set; }
    }

    public class TreeWalker
    {
        public static readonly TreeWalker ControlViewWalker = new TreeWalker();
        /// <summary>
        /// Gives the raw parent, with null for a top-level window, whereas UI Automation's control
        /// view walker skips elements outside the control view and returns the desktop root above a
        /// window.
        /// </summary>
        public AutomationElement GetParent(AutomationElement element) { return element.parent; }
    }

    public class AutomationElement
    {
        public static readonly AutomationProperty NameProperty = new AutomationProperty(i => i.Name);
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty(i => i.ControlType);
        public static readonly AutomationProperty LocalizedControlTypeProperty = new AutomationProperty(i => i.LocalizedControlType);
        public static readonly AutomationProperty BoundingRectangleProperty = new AutomationProperty(i => i.BoundingRectangle);
        public static readonly AutomationProperty IsOffscreenProperty = new AutomationProperty(i => i.IsOffscreen);

        public struct AutomationElementInformation
        {
            public ControlType ControlType { get; internal set; }
            public string LocalizedControlType { get; internal set; }
            public string Name { get; internal set; }
            public Rect BoundingRectangle { get; internal set; }
            public bool IsOffscreen { get; internal set; }
        }

        static Dictionary<long, AutomationElement> windows;

        internal AutomationElement parent;
        readonly List<AutomationElement> children = new List<AutomationElement>();
        readonly int[] runtimeId;
        readonly SelectionItemPattern selection;

        public AutomationElementInformation Current { get; private set; }
        /// <summary>
        /// Cached gives the live values here for any property, requested or not, whereas UI
        /// Automation throws when a property was not fetched under an active cache request.
        /// </summary>
        public AutomationElementInformation Cached { get { return Current; } }

        AutomationElement(string[] fields, long hwnd, int place)
        {
            string[] bounds = fields[3].Split(',');
            Current = new AutomationElementInformation {
                ControlType = ControlType.Named(fields[0]), LocalizedControlType = fields[1], Name = fields[2],
                BoundingRectangle = fields[3] == "-" ? Rect.Empty : new Rect(Number(bounds[0]), Number(bounds[1]), Number(bounds[2]), Number(bounds[3])),
                IsOffscreen = fields[4] == "1"
            };
            if (fields[5] != "-") selection = new SelectionItemPattern { Current = new SelectionItemPattern.SelectionItemPatternInformation { IsSelected = fields[5] == "1" } };
            runtimeId = new[] { 42, (int)hwnd, place };
        }

        static double Number(string text) { return double.Parse(text, CultureInfo.InvariantCulture); }

        // Reads the window lines and, under each, its element lines, whose leading spaces give the depth.
        static Dictionary<long, AutomationElement> Desktop()
        {
            Dictionary<long, AutomationElement> result = new Dictionary<long, AutomationElement>();
            string path = Environment.GetEnvironmentVariable("DESKTOP");
            if (String.IsNullOrEmpty(path) || !File.Exists(path)) return result;
            long hwnd = 0;
            int place = 0;
            List<AutomationElement> open = new List<AutomationElement>();
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
                string text = line.TrimStart(' ');
                string[] fields = text.Split('\t');
                if (fields[0] == "window") { hwnd = long.Parse(fields[1]); place = 0; open.Clear(); continue; }
                int depth = line.Length - text.Length;
                AutomationElement element = new AutomationElement(fields, hwnd, place++);
                if (depth == 0) result[hwnd] = element;
                else { element.parent = open[depth - 1]; element.parent.children.Add(element); }
                open.RemoveRange(depth, open.Count - depth);
                open.Add(element);
            }
            return result;
        }

        public static AutomationElement FromHandle(IntPtr hwnd)
        {
            if (windows == null) windows = Desktop();
            AutomationElement window;
            if (!windows.TryGetValue(hwnd.ToInt64(), out window)) throw new ElementNotAvailableException("No window " + hwnd);
            return window;
        }

        // Descendants in document order, the element itself left out.
        void Collect(Condition condition, List<AutomationElement> found)
        {
            foreach (AutomationElement child in children)
            {
                if (condition.Matches(child)) found.Add(child);
                child.Collect(condition, found);
            }
        }

        /// <summary>
        /// The scope argument is ignored and only descendants are searched, so the element itself
        /// is never returned even for TreeScope.Element, unlike UI Automation, which honours the
        /// scope.
        /// </summary>
        public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        {
            List<AutomationElement> found = new List<AutomationElement>();
            Collect(condition, found);
            return new AutomationElementCollection(found);
        }

        public int[] GetRuntimeId() { return runtimeId; }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = pattern == SelectionItemPattern.Pattern ? selection : null;
            return patternObject != null;
        }

        public object GetCurrentPattern(AutomationPattern pattern)
        {
            object patternObject;
            if (!TryGetCurrentPattern(pattern, out patternObject)) throw new InvalidOperationException("Pattern not supported");
            return patternObject;
        }
    }
}
