/*
 * Stand-in for Windows' UIAutomationClient assembly (version 4.0.0.0), which Mono lacks: the
 * elements, conditions, patterns and tree walker that SilentPresenter's Dnd class calls, with the
 * same names and signatures as the reference assembly. Mono loads it from the exe's folder.
 *
 * Its desktop holds one Settings window with the do-not-disturb control, built afresh from files in
 * $WINHOST_DIR (default ~/.winhost) each time RootElement is read:
 *   dnd-layout  absent or "win11": a ToggleSwitch named "방해 금지" with TogglePattern;
 *               "win10": Focus assist radio buttons "끄기", "우선 순위만", "알람만" with SelectionItemPattern;
 *               "none": the window holds no switch at all
 *   dnd         the switch's state: "on" or "off" (win11), "off", "priority" or "alarms" (win10);
 *               absent means off
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Windows.Automation
{
    public sealed class AutomationElement
    {
        public static readonly AutomationProperty AutomationIdProperty = new AutomationProperty("AutomationElementIdentifiers.AutomationIdProperty");
        public static readonly AutomationProperty ClassNameProperty = new AutomationProperty("AutomationElementIdentifiers.ClassNameProperty");
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty("AutomationElementIdentifiers.ControlTypeProperty");

        const string Win11ToggleId = "SystemSettings_Notifications_QuietHours_MuteNotification_Enabled_ToggleSwitch";

        readonly string _path;
        readonly string _automationId;
        readonly string _className;
        readonly AutomationElementInformation _current;
        readonly List<AutomationElement> _children = new List<AutomationElement>();
        internal AutomationElement Parent;
        object _pattern;
        AutomationPattern _patternKind;

        AutomationElement(string path, string name, string className, string automationId, ControlType type, int handle)
        {
            _path = path;
            _className = className;
            _automationId = automationId;
            _current = new AutomationElementInformation { Name = name, ControlType = type, NativeWindowHandle = handle };
        }

        AutomationElement Add(AutomationElement child, AutomationPattern kind, object pattern)
        {
            child.Parent = this;
            child._patternKind = kind;
            child._pattern = pattern;
            _children.Add(child);
            return this;
        }

        internal static string HostFile(string name)
        {
            string dir = Environment.GetEnvironmentVariable("WINHOST_DIR");
            if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? ".", ".winhost");
            return Path.Combine(dir, name);
        }

        internal static string ReadHost(string name, string fallback)
        {
            try { return File.ReadAllText(HostFile(name)).Trim(); } catch { return fallback; }
        }

        public static AutomationElement RootElement
        {
            get
            {
                var root = new AutomationElement("desktop", "데스크톱 1", "#32769", "", null, 0x10);
                var window = new AutomationElement("desktop/settings", "설정", "ApplicationFrameWindow", "", ControlType.Window, 0x30030);
                root.Add(window, null, null);
                string layout = ReadHost("dnd-layout", "win11");
                if (layout == "win10")
                {
                    foreach (var option in new[] { new[] { "off", "끄기" }, new[] { "priority", "우선 순위만" }, new[] { "alarms", "알람만" } })
                    {
                        window.Add(new AutomationElement("desktop/settings/" + option[0], option[1], "RadioButton", "", ControlType.RadioButton, 0),
                                   SelectionItemPattern.Pattern, new SelectionItemPattern(option[0]));
                    }
                }
                else if (layout != "none")
                {
                    window.Add(new AutomationElement("desktop/settings/dnd", "방해 금지", "ToggleSwitch", Win11ToggleId, ControlType.Button, 0),
                               TogglePattern.Pattern, new TogglePattern());
                }
                return root;
            }
        }

        public AutomationElementInformation Current { get { return _current; } }

        public struct AutomationElementInformation
        {
            public string Name { get; internal set; }
            public ControlType ControlType { get; internal set; }
            public int NativeWindowHandle { get; internal set; }
        }

        internal object GetValue(AutomationProperty property)
        {
            if (property == AutomationIdProperty) return _automationId;
            if (property == ClassNameProperty) return _className;
            if (property == ControlTypeProperty) return _current.ControlType;
            return null;
        }

        public AutomationElement FindFirst(TreeScope scope, Condition condition)
        {
            List<AutomationElement> found = Find(scope, condition);
            return found.Count > 0 ? found[0] : null;
        }

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        {
            return new AutomationElementCollection(Find(scope, condition));
        }

        List<AutomationElement> Find(TreeScope scope, Condition condition)
        {
            var found = new List<AutomationElement>();
            if ((scope & TreeScope.Element) != 0 && condition.Matches(this)) found.Add(this);
            foreach (AutomationElement child in _children)
            {
                if ((scope & (TreeScope.Children | TreeScope.Descendants)) != 0 && condition.Matches(child)) found.Add(child);
                if ((scope & TreeScope.Descendants) != 0) found.AddRange(child.Find(TreeScope.Descendants, condition));
            }
            return found;
        }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            // Each element in this stub carries at most one pattern and answers only for that one,
            // whereas a real element can support several patterns at once.
            patternObject = pattern == _patternKind ? _pattern : null;
            return patternObject != null;
        }

        public override bool Equals(object obj)
        {
            var other = obj as AutomationElement;
            return other != null && other._path == _path;
        }

        public override int GetHashCode() { return _path.GetHashCode(); }

        public static bool operator ==(AutomationElement left, AutomationElement right)
        {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(AutomationElement left, AutomationElement right) { return !(left == right); }
    }

    /// <summary>
    /// Only enumeration is offered here; the real collection also has Count, an indexer and CopyTo.
    /// </summary>
    public class AutomationElementCollection : IEnumerable
    {
        readonly List<AutomationElement> _items;

        internal AutomationElementCollection(List<AutomationElement> items) { _items = items; }

        public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
    }

    public abstract class Condition
    {
        internal abstract bool Matches(AutomationElement element);
    }

    public class PropertyCondition : Condition
    {
        readonly AutomationProperty _property;
        readonly object _value;

        public PropertyCondition(AutomationProperty property, object value)
        {
            _property = property;
            _value = value;
        }

        internal override bool Matches(AutomationElement element)
        {
            return Equals(element.GetValue(_property), _value);
        }
    }

    /// <summary>
    /// Only GetParent exists in this stub; the real walker can also move to children and siblings.
    /// </summary>
    public sealed class TreeWalker
    {
        public static readonly TreeWalker ControlViewWalker = new TreeWalker();

        TreeWalker() { }

        public AutomationElement GetParent(AutomationElement element) { return element.Parent; }
    }

    /// <summary>The Windows 11 switch: its state is "on" or "off" in $WINHOST_DIR/dnd.</summary>
    public class TogglePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("TogglePatternIdentifiers.Pattern");

        internal TogglePattern() { }

        public TogglePatternInformation Current
        {
            get { return new TogglePatternInformation { ToggleState = AutomationElement.ReadHost("dnd", "off") == "on" ? ToggleState.On : ToggleState.Off }; }
        }

        public void Toggle()
        {
            File.WriteAllText(AutomationElement.HostFile("dnd"), Current.ToggleState == ToggleState.On ? "off\n" : "on\n");
        }

        public struct TogglePatternInformation
        {
            public ToggleState ToggleState { get; internal set; }
        }
    }

    /// <summary>One Windows 10 Focus assist choice: selected while $WINHOST_DIR/dnd holds its key.</summary>
    public class SelectionItemPattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("SelectionItemPatternIdentifiers.Pattern");

        readonly string _key;

        internal SelectionItemPattern(string key) { _key = key; }

        public SelectionItemPatternInformation Current
        {
            get { return new SelectionItemPatternInformation { IsSelected = AutomationElement.ReadHost("dnd", "off") == _key }; }
        }

        public void Select()
        {
            File.WriteAllText(AutomationElement.HostFile("dnd"), _key + "\n");
        }

        public struct SelectionItemPatternInformation
        {
            public bool IsSelected { get; internal set; }
        }
    }

    /// <summary>No element of this desktop supports it; Dnd asks for it before TogglePattern.</summary>
    public class InvokePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("InvokePatternIdentifiers.Pattern");

        InvokePattern() { }

        /// <summary>
        /// Empty in this stub, whereas the real Invoke activates the control.
        /// </summary>
        public void Invoke() { }
    }
}
