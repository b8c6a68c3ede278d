using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Silverlight;
using Xunit;

// The stand-in holds one application at a time, as the plug-in did: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorreRia.Tests
{
    public class JobTests : IDisposable
    {
        private const string Target = "TargetFolder=http://127.0.0.1:9/files/";
        private readonly string m_folder = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(m_folder, true);
        }

        [Fact]
        public void StartEnablesUploadingOnlyWithATargetFolder()
        {
            var controls = new[] { "buttonAddFiles", "buttonUploadNow", "buttonExcludeFiles", "listBoxFiles" };
            foreach (var (initParams, pageUrl) in new[] { (Target, null), ("Username=user", "http://127.0.0.1:9/page.html?TargetFolder=http%3A%2F%2F127.0.0.1%3A9%2F") })
            {
                Start(initParams, pageUrl);
                Assert.Equal("Files can be dropped to list", Find<Label>("labelMessage").Content);
                Assert.All(controls, name => Assert.True(Find<Control>(name).IsEnabled));
            }

            // No target folder, or one in the query string on another server than the page's: everything is disabled.
            foreach (var pageUrl in new[] { "http://127.0.0.1/page.html", "http://127.0.0.1/page.html?TargetFolder=http%3A%2F%2F127.0.0.1%3A9%2F" })
            {
                // Without a port the page is on port 80, so in the second address the query's
                // target on port 9 counts as another server.
                Start("Username=user", pageUrl);
                Assert.Equal("Uploading is disabled", Find<Label>("labelMessage").Content);
                Assert.All(controls, name => Assert.False(Find<Control>(name).IsEnabled));
            }
        }

        [Fact]
        public void AddFilesSkipsEmptyFilesAndReplacesAListedName()
        {
            var a = MakeFile("a.txt", 10);
            var b = MakeFile("b.txt", 10);
            var otherB = MakeFile("other/b.txt", 20);
            Start(Target);
            // Each click opens the file dialog, which reads the next line as its paths: the first
            // takes a, b and the empty file, which is left out; the second gives other/b.txt,
            // which replaces b.txt; the third gets an empty line, which is Cancel.
            Act($"click buttonAddFiles\n{a} {b} {MakeFile("empty.txt", 0)}\nclick buttonAddFiles\n{otherB}\nclick buttonAddFiles\n\n");
            Assert.Equal(new[] { a, otherB }, ListedFiles());
        }

        [Fact]
        public void DropFilesSkipsEmptyFilesAndReplacesAListedName()
        {
            var a = MakeFile("a.txt", 10);
            var otherA = MakeFile("other/a.txt", 20);
            var b = MakeFile("b.txt", 10);
            Start(Target);
            Act($"drop listBoxFiles {a} {MakeFile("empty.txt", 0)}\ndrop listBoxFiles {otherA} {b}");
            Assert.Equal(new[] { otherA, b }, ListedFiles());
        }

        [Fact]
        public void ExcludeFilesRemovesTheSelectedOnes()
        {
            var b = MakeFile("b.txt", 10);
            Start(Target);
            // select picks the listed items whose shown text is a.txt or c.txt, so b.txt is the
            // only one left after the exclude.
            Act($"drop listBoxFiles {MakeFile("a.txt", 10)} {b} {MakeFile("c.txt", 10)}\nselect listBoxFiles a.txt c.txt\nclick buttonExcludeFiles");
            Assert.Equal(new[] { b }, ListedFiles());
        }

        [Fact]
        public void UnhandledErrorIsReportedToThePage()
        {
            var gone = MakeFile("gone.txt", 10);
            var standardError = Console.Error;
            var page = new StringWriter();
            Start(Target);
            Act($"drop listBoxFiles {gone}");
            File.Delete(gone);
            // HtmlWindow.Eval writes page script to Console.Error, so capturing it shows what
            // reached the page; the finally restores it for the tests that follow.
            Console.SetError(page);
            try
            {
                Act("click buttonUploadNow");
                WaitFor(() => page.ToString().Contains("throw new Error(\"Unhandled Error in Silverlight Application Could not find file"));
            }
            finally
            {
                Console.SetError(standardError);
            }
        }

        [Fact]
        public void UploadSendsEveryBlockWithCredentialsAndCookie()
        {
            // MakeFile's bytes vary with their offset, so a block written at the wrong place fails
            // the comparisons below.
            var big = MakeFile("big.bin", 600000);
            var small = MakeFile("small.txt", 5);
            // The server answers 401 without the Basic credentials user:secret and 403 without the
            // Security cookie token, so the files are written only if the application sent both.
            var prefix = StartServer(FreePort(), "--user", "user", "--password", "secret", "--cookie", "token");
            Start($"TargetFolder={prefix}files,Username=user,Password=secret,SecurityCookie=token");
            Act($"drop listBoxFiles {big} {small}\nclick buttonUploadNow");
            // Find gives null until an element with this name is in the tree, so the wait lasts
            // until the application adds the label.
            WaitFor(() => Find<Label>("labelItemsUploaded") != null);
            Assert.Equal("Files uploaded: 2", Find<Label>("labelItemsUploaded").Content);
            Assert.Equal(File.ReadAllBytes(big), File.ReadAllBytes(Path.Combine(m_folder, "server/files/big.bin")));
            Assert.Equal(File.ReadAllBytes(small), File.ReadAllBytes(Path.Combine(m_folder, "server/files/small.txt")));
        }

        [Fact]
        public void UploadRetriesABlockUntilTheServerTakesIt()
        {
            var file = MakeFile("file.bin", 300000);
            var port = FreePort();
            Start($"TargetFolder=http://127.0.0.1:{port}/files/");
            // While the port drops every connection, the tries come a pause apart.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Act($"drop listBoxFiles {file}\nclick buttonUploadNow");
            var tries = 0;
            var window = DateTime.UtcNow.AddSeconds(2);
            WaitFor(() =>
            {
                for (; listener.Pending(); tries++)
                    listener.AcceptTcpClient().Close();
                return DateTime.UtcNow > window;
            });
            listener.Stop();
            // At least one try shows the application reached the port; at most four in two seconds
            // shows it pauses between tries.
            Assert.InRange(tries, 1, 4);
            WaitFor(() => (string)Find<Label>("labelStatus").Content != "");
            // The same port now gets a server with no credentials or cookie check, so a later try
            // can succeed.
            StartServer(port);
            WaitFor(() => Find<Label>("labelItemsUploaded") != null);
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(m_folder, "server/files/file.bin")));
        }

        private static void Start(string initParams, string pageUrl = null)
        {
            Host.Start(typeof(App).Assembly.Location, initParams, pageUrl);
        }

        private static void Act(string actions)
        {
            // At the end of the string ReadLine gives null, which ends Run, so Act returns after
            // the last action has run.
            Host.Run(new StringReader(actions));
        }

        private static void WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            // The dispatcher runs the application's queued work on the test thread while the
            // condition is polled; the assert fails if 30 seconds passed first.
            Deployment.Current.Dispatcher.Run(() => condition() || DateTime.UtcNow > deadline);
            Assert.True(condition());
        }

        private static T Find<T>(string name)
        {
            return (T)((FrameworkElement)Application.Current.RootVisual).FindName(name);
        }

        private static string[] ListedFiles()
        {
            return Find<ListBox>("listBoxFiles").Items.Cast<FileInfo>().Select(f => f.FullName).ToArray();
        }

        private string MakeFile(string name, int size)
        {
            var path = Path.Combine(m_folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 7 % 251)).ToArray());
            return path;
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private string StartServer(int port, params string[] options)
        {
            var prefix = $"http://127.0.0.1:{port}/";
            var args = new[] { "--root", Path.Combine(m_folder, "server"), "--prefix", prefix }.Concat(options).ToArray();
            // UploadServer's top-level program runs in this process on a background thread, so its
            // endless loop does not keep the test run alive; a request for /files/big.bin is
            // written to server/files/big.bin under the test folder.
            new Thread(() => Assembly.Load("UploadServer").EntryPoint.Invoke(null, new object[] { args })) { IsBackground = true }.Start();
            return prefix;
        }
    }
}
