/*
 * Stand-in for Windows' UIAutomationTypes assembly (version 4.0.0.0), which Mono lacks: the
 * identifier types, control types and enums that SilentPresenter's Dnd class uses, with the same
 * names and signatures as the reference assembly the program is compiled against. Mono loads it
 * from the exe's folder in place of the framework's. The elements behind them are in the
 * UIAutomationClient stand-in.
 */
using System;

namespace System.Windows.Automation
{
    public class AutomationIdentifier : IComparable
    {
        internal AutomationIdentifier(string programmaticName) { ProgrammaticName = programmaticName; }

        public string ProgrammaticName { get; private set; }

        public int CompareTo(object obj)
        {
            return string.CompareOrdinal(ProgrammaticName, ((AutomationIdentifier)obj).ProgrammaticName);
        }
    }

    public class AutomationProperty : AutomationIdentifier
    {
        internal AutomationProperty(string programmaticName) : base(programmaticName) { }
    }

    public class AutomationPattern : AutomationIdentifier
    {
        internal AutomationPattern(string programmaticName) : base(programmaticName) { }
    }

    public class ControlType : AutomationIdentifier
    {
        ControlType(string programmaticName) : base(programmaticName) { }

        public static readonly ControlType Button = new ControlType("ControlType.Button");
        public static readonly ControlType ListItem = new ControlType("ControlType.ListItem");
        public static readonly ControlType RadioButton = new ControlType("ControlType.RadioButton");
        public static readonly ControlType Window = new ControlType("ControlType.Window");
    }

    [Flags]
    public enum TreeScope
    {
        Element = 1,
        Children = 2,
        Descendants = 4,
        Subtree = 7,
        Parent = 8,
        Ancestors = 16
    }

    public enum ToggleState
    {
        Off = 0,
        On = 1,
        Indeterminate = 2
    }
}
