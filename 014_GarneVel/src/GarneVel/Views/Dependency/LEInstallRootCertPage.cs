/*
 * Runs a WPF page that either asks the user to allow a root certificate install or, after a
 * failure, offers a retry. NavigateTo picks the mode from a query-style string, toggles the named
 * buttons and note, and fills bound text properties whose setters raise PropertyChanged only on a
 * real change. For domain standard users it also splits a tagged resource string into a note title
 * and content. OK starts dependency installation on a thread-pool task, and the decline button
 * shuts the application down.
 */
using Evritra.VantageService.Utilities;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GarneVel.Dependency;
using GarneVel.Utilities;
using global::Utilities;

namespace GarneVel.Views.Dependency
{
    /// <summary>
    /// LEInstallRootCertPage.xaml
    /// </summary>
    public partial class LEInstallRootCertPage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Markers that delimit the title and content sections inside the note resource string
        /// parsed by SetNoteForDomainStandardUser.
        /// </summary>
        private const string tagTitleFront = "{Title}";
        private const string tagTitleBack = "{/Title}";
        private const string tagContentFront = "{Content}";
        private const string tagContentBack = "{/Content}";

        private string _msgText;
        private string _noteTitle;
        private string _noteContent;

        public event PropertyChangedEventHandler PropertyChanged;

        private string _okText = "OK";
        private string _thanksText = "NO THANKS";

        /// <summary>
        /// Ok text.
        /// </summary>
        public string OkText
        {
            // The getter returns the stored text uppercased, so bindings and the %s substitution
            // in NavigateTo see the uppercase form. The setter still compares the raw value.
            get => _okText.ToUpperInvariant();
            set
            {
                if (_okText == value)
                    return;

                _okText = value;
                OnPropertyChanged(nameof(OkText));
            }
        }

        /// <summary>
        /// Thanks text.
        /// </summary>
        public string ThanksText
        {
            get => _thanksText.ToUpperInvariant();
            set
            {
                if (_thanksText == value)
                    return;

                _thanksText = value;
                OnPropertyChanged(nameof(ThanksText));
            }
        }

        /// <summary>
        /// MsgText text.
        /// </summary>
        public string MsgText
        {
            get => _msgText;
            set
            {
                if (_msgText == value)
                    return;

                _msgText = value;
                OnPropertyChanged(nameof(MsgText));
            }
        }

        /// <summary>
        /// Note title text.
        /// </summary>
        public string NoteTitle
        {
            get => _noteTitle;
            set
            {
                if (_noteTitle == value)
                    return;

                _noteTitle = value;
                OnPropertyChanged(nameof(NoteTitle));
            }
        }

        /// <summary>
        /// Note content.
        /// </summary>
        public string NoteContent
        {
            get => _noteContent;
            set
            {
                if (_noteContent == value)
                    return;

                _noteContent = value;
                OnPropertyChanged(nameof(NoteContent));
            }
        }

        public LEInstallRootCertPage()
        {
            // This must run first so the named elements that NavigateTo touches exist.
            InitializeComponent();
        }

        public void NavigateTo(string param)
        {
            // Matches the flag anywhere in param, ignoring case. A null param throws
            // NullReferenceException here.
            if (param.Contains("failed=true", StringComparison.OrdinalIgnoreCase))
            {
                btnGroup.Visibility = Visibility.Visible;
                okBtn.Visibility = Visibility.Visible;
                thanksBtn.Visibility = Visibility.Collapsed;
                noteTextBlock.Visibility = Visibility.Collapsed;
                OkText = ResourcesLE.ResourcesLE.InstallDependencyPage_TryAgainBtnTxt;
                MsgText = ResourcesLE.ResourcesLE.InstallRootCertPage_InstallRootCertFailedMsg;
            }
            else  // failed != true
            {
                btnGroup.Visibility = Visibility.Visible;
                okBtn.Visibility = Visibility.Visible;
                thanksBtn.Visibility = Visibility.Visible;
                OkText = ResourcesLE.ResourcesLE.AllowInstallingDependency_OKBtnTxt;
                ThanksText = ResourcesLE.ResourcesLE.AllowInstallingDependency_NoBtnTxt;
                // The product name is substituted first. OkText is set above, so %s receives its
                // uppercased value: a button text of Allow turns %s into ALLOW.
                string msgTxt = ResourcesLE.ResourcesLE.InstallRootCertPage_InstallMsg.Replace("GarneVel", AppIdentify.GetProductName());
                MsgText = msgTxt.Replace("%s", OkText);

                // Only domain standard users see the note. Otherwise it is collapsed, so a note
                // shown by an earlier call does not stay visible.
                if (IdentityCheckUtility.IsDomainStandardUser())
                {
                    noteTextBlock.Visibility = Visibility.Visible;
                    SetNoteForDomainStandardUser();
                }
                else
                {
                    noteTextBlock.Visibility = Visibility.Collapsed;
                }
            }
        }
        /// <summary>
        /// Takes the text between each tag pair. For {Title}Hi{/Title}{Content}Body{/Content}, the
        /// title starts at 0+7=7 and ends at 9, giving Hi. The content starts at 17+9=26 and ends
        /// at 30, giving Body. If a closing tag is missing, IndexOf returns -1, the length goes
        /// negative and Substring throws ArgumentOutOfRangeException.
        /// </summary>
        private void SetNoteForDomainStandardUser()
        {
            string noteText = ResourcesLE.ResourcesLE.InstallRootCertPage_Note;
            int firstPosTitle = noteText.IndexOf(tagTitleFront) + tagTitleFront.Length;
            int lastPosTitle = noteText.IndexOf(tagTitleBack);
            int firstPosContent = noteText.IndexOf(tagContentFront) + tagContentFront.Length;
            int lastPosContent = noteText.IndexOf(tagContentBack);

            NoteTitle = noteText.Substring(firstPosTitle, lastPosTitle - firstPosTitle);
            NoteContent = noteText.Substring(firstPosContent, lastPosContent - firstPosContent);
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copies the delegate to a local, so a handler removed between the null check and the
            // call cannot cause a NullReferenceException.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        private void OnOkButtonClick(object sender, RoutedEventArgs e)
        {
            // Runs the install on the thread pool and discards the task. The click returns at
            // once, and no exception from the install is observed here.
            _ = Task.Run(async () =>
            {
                await DependencyAgent.ForceManualInstallDependencies(true);
            });
        }

        private void OnThanksButtonClick(object sender, RoutedEventArgs e)
        {
            // Declining ends the whole application instead of navigating elsewhere.
            Application.Current.Shutdown();
        }
    }//LEInstallRootCertPage
}//Namespace
