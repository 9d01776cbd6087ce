using System;
using Windows.Foundation;
using Windows.UI.Xaml.Controls;

namespace MEmarket
{
    public sealed partial class AddRepoPage : ContentDialog
    {
        /// <summary>
        /// Stays null if the user cancels, since only the Add handler assigns it.
        /// </summary>
        public string RepoUrl { get; private set; }

        public AddRepoPage()
        {
            InitializeComponent();
        }

        private void ContentDialog_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            RepoUrl = RepoUrlTextBox.Text.Trim();

            // Setting Cancel keeps the dialog open, so a blank or whitespace-only entry can't be
            // confirmed; RepoUrl goes back to null, so a cancel after it still leaves null.
            if (string.IsNullOrEmpty(RepoUrl))
            {
                RepoUrl = null;
                args.Cancel = true;
            }
        }

        private void ContentDialog_SecondaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // Do nothing, closes the dialog
        }
    }
}
