using System.Windows;
using GuitarTabBuilder.App.Playback;

namespace GuitarTabBuilder.App.Dialogs
{
    /// <summary>
    /// Guide dialog explaining where to obtain the JN soundfont: shows a download link
    /// and the folder the soundfont files go in.
    /// </summary>
    public partial class JnSoundFontGuideDialog : Window
    {
        public JnSoundFontGuideDialog()
        {
            InitializeComponent();
            LinkButton.Content = SoundFontAssets.JnDownloadUrl;
            LinkButton.NavigateUri = SoundFontAssets.JnDownloadUrl;
            // The folder shown comes from the playback assets, so it matches the path the player
            // looks in.
            FolderText.Text = SoundFontAssets.FolderPath;
        }

        private void OnOkClick(object sender, RoutedEventArgs e) => Close();
    }
}
