// Stand-in for Silverlight's System.Windows: only the types and members that LorreRia and its XAML use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Linq;

namespace System.Windows
{
    public class DependencyObject
    {
        public Dispatcher Dispatcher
        {
            get { return Dispatcher.Main; }
        }
    }

    public class Deployment : DependencyObject
    {
        public static Deployment Current { get; } = new Deployment();
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public class StartupEventArgs : EventArgs
    {
        public IDictionary<string, string> InitParams { get; internal set; }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public Exception ExceptionObject { get; internal set; }
        public bool Handled { get; set; }
    }

    public interface IDataObject
    {
        bool GetDataPresent(string format);
        object GetData(string format);
    }

    public static class DataFormats
    {
        public const string FileDrop = "FileDrop";
    }

    public class DragEventArgs : RoutedEventArgs
    {
        public IDataObject Data { get; internal set; }
        public bool Handled { get; set; }
    }

    public class UIElement : DependencyObject
    {
        public bool AllowDrop { get; set; }
        public event EventHandler<DragEventArgs> Drop;
        public event EventHandler<DragEventArgs> DragOver;

        internal virtual IEnumerable<UIElement> LogicalChildren
        {
            get { return Enumerable.Empty<UIElement>(); }
        }

        internal void RaiseDrop(DragEventArgs e)
        {
            // Silverlight raises DragEnter before DragOver and routes Drop up through the
            // element's parents; this stub raises DragOver and then Drop on this element only.
            DragOver?.Invoke(this, e);
            Drop?.Invoke(this, e);
        }
    }

    public class FrameworkElement : UIElement
    {
        public string Name { get; set; }

        // What a user sees of the element; the host's `show` prints it.
        internal virtual string Shown
        {
            get { return ""; }
        }

        public object FindName(string name)
        {
            return Descendants(this).OfType<FrameworkElement>().FirstOrDefault(e => e.Name == name);
        }

        internal static IEnumerable<UIElement> Descendants(UIElement element)
        {
            return element.LogicalChildren.SelectMany(c => Descendants(c).Prepend(c));
        }
    }

    public class Application
    {
        public static Application Current { get; private set; }
        public UIElement RootVisual { get; set; }
        public event EventHandler<StartupEventArgs> Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public Application()
        {
            Current = this;
        }

        internal void RaiseStartup(IDictionary<string, string> initParams)
        {
            Startup?.Invoke(this, new StartupEventArgs { InitParams = initParams });
        }

        internal void RaiseExit()
        {
            Exit?.Invoke(this, EventArgs.Empty);
        }

        internal bool RaiseUnhandledException(Exception error)
        {
            var e = new ApplicationUnhandledExceptionEventArgs { ExceptionObject = error };
            UnhandledException?.Invoke(this, e);
            return e.Handled;
        }

        // Builds the component's tree from the XAML that the markup compile embedded under the file's name.
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            var name = resourceLocator.OriginalString.Split(";component/")[1];
            using (var stream = component.GetType().Assembly.GetManifestResourceStream(name))
            {
                Fill(component, XElement.Load(stream), component);
            }
        }

        private static void Fill(object element, XElement xaml, object component)
        {
            // Silverlight's XAML parser sets properties of any type, attached properties and
            // markup extensions; this stub sets only primitive, string and object properties from
            // the attribute text, wires events to methods of the component, takes x:Name and skips
            // everything else, including property elements.
            foreach (var attribute in xaml.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                var name = attribute.Name.LocalName;
                var property = element.GetType().GetProperty(name);
                var handler = element.GetType().GetEvent(name);
                if (attribute.Name.NamespaceName.Length > 0 || name.Contains('.'))
                {
                    if (name == "Name")
                        ((FrameworkElement)element).Name = attribute.Value;
                }
                else if (handler != null)
                {
                    handler.AddEventHandler(element, Delegate.CreateDelegate(handler.EventHandlerType, component, attribute.Value));
                }
                else if (property != null && (property.PropertyType.IsPrimitive || property.PropertyType == typeof(string) || property.PropertyType == typeof(object)))
                {
                    var type = property.PropertyType == typeof(object) ? typeof(string) : property.PropertyType;
                    property.SetValue(element, Convert.ChangeType(attribute.Value, type, Globalization.CultureInfo.InvariantCulture));
                }
            }

            foreach (var childXaml in xaml.Elements().Where(e => !e.Name.LocalName.Contains('.')))
            {
                // Silverlight resolves each element by its XML namespace; this stub looks the name
                // up only among the types of System.Windows.Controls in its own assembly and
                // throws when none matches.
                var child = (UIElement)Activator.CreateInstance(typeof(Control).Assembly.GetType("System.Windows.Controls." + childXaml.Name.LocalName, true));
                Fill(child, childXaml, component);
                if (element is Panel panel)
                    panel.Children.Add(child);
                else if (element is UserControl userControl)
                    userControl.Content = child;
                else
                    ((ContentControl)element).Content = child;
            }
        }
    }
}

namespace System.Windows.Threading
{
    using System.Collections.Concurrent;

    // One dispatcher for the one UI thread: the host's main thread runs what any thread queues.
    public class Dispatcher
    {
        internal static readonly Dispatcher Main = new Dispatcher();
        private readonly BlockingCollection<Action> m_queue = new BlockingCollection<Action>();

        public void BeginInvoke(Action a)
        {
            m_queue.Add(a);
        }

        public void BeginInvoke(Delegate d, params object[] args)
        {
            m_queue.Add(() => d.DynamicInvoke(args));
        }

        // Runs the queued work on the calling thread until `until` holds. An exception that nothing handles goes to
        // Application.UnhandledException; unhandled there, it ends the host.
        public void Run(Func<bool> until)
        {
            while (!until())
            {
                if (!m_queue.TryTake(out var work, 20))
                    continue;
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    var error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                    if (!Application.Current.RaiseUnhandledException(error))
                    {
                        Console.Error.WriteLine(error);
                        Environment.Exit(1);
                    }
                }
            }
        }
    }
}

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs
    {
    }
}

// Namespaces that the files' using lines name but whose types they never call.
namespace System.Windows.Ink
{
    internal class Placeholder
    {
    }
}

namespace System.Windows.Media.Animation
{
    internal class Placeholder
    {
    }
}

namespace System.Windows.Documents
{
    internal class Placeholder
    {
    }
}
