// Stand-in for the UI Automation client (System.Windows.Automation in UIAutomationClient and
// UIAutomationTypes): the members that 020's browser monitor calls. There is no Windows desktop here:
// the root element has no child windows, so searches find nothing and registered handlers never fire.
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Windows.Automation
{
    public enum TreeScope
    {
        Element = 1,
        Children = 2,
        Descendants = 4,
        Subtree = 7,
        Parent = 8,
        Ancestors = 16
    }

    public class AutomationIdentifier
    {
        internal AutomationIdentifier(string programmaticName)
        {
            ProgrammaticName = programmaticName;
        }

        public string ProgrammaticName { get; }
    }

    public sealed class AutomationProperty : AutomationIdentifier
    {
        internal AutomationProperty(string name) : base(name) { }
    }

    public sealed class AutomationPattern : AutomationIdentifier
    {
        internal AutomationPattern(string name) : base(name) { }
    }

    public sealed class AutomationEvent : AutomationIdentifier
    {
        internal AutomationEvent(string name) : base(name) { }
    }

    public sealed class ControlType : AutomationIdentifier
    {
        private ControlType(string name) : base(name) { }

        public static readonly ControlType Edit = new ControlType("ControlType.Edit");
        public static readonly ControlType ComboBox = new ControlType("ControlType.ComboBox");
    }

    public class Condition
    {
        public static readonly Condition TrueCondition = new Condition();
    }

    public class PropertyCondition : Condition
    {
        public PropertyCondition(AutomationProperty property, object value)
        {
            Property = property;
            Value = value;
        }

        public AutomationProperty Property { get; }
        public object Value { get; }
    }

    public class AutomationEventArgs : EventArgs
    {
        public AutomationEventArgs(AutomationEvent eventId)
        {
            EventId = eventId;
        }

        public AutomationEvent EventId { get; }
    }

    public sealed class AutomationPropertyChangedEventArgs : AutomationEventArgs
    {
        public AutomationPropertyChangedEventArgs(AutomationProperty property, object oldValue, object newValue)
            : base(null)
        {
            Property = property;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public AutomationProperty Property { get; }
        public object OldValue { get; }
        public object NewValue { get; }
    }

    public delegate void AutomationEventHandler(object sender, AutomationEventArgs e);

    public delegate void AutomationPropertyChangedEventHandler(object sender, AutomationPropertyChangedEventArgs e);

    public class ElementNotAvailableException : SystemException
    {
        public ElementNotAvailableException() : base("The element is not available.") { }
    }

    public sealed class AutomationElement
    {
        public static readonly AutomationProperty NameProperty = new AutomationProperty("AutomationElementIdentifiers.NameProperty");
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty("AutomationElementIdentifiers.ControlTypeProperty");

        /// <summary>
        /// Nothing adds to this list, so every element has no children and searches below an
        /// element find nothing; UI Automation's desktop root lists the open top-level windows.
        /// </summary>
        private readonly List<AutomationElement> _children = new List<AutomationElement>();

        /// <summary>The desktop: no windows here.</summary>
        public static AutomationElement RootElement { get; } = new AutomationElement();

        public AutomationElementInformation Current => new AutomationElementInformation(this);

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition) =>
            new AutomationElementCollection(Find(scope, condition));

        public AutomationElement FindFirst(TreeScope scope, Condition condition)
        {
            foreach (var element in Find(scope, condition))
            {
                return element;
            }
            return null;
        }

        /// <summary>
        /// Name is always an empty string and every other property, ControlType included, is null;
        /// UI Automation returns the element's real values.
        /// </summary>
        public object GetCurrentPropertyValue(AutomationProperty property) =>
            property == NameProperty ? (object)string.Empty : null;

        /// <summary>No desktop here: there is no window to take the keyboard focus.</summary>
        public void SetFocus()
        {
        }

        /// <summary>
        /// Always throws; UI Automation throws this only for a pattern the element does not
        /// support.
        /// </summary>
        public object GetCurrentPattern(AutomationPattern pattern) =>
            throw new InvalidOperationException("The pattern is not supported by this element.");

        private IEnumerable<AutomationElement> Find(TreeScope scope, Condition condition)
        {
            if ((scope & TreeScope.Element) != 0 && Matches(condition))
            {
                yield return this;
            }
            if ((scope & (TreeScope.Children | TreeScope.Descendants)) == 0)
            {
                yield break;
            }
            foreach (var child in _children)
            {
                foreach (var found in child.Find((scope & TreeScope.Descendants) != 0 ? TreeScope.Subtree : TreeScope.Element, condition))
                {
                    yield return found;
                }
            }
        }

        private bool Matches(Condition condition) =>
            !(condition is PropertyCondition property) || Equals(GetCurrentPropertyValue(property.Property), property.Value);
    }

    public struct AutomationElementInformation
    {
        private readonly AutomationElement _element;

        internal AutomationElementInformation(AutomationElement element)
        {
            _element = element;
        }

        public string Name => _element.GetCurrentPropertyValue(AutomationElement.NameProperty) as string;
        /// <summary>
        /// Always false; UI Automation reports whether the element has the keyboard focus.
        /// </summary>
        public bool HasKeyboardFocus => false;
    }

    public sealed class AutomationElementCollection : IEnumerable
    {
        private readonly List<AutomationElement> _elements;

        internal AutomationElementCollection(IEnumerable<AutomationElement> elements)
        {
            _elements = new List<AutomationElement>(elements);
        }

        public int Count => _elements.Count;

        public IEnumerator GetEnumerator() => _elements.GetEnumerator();
    }

    public class ValuePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("ValuePatternIdentifiers.Pattern");
        public static readonly AutomationProperty ValueProperty = new AutomationProperty("ValuePatternIdentifiers.ValueProperty");

        private string _value = string.Empty;

        public ValuePatternInformation Current => new ValuePatternInformation(_value);

        public void SetValue(string value)
        {
            _value = value;
        }

        public struct ValuePatternInformation
        {
            internal ValuePatternInformation(string value)
            {
                Value = value;
            }

            public string Value { get; }
        }
    }

    public static class WindowPattern
    {
        public static readonly AutomationEvent WindowOpenedEvent = new AutomationEvent("WindowPatternIdentifiers.WindowOpenedEvent");
    }

    public static class Automation
    {
        /// <summary>
        /// Both Add methods only keep the handler here, ignoring their other arguments, and nothing
        /// here calls it; UI Automation invokes each handler when its event occurs.
        /// </summary>
        private static readonly List<Delegate> Handlers = new List<Delegate>();

        public static void AddAutomationEventHandler(AutomationEvent eventId, AutomationElement element, TreeScope scope, AutomationEventHandler eventHandler)
        {
            lock (Handlers)
            {
                Handlers.Add(eventHandler);
            }
        }

        public static void AddAutomationPropertyChangedEventHandler(AutomationElement element, TreeScope scope,
            AutomationPropertyChangedEventHandler eventHandler, params AutomationProperty[] properties)
        {
            lock (Handlers)
            {
                Handlers.Add(eventHandler);
            }
        }

        public static void RemoveAllEventHandlers()
        {
            lock (Handlers)
            {
                Handlers.Clear();
            }
        }
    }
}
