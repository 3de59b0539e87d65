using System;
using System.Windows;
using Evritra.VantageService.Utilities;

namespace GarneVel.Views.Dialog
{
    /// <summary>
    /// A modal question with a primary and an optional secondary button (hidden when its text is
    /// empty); closing the window answers Close.
    /// </summary>
    public partial class VantageConfirmationDialog : Window
    {
        private ContentDialogResult _result = ContentDialogResult.Close;

        private VantageConfirmationDialog(string title, string content, string primaryBtnText, string secondaryBtnText)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            Title = title;
            contentText.Text = content;
            primaryButton.Content = primaryBtnText;
            secondaryButton.Content = secondaryBtnText;
            secondaryButton.Visibility = string.IsNullOrEmpty(secondaryBtnText) ? Visibility.Collapsed : Visibility.Visible;
        }

        public static ContentDialogResult Show(string title, string content, string primaryBtnText, string secondaryBtnText)
        {
            try
            {
                var dialog = new VantageConfirmationDialog(title, content, primaryBtnText, secondaryBtnText);
                dialog.ShowDialog();
                return dialog._result;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
                return ContentDialogResult.None;
            }
        }

        private void OnPrimaryButtonClick(object sender, RoutedEventArgs e)
        {
            _result = ContentDialogResult.Primary;
            Close();
        }

        private void OnSecondaryButtonClick(object sender, RoutedEventArgs e)
        {
            _result = ContentDialogResult.Secondary;
            Close();
        }
    }

    /// <summary>The offer to pin the app to the taskbar, shown on closing: Sure (primary), Later (secondary), or closed.</summary>
    public static class PinVantageToTaskbarConfirmationDialog
    {
        public static ContentDialogResult Show(string title, string content, string sureBtnText, string laterBtnText) =>
            VantageConfirmationDialog.Show(title, content, sureBtnText, laterBtnText);
    }

    /// <summary>A plain message with an OK button.</summary>
    public static class VantageMessageBox
    {
        public static void Show(string content, string title) => MessageBox.Show(content, title, MessageBoxButton.OK);
    }
}
