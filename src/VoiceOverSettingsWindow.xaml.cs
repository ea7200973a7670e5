/*
 * Code-behind for the settings dialog: assigning Settings also makes it the DataContext, so the
 * XAML bindings work on that object. Session must be set before the folder picker is used. Save
 * and Cancel only set DialogResult, which reports the user's choice to whoever opened the window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Elravo.Api;
using Microsoft.Win32;

namespace Elravo.VoiceOverHelper
{
    /// <summary>
    /// Interaction logic for VoiceOverSettingsWindow.xaml
    /// </summary>
    public partial class VoiceOverSettingsWindow : Window
    {
        private VoiceOverSettings mSettings;


        public ApiSession Session { get; set; }

        public VoiceOverSettings Settings
        {
            get { return mSettings; }
            set
            {
                mSettings = value;
                DataContext = mSettings;
            }
        }

        public VoiceOverSettingsWindow()
        {
            InitializeComponent();
        }

        private void OnChooseTargetFolder(object aSender, RoutedEventArgs aE)
        {
            ObjectProxy selection = null;

            // Lets the user pick only asset folders or packages; the setting changes only when the
            // picker returns true, and the folder setter then updates the stored id and name.
            if (Session.SelectObject(out selection, IsObjectAllowed, false, null, true))
            {
                Settings.TargetAssetFolder = selection;
            }

        }

        private void OnBrowseForSheetPath(object aSender, RoutedEventArgs aE)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "Excel files (*.xlsx)|*.xlsx";
            dialog.FilterIndex = 1;
            dialog.RestoreDirectory = true;

            // Starts the dialog at the current path when there is one.
            if (!string.IsNullOrEmpty(Settings.VoiceOverSheetOutputPath))
                dialog.FileName = Settings.VoiceOverSheetOutputPath;

            if (dialog.ShowDialog() == true)
            {
                Settings.VoiceOverSheetOutputPath = dialog.FileName;
            }
        }

        private void OnSaveSettings(object aSender, RoutedEventArgs aE)
        {
            DialogResult = true;
        }

        private void OnCancelSettings(object aSender, RoutedEventArgs aE)
        {
            DialogResult = false;
        }

        private void ShowVideoDemonstration(object aSender, RequestNavigateEventArgs aE)
        {
            // Opens the link's URI with the system's default handler, and Handled stops the window
            // from navigating to it as well.
            Process.Start(new ProcessStartInfo(aE.Uri.AbsoluteUri));
            aE.Handled = true;
        }

        /// <summary>
        /// Allow only Asset Folders and Asset Packages
        /// </summary>
        private static bool IsObjectAllowed(ObjectProxy aObject)
        {
            return aObject.ObjectType == ObjectType.AssetFolder || aObject.ObjectType == ObjectType.AssetPackage;
        }
    }
}
