/*
 * Lets the user build a list of non-empty local files, through an open-file dialog or by dropping
 * files on the list, and then hands that list to an Uploading page. A file whose name matches one
 * already listed replaces that entry, so names stay unique within the list. When App has no usable
 * TargetFolder, the list and buttons are disabled and the upload handler does nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace LorreRia
{
    public partial class MainPage : UserControl
    {
        public MainPage()
        {
            InitializeComponent();

            var app = (App)Application.Current;
            // Relies on App having set TargetFolder before this page is created; a value of only
            // whitespace counts as missing.
            if (string.IsNullOrWhiteSpace(app.TargetFolder))
            {
                buttonAddFiles.IsEnabled = false;
                buttonUploadNow.IsEnabled = false;
                buttonExcludeFiles.IsEnabled = false;
                listBoxFiles.IsEnabled = false;

                labelMessage.Content = "Uploading is disabled";
            }
            else
            {
                labelMessage.Content = "Files can be dropped to list";
            }
        }

        private void buttonAddFiles_Click(object sender, RoutedEventArgs e)
        {
            var dlgOpenFile = new OpenFileDialog();
            dlgOpenFile.Multiselect = true;
            dlgOpenFile.Filter = "All files (*.*)|*.*";
            var dlgResult = dlgOpenFile.ShowDialog();
            // Files are added only when ShowDialog returned true; null or false (cancelled) adds
            // nothing.
            if (dlgResult != null && !(dlgResult.HasValue && dlgResult.Value == false))
            {
                foreach (var fileItem in dlgOpenFile.Files)
                {
                    // Zero-length files are skipped; dropped files get the same test.
                    if (fileItem.Length <= 0)
                        continue;

                    if (!ReplaceItem(fileItem))
                        listBoxFiles.Items.Add(fileItem);
                }
            }

        }

        /// <summary>
        /// Matches on FileInfo.Name only, so two files with the same name in different folders
        /// count as one.
        /// </summary>
        private bool ItemExists(string fileName)
        {
            var item = (from object i in listBoxFiles.Items where ((System.IO.FileInfo)i).Name == fileName select i).FirstOrDefault();
            return item != null;
        }

        /// <summary>
        /// Matching is by name only, and the newer FileInfo moves to the end rather than keeping
        /// its place: [a.txt, b.txt] plus a new a.txt gives [b.txt, a.txt]. Returns false when
        /// nothing matched, so the caller appends instead.
        /// </summary>
        private bool ReplaceItem(System.IO.FileInfo fileItem)
        {
            for (int i = 0; i < listBoxFiles.Items.Count; i++)
            {
                var item = listBoxFiles.Items[i];
                if (((System.IO.FileInfo)item).Name == fileItem.Name)
                {
                    listBoxFiles.Items.RemoveAt(i);
                    listBoxFiles.Items.Add(fileItem);
                    return true;
                }
            }

            return false;
        }

        private void listBoxFiles_Drop(object sender, DragEventArgs e)
        {
            var dataObject = e.Data;
            // Only file drops are handled; any other data leaves the event unhandled.
            if (dataObject.GetDataPresent(DataFormats.FileDrop))
            {
                // Note that you can have more than one file.  
                var files = dataObject.GetData(DataFormats.FileDrop) as System.IO.FileInfo[];
                if (files != null)
                {
                    e.Handled = true;

                    foreach (var fileItem in files)
                    {
                        if (fileItem.Length <= 0)
                            continue;

                        if (!ReplaceItem(fileItem))
                            listBoxFiles.Items.Add(fileItem);
                    }
                }
            }
        }

        private void listBoxFiles_DragOver(object sender, DragEventArgs e)
        {
        }

        private void buttonExcludeFiles_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied with ToList first, because removing items changes
            // SelectedItems while it is being enumerated.
            foreach (var item in listBoxFiles.SelectedItems.Cast<object>().ToList())
            {
                listBoxFiles.Items.Remove(item);
            }
        }

        private void buttonUploadNow_Click(object sender, RoutedEventArgs e)
        {
            var app = (App)Application.Current;
            if (!string.IsNullOrWhiteSpace(app.TargetFolder))
            {
                // AddFiles must come before Start, since Start reads FileItems to fill its list
                // and compute the total size; replacing Content then removes this page from view.
                var page = new Uploading();
                page.AddFiles(listBoxFiles.Items);
                Content = page;
                page.Start(app.TargetFolder);
            }
        }
    }
}
