// Stand-in for Silverlight's System.Windows.Controls (with the SDK's Label and the navigation Page):
// only the types and members that LorreRia and its XAML use. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
        public bool IsEnabled { get; set; } = true;
    }

    public class ContentControl : Control
    {
        public object Content { get; set; }

        internal override IEnumerable<UIElement> LogicalChildren
        {
            get { return Content is UIElement child ? new[] { child } : base.LogicalChildren; }
        }

        internal override string Shown
        {
            get { return Content is UIElement ? "" : Convert.ToString(Content); }
        }
    }

    public class UserControl : Control
    {
        public UIElement Content { get; set; }

        internal override IEnumerable<UIElement> LogicalChildren
        {
            get { return Content != null ? new[] { Content } : base.LogicalChildren; }
        }
    }

    public class Page : UserControl
    {
        protected virtual void OnNavigatedTo(Navigation.NavigationEventArgs e)
        {
        }
    }

    public class Button : ContentControl
    {
        public event EventHandler<RoutedEventArgs> Click;

        internal void RaiseClick()
        {
            Click?.Invoke(this, new RoutedEventArgs());
        }
    }

    public class Label : ContentControl
    {
    }

    public class ItemCollection : Collection<object>
    {
    }

    public class ListBox : Control
    {
        public ItemCollection Items { get; } = new ItemCollection();
        /// <summary>
        /// Silverlight's ListBox raises SelectionChanged when its selection changes; this stub's
        /// list is a plain list and raises nothing.
        /// </summary>
        public IList SelectedItems { get; } = new List<object>();
        public string DisplayMemberPath { get; set; }

        internal string Display(object item)
        {
            var member = DisplayMemberPath == null ? null : item.GetType().GetProperty(DisplayMemberPath);
            return Convert.ToString(member != null ? member.GetValue(item) : item);
        }

        internal override string Shown
        {
            get { return string.Join(", ", Items.Select(i => (SelectedItems.Contains(i) ? "*" : "") + Display(i))); }
        }
    }

    public class ProgressBar : Control
    {
        public double Minimum { get; set; }
        public double Maximum { get; set; } = 100;
        /// <summary>
        /// Silverlight keeps Value between Minimum and Maximum; this stub stores any value as
        /// given.
        /// </summary>
        public double Value { get; set; }

        internal override string Shown
        {
            get { return Value + "/" + Maximum; }
        }
    }

    public class Panel : FrameworkElement
    {
        public Collection<UIElement> Children { get; } = new Collection<UIElement>();

        internal override IEnumerable<UIElement> LogicalChildren
        {
            get { return Children; }
        }
    }

    public class Grid : Panel
    {
    }

    public class StackPanel : Panel
    {
    }

    // The browser's open-file dialog: the host asks for one line of paths, separated by spaces; an empty line is Cancel.
    public class OpenFileDialog
    {
        public bool Multiselect { get; set; }
        public string Filter { get; set; }
        public IEnumerable<FileInfo> Files { get; private set; }

        /// <summary>
        /// Silverlight throws a SecurityException when the dialog is not shown from a
        /// user-initiated event handler; this stub shows it from any call.
        /// </summary>
        public bool? ShowDialog()
        {
            Console.WriteLine("open file dialog ({0}), paths:", Filter);
            var paths = (Silverlight.Host.Input.ReadLine() ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Files = paths.Take(Multiselect ? paths.Length : 1).Select(p => new FileInfo(p)).ToList();
            return paths.Length > 0;
        }
    }
}
