// Stand-in for the Silverlight browser plug-in: it starts an application assembly as a page would,
// then runs its dispatcher on the main thread and takes the user's actions, one a line, from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Silverlight
{
    public static class Host
    {
        public static TextReader Input { get; private set; } = Console.In;

        // Usage: Silverlight <application.dll> ["key=value,key=value"] [<page URL>]
        public static void Main(string[] args)
        {
            Start(args[0], args.Length > 1 ? args[1] : "", args.Length > 2 ? args[2] : null);
            Run(Console.In);
            Application.Current.RaiseExit();
            Environment.Exit(0);
        }

        public static void Start(string assemblyPath, string initParams, string pageUrl)
        {
            HtmlPage.Document.DocumentUri = pageUrl == null ? null : new Uri(pageUrl);
            var query = HtmlPage.Document.DocumentUri?.Query.TrimStart('?') ?? "";
            HtmlPage.Document.QueryString = Pairs(query.Split('&'), Uri.UnescapeDataString);
            // The plug-in starts the application class that the package's manifest names as its
            // entry point; this stub instead takes the first type in the assembly that derives
            // from Application.
            var type = Assembly.LoadFrom(assemblyPath).GetTypes().First(t => t.IsSubclassOf(typeof(Application)));
            ((Application)Activator.CreateInstance(type)).RaiseStartup(Pairs(initParams.Split(','), v => v));
        }

        private static IDictionary<string, string> Pairs(string[] items, Func<string, string> decode)
        {
            return items.Where(i => i.Contains('=')).Select(i => i.Split('=', 2)).ToDictionary(p => decode(p[0]).Trim(), p => decode(p[1]).Trim());
        }

        // Reads actions until `quit` or the end of input; each runs on the dispatcher before the next line is read.
        public static void Run(TextReader input)
        {
            Input = input;
            var quit = false;
            new Thread(() =>
            {
                while (!quit)
                {
                    var line = input.ReadLine();
                    var done = new ManualResetEventSlim();
                    Dispatcher.Main.BeginInvoke(() =>
                    {
                        try
                        {
                            quit = line == null || !Perform(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                        }
                        finally
                        {
                            done.Set();
                        }
                    });
                    done.Wait();
                }
            }) { IsBackground = true }.Start();
            Dispatcher.Main.Run(() => quit);
        }

        private static bool Perform(string[] words)
        {
            var action = words.FirstOrDefault();
            var element = words.Length > 1 ? (Application.Current.RootVisual as FrameworkElement)?.FindName(words[1]) : null;
            if (action == "quit")
                return false;
            if (action == "show")
            {
                foreach (var named in FrameworkElement.Descendants(Application.Current.RootVisual).Prepend(Application.Current.RootVisual).OfType<FrameworkElement>().Where(e => e.Name != null))
                    Console.WriteLine("{0} {1}: {2}", named.GetType().Name, named.Name, (named.Shown + ((named as Control)?.IsEnabled == false ? " (disabled)" : "")).Trim());
            }
            else if (element is Control control && !control.IsEnabled)
                Console.WriteLine("{0} is disabled", words[1]);
            else if (action == "click" && element is Button button)
                button.RaiseClick();
            else if (action == "drop" && element is UIElement target && target.AllowDrop)
                target.RaiseDrop(new DragEventArgs { Data = new FileDrop(words.Skip(2).Select(p => new FileInfo(p)).ToArray()) });
            else if (action == "select" && element is ListBox list)
            {
                list.SelectedItems.Clear();
                foreach (var item in list.Items.Where(i => words.Skip(2).Contains(list.Display(i))))
                    list.SelectedItems.Add(item);
            }
            else
                Console.WriteLine("actions: show | click NAME | drop NAME PATH... | select NAME TEXT... | quit");
            return true;
        }

        private class FileDrop : IDataObject
        {
            private readonly FileInfo[] m_files;

            public FileDrop(FileInfo[] files)
            {
                m_files = files;
            }

            public bool GetDataPresent(string format)
            {
                return format == DataFormats.FileDrop;
            }

            public object GetData(string format)
            {
                return GetDataPresent(format) ? m_files : null;
            }
        }
    }
}
