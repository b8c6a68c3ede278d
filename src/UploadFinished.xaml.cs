/*
 * Final screen showing how many files were uploaded; Uploading creates it, sets it as its content
 * and then calls MarkFinished with its completed-file count.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;

namespace LorreRia
{
    public partial class UploadFinished : Page
    {
        public UploadFinished()
        {
            InitializeComponent();
        }

        public void MarkFinished(int itemCount)
        {
            labelItemsUploaded.Content = string.Format("Files uploaded: {0}", itemCount);
        }

        // Executes when the user navigates to this page.
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
        }
    }
}
