/*
 * Shows a modal two-button window owned by the application's main window and reports which button
 * was pressed. Show hides any dialog still referenced from an earlier call, builds a new one,
 * blocks in ShowDialog, and then returns the static _result that the button handlers set. Because
 * both the result and the current dialog live in static fields, only one dialog is tracked at a
 * time. Exceptions while building or showing are logged, and the current _result is returned.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Features.Metrics.Helper;
using Evritra.VantageService.Utilities;
using GarneVel.Features.Metrics.MetricEventCreator;

namespace GarneVel.Views.Dialog
{
    public partial class ConsentDialog : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Shared by every instance and reset to None in the constructor, so closing the window
        /// without pressing a button leaves None as the answer.
        /// </summary>
        private static ContentDialogResult _result;
        private static ConsentDialog _dialog;

        private readonly string _primaryButtonText;
        private readonly string _secondaryButtonText;

        public string PrimaryButtonText
        {
            get { return _primaryButtonText; }
            init
            {
                if (_primaryButtonText == value)
                {
                    return;
                }
                _primaryButtonText = value;
                OnPropertyChanged(nameof(PrimaryButtonText));
            }
        }

        public string SecondaryButtonText
        {
            get { return _secondaryButtonText; }
            init
            {
                if (_secondaryButtonText == value)
                {
                    return;
                }
                _secondaryButtonText = value;
                OnPropertyChanged(nameof(SecondaryButtonText));
            }
        }

        private ConsentDialog()
        {
            InitializeComponent();
            _result = ContentDialogResult.None;
            Owner = Application.Current.MainWindow;
        }

        public static ContentDialogResult Show(string title, string content, string primaryBtnText, string secondaryBtnText)
        {
            try
            {
                CloseDialog();
                var dialog = new ConsentDialog
                {
                    Title = title,
                    Content = content,
                    PrimaryButtonText = primaryBtnText,
                    SecondaryButtonText = secondaryBtnText
                };
                // Kept in the static field so CloseDialog and the button handlers can hide this
                // instance; hiding a window shown with ShowDialog ends its modal loop and lets
                // Show continue.
                _dialog = dialog;
                _dialog.ShowDialog();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
            }

            return _result;
        }

        public static void CloseDialog()
        {
            _dialog?.Hide();
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void ContentDialog_PrimaryButtonClick(object sender, object args)
        {
            // The result has to be stored before hiding, since hiding ends ShowDialog and Show
            // reads _result straight after.
            _result = ContentDialogResult.Primary;
            CloseDialog();
        }

        private void ContentDialog_SecondaryButtonClick(object sender, object args)
        {
            _result = ContentDialogResult.Secondary;
            CloseDialog();
        }
    }
}
