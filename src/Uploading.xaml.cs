/*
 * Uploads the queued files one at a time to a folder URL, sending each file in 256 KB blocks as
 * multipart/form-data POST requests from a background thread. Start fixes the target folder and
 * total size, then StartUploadFirstItem opens the head of the queue and launches DoWriteFile. When
 * all of a file's blocks are sent, FileUploadedSuccessfully moves it to the uploaded list on the
 * UI thread and starts the next file, and an empty queue shows the UploadFinished page. The worker
 * thread reaches controls only through the Dispatcher-queued SetProgress and SetStatus. A block
 * whose request fails or times out is sent again after a one-second pause until it succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.IO;
using System.Threading;
using System.Xml;
using System.Text;

namespace LorreRia
{
    public partial class Uploading : Page
    {
        /// <summary>
        /// How long the worker waits for a block's request callbacks before aborting the request
        /// and sending the block again.
        /// </summary>
        private const int FileRequestWaitTimeout = 5 * 60 * 1000; // 5 minutes
        /// <summary>
        /// Pause before a block is resent after a failure or timeout.
        /// </summary>
        private const int BlockRetryDelay = 1000; // 1 second

        /// <summary>
        /// Files still waiting, head first; the head is the file currently being sent.
        /// </summary>
        public IList<System.IO.FileInfo> FileItems
        {
            get { return m_fileItems; }
        }

        public string TargetFolder { get; private set; }
        
        protected FileInfo CurrentFileInfo { get; private set; }
        protected string CurrentFilePath { get; private set; }
        /// <summary>
        /// Sum of all queued file lengths, used as the maximum of the overall progress bar.
        /// </summary>
        protected long TotalSize { get; private set; }
        /// <summary>
        /// Bytes the server has answered for, across all files; it grows in the response callback
        /// and is read on the UI thread by SetProgress.
        /// </summary>
        protected long UploadedSize { get; private set; }

        private IList<System.IO.FileInfo> m_fileItems = new List<System.IO.FileInfo>();

        /// <summary>
        /// Files taken off the queue after their last block; its count is what the finish page
        /// shows.
        /// </summary>
        private IList<System.IO.FileInfo> m_uploadedItems = new List<System.IO.FileInfo>();

        /// <summary>
        /// Stream of the file being sent. StartUploadFirstItem opens it and the worker thread reads
        /// from it.
        /// </summary>
        private System.IO.FileStream m_currentReadStream = null;

        public Uploading()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Anything that is not a FileInfo is skipped, so a ListBox item collection can be passed
        /// in directly.
        /// </summary>
        public void AddFiles(IEnumerable<object> files)
        {
            foreach (var file in files)
            {
                if (file is System.IO.FileInfo)
                    m_fileItems.Add((System.IO.FileInfo)file);
            }
        }

        public void Start(string targetPath)
        {
            foreach (var fileItem in FileItems)
            {
                listBoxFiles.Items.Add(fileItem);
            }

            if (targetPath.EndsWith("/"))
                TargetFolder = targetPath;
            else
                TargetFolder = targetPath + '/';

            
            labelTargetFolder.Content = string.Format("Uploading to {0}", TargetFolder);
            labelStatus.Content = "";

            // Measured once before any upload starts; SetProgress compares UploadedSize against
            // it.
            long totalSize = 0;
            foreach (var fileItem in FileItems)
            {
                totalSize += fileItem.Length;
            }
            TotalSize = totalSize;
            UploadedSize = 0;
            progressBarTotal.Maximum = TotalSize;

            StartUploadFirstItem();
        }

        protected void StartUploadFirstItem()
        {
            // Disposes and clears the previous file's stream if one is still held.
            if (m_currentReadStream != null)
            {
                m_currentReadStream.Dispose();
                m_currentReadStream = null;
            }

            if (FileItems.Count > 0)
            {
                var fileItem = FileItems[0];
                // Opened here on the UI thread; the worker only reads from this stream.
                m_currentReadStream = fileItem.OpenRead();
                
                progressBarFile.Maximum = m_currentReadStream.Length;

                CurrentFilePath = TargetFolder + Uri.EscapeDataString(fileItem.Name);
                CurrentFileInfo = fileItem;
                labelCurrentFile.Content = string.Format("Uploading {0}", fileItem.Name);

                progressBarFile.Value = 0;

                // Each file gets a new thread, which ends by queueing FileUploadedSuccessfully;
                // that method calls back here, so files are sent strictly one after another.
                var thread = new System.Threading.Thread(DoWriteFile);
                thread.Start();
            }
            else
            {
                UploadFinished();
            }
        }

        private void DoWriteFile()
        {
            // One random boundary per file, reused for every block of that file.
            var boundary = $"----RalsaLiaBoundary{Guid.NewGuid().ToString("N")}";

            var inputStream = m_currentReadStream;
            bool finish = false;
            do
            {
                // Each block is at most 262144 bytes (256 KB); a new buffer and memory stream are
                // made for every block.
                var bytes = new byte[262144];
                // Offset of this block in the file, taken before Read advances the stream.
                long blockPosition = inputStream.Position;

                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                var readSize = inputStream.Read(bytes, 0, bytes.Length);

                // A zero-byte read means the end of the file and ends the outer loop.
                if (readSize > 0)
                {
                    var utf8 = Encoding.UTF8;
                    byte[] buffer;

                    var sb = new System.Text.StringBuilder();
                    sb.AppendLine($"--{boundary}");
                    sb.AppendLine("Content-Disposition: form-data; name=\"Command\"");
                    sb.AppendLine("Content-Type: text/plain");
                    sb.AppendLine();
                    sb.AppendLine("UploadFile");
                    sb.AppendLine($"--{boundary}");
                    sb.AppendLine("Content-Disposition: form-data; name=\"Rewrite\"");
                    sb.AppendLine("Content-Type: text/plain");
                    sb.AppendLine();
                    // The first block sends Always; later blocks send Never and add BlockPos and
                    // BlockSize. For example, a 600000-byte file goes out as blocks at 0 (262144
                    // bytes, Always), at 262144 (262144 bytes) and at 524288 (75712 bytes).
                    if (blockPosition == 0)
                        sb.AppendLine("Always");
                    else
                        sb.AppendLine("Never");
                    sb.AppendLine($"--{boundary}");

                    if (blockPosition != 0)         // Если это не первый блок, то указывается смещение как параметр. И размер 
                    {
                        sb.AppendLine("Content-Disposition: form-data; name=\"BlockPos\"");
                        sb.AppendLine("Content-Type: text/plain");
                        sb.AppendLine();
                        sb.AppendLine(blockPosition.ToString());
                        sb.AppendLine($"--{boundary}");

                        sb.AppendLine("Content-Disposition: form-data; name=\"BlockSize\"");
                        sb.AppendLine("Content-Type: text/plain");
                        sb.AppendLine();
                        sb.AppendLine(readSize.ToString());
                        sb.AppendLine($"--{boundary}");

                    }
                    // The file part has no Content-Type header; its raw bytes follow the blank
                    // line and end with CRLF before the closing boundary.
                    sb.AppendLine($"Content-Disposition: form-data; name=\"File\"; filename=\"{CurrentFileInfo.Name}\"");
                    sb.AppendLine();

                    // Как только это пишется - отправляем на сервер
                    buffer = utf8.GetBytes(sb.ToString());
                    ms.Write(buffer, 0, buffer.Length);
                    ms.Write(bytes, 0, readSize);
                    ms.WriteByte(13);
                    ms.WriteByte(10);

                    var sb2 = new StringBuilder();
                    sb2.AppendLine($"--{boundary}--");
                    sb2.AppendLine(".");

                    var buffer2 = utf8.GetBytes(sb2.ToString());
                    ms.Write(buffer2, 0, buffer2.Length);

                    // Becomes true only once the server has answered this block, and that ends the
                    // resend loop.
                    bool retry = false;
                    do
                    {
                        // Each attempt gets a fresh event and request; the callbacks set the event
                        // on success or on any exception.
                        var waitSignal = new AutoResetEvent(false);
                        bool wroteSucceed = false;
                        var startDT = DateTime.UtcNow;
                        var requestUri = new UriBuilder(this.CurrentFilePath);

                        var request = HttpWebRequest.CreateHttp(requestUri.Uri);
                        var app = (App)Application.Current;
                        request.Method = "POST";
                        // Credentials are attached only when both a user name and a password were
                        // passed in at start-up.
                        if (!string.IsNullOrEmpty(app.Username) && !string.IsNullOrEmpty(app.Password))
                        {
                            request.UseDefaultCredentials = false;
                            request.Credentials = new NetworkCredential(app.Username, app.Password);
                        }
                        // The cookie is named Security and scoped to this file's URL.
                        if (!string.IsNullOrEmpty(app.SecurityCookie))
                        {
                            request.CookieContainer = new CookieContainer();
                            request.CookieContainer.Add(
                                requestUri.Uri,
                                new Cookie("Security", app.SecurityCookie));
                        }

                        request.ContentType = string.Format("multipart/form-data; boundary={0}", boundary);
                        // The whole block body is built in memory first so its exact length can be
                        // declared.
                        request.ContentLength = ms.Length;
                        request.BeginGetRequestStream(eRequest =>
                        {
                            try
                            {
                                using (var stream = request.EndGetRequestStream(eRequest))
                                {
                                    // Rewinding lets the same body be written again on every
                                    // attempt.
                                    ms.Seek(0, System.IO.SeekOrigin.Begin);
                                    ms.WriteTo(stream);
                                }

                                request.BeginGetResponse(eResponse =>
                                {
                                    try
                                    {
                                        var response = request.EndGetResponse(eResponse);
                                        using (var responseStream = response.GetResponseStream()) // get the response stream
                                        using (var xmlReader = XmlReader.Create(responseStream))
                                        {
                                            // Success only needs the response to begin with
                                            // readable XML, and its content is not examined. If
                                            // Read returns false, the event is never set, so the
                                            // worker waits out the full timeout and resends the
                                            // block.
                                            if (xmlReader.Read())
                                            {
                                                var completeDT = DateTime.UtcNow;
                                                // Integer arithmetic: a 262144-byte block taking 499
                                                // ms gives 262144 / 500 = 524, then 524 * 1000 /
                                                // 1024 = 511. The +1 prevents division by zero.
                                                var uploadingSpeedKbPerSec = readSize / ((long)(completeDT - startDT).TotalMilliseconds + 1) * 1000 / 1024;
                                                this.UploadedSize += readSize;
                                                this.SetStatusAsync(string.Format("Speed is: {0} Kb/sec", uploadingSpeedKbPerSec));
                                                wroteSucceed = true;
                                                waitSignal.Set();
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        this.SetStatusAsync(ex.Message);
                                        waitSignal.Set();
                                    }
                                }, request);
                            }
                            catch (Exception ex)
                            {
                                this.SetStatusAsync(ex.Message);
                                waitSignal.Set();
                            }
                        }, request);

                        // On timeout the request is aborted and wroteSucceed is not consulted, so
                        // the block is sent again.
                        if (waitSignal.WaitOne(FileRequestWaitTimeout))
                            retry = wroteSucceed;
                        else
                            request.Abort();
                        // Only failed attempts pause; after a success the worker goes straight on
                        // to the next read.
                        if (!retry)
                            Thread.Sleep(BlockRetryDelay);
                    }
                    while (!retry);

                    // Queued only after the block is accepted, so the file bar shows the end of
                    // the last confirmed block.
                    SetProgressAsync(blockPosition, readSize);
                }
                else
                    finish = true;
                    //Это закончился входной поток
            } while (!finish);

            // Closes the stream; StartUploadFirstItem also disposes it before opening the next
            // file.
            inputStream.Close();

            // Returns control to the UI thread, which removes this file from the queue and starts
            // the next one.
            Dispatcher.BeginInvoke(new Action(FileUploadedSuccessfully));
        }

        private void SetProgressAsync(long position, int readSize)
        {
            Dispatcher.BeginInvoke(new SetProgressDelegate(SetProgress), position, readSize);
        }

        private void SetProgress(long position, int readSize)
        {
            // Set to the block's end offset, e.g. 524288 + 75712 = 600000 for the last block of a
            // 600000-byte file.
            progressBarFile.Value = position + readSize;
            progressBarTotal.Value = this.UploadedSize;

        }

        private void SetStatusAsync(string message)
        {
            Dispatcher.BeginInvoke(new SetStatusDelegate(SetStatus), message);
        }

        private void SetStatus(string message)
        {
            labelStatus.Content = message;
        }

        /// <summary>
        /// Queues the same step that DoWriteFile queues at its end, for callers that are not on the
        /// UI thread.
        /// </summary>
        public void FileUploadedSuccessfullyAsync()
        {
            Dispatcher.BeginInvoke(new Action(FileUploadedSuccessfully));
        }

        public void FileUploadedSuccessfully()
        {
            // Must run on the UI thread because it edits the list box. Removing the head lets
            // StartUploadFirstItem take the next file at index 0.
            m_uploadedItems.Add(this.CurrentFileInfo);
            m_fileItems.Remove(this.CurrentFileInfo);
            listBoxFiles.Items.Remove(CurrentFileInfo);

            this.CurrentFileInfo = null;

            StartUploadFirstItem();
        }

        public void UploadFinished()
        {
            // The finish page replaces this page's content, then receives the number of files that
            // were completed.
            var page = new UploadFinished();
            Content = page;
            page.MarkFinished(m_uploadedItems.Count);
        }

        // Executes when the user navigates to this page.
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        private delegate void SetProgressDelegate(long position, int readSize);
        private delegate void SetStatusDelegate(string message);
    }
}
