/*
 * Presents localized guidance with actions to install from the Microsoft Store, uninstall through
 * Windows Settings, or close the application. The constructor sets the resource culture from the
 * user's first preferred Windows language and copies localized strings into bindable properties.
 * It then uses the param string to show either plNeedUninstallOtherVantage or
 * plNeeUseNoramlVantage. Handlers wired at load time or from the markup launch store or settings
 * URIs, or shut the application down. A resize handler briefly hides and restores plShadow.
 */
using GarneVel.Utilities.COM;
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace GarneVel.Views.UnSupport
{
    using GarneVel.Applicable;
    using Evritra.VantageService.Utilities;

    /// <summary>
    /// Interaction logic for UnSupportPage.xaml
    /// </summary>
    public partial class UnSupportPage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Fallback button captions, used until the constructor replaces them with localized
        /// resource strings.
        /// </summary>
        private string _installGarneVel = "INSTALL GARNEVEL";
        private string _closeApplicationText = "CLOSE APPLICATION";
        private string _heloMeUninstallText = "HELP ME UNINSTALL";

        public string InstallGarneVel
        {
            get { return _installGarneVel; }
            set
            {
                if (_installGarneVel != value)
                {
                    _installGarneVel = value;
                    OnPropertyChanged("InstallGarneVel");
                }
            }
        }

        public string CloseApplicationText
        {
            get { return _closeApplicationText; }
            set
            {
                if (_closeApplicationText != value)
                {
                    _closeApplicationText = value;
                    OnPropertyChanged("CloseApplicationText");
                }
            }
        }

        public string HeloMeUninstallText
        {
            get { return _heloMeUninstallText; }
            set
            {
                if (_heloMeUninstallText != value)
                {
                    _heloMeUninstallText = value;
                    OnPropertyChanged("HeloMeUninstallText");
                }
            }
        }

        /// <summary>
        /// The text properties below all follow one pattern. The setter compares against the stored
        /// value and raises PropertyChanged only on a change. The name literal passed must match
        /// the property name exactly, or bound controls will not refresh.
        /// </summary>
        private string _compatibleTips;
        public string CompatibleTips
        {
            get
            {
                return _compatibleTips;
            }
            set
            {
                if (_compatibleTips != value)
                {
                    _compatibleTips = value;
                    OnPropertyChanged("CompatibleTips");
                }
            }
        }

        private string _condition1;
        public string Condition1
        {
            get
            {
                return _condition1;
            }
            set
            {
                if (_condition1 != value)
                {
                    _condition1 = value;
                    OnPropertyChanged("Condition1");
                }
            }
        }
        private string _condition2;
        public string Condition2
        {
            get
            {
                return _condition2;
            }
            set
            {
                if (_condition2 != value)
                {
                    _condition2 = value;
                    OnPropertyChanged("Condition2");
                }
            }
        }
        private string _tbBrandRequirement;
        public string TbBrandRequirement
        {
            get
            {
                return _tbBrandRequirement;
            }
            set
            {
                if (_tbBrandRequirement != value)
                {
                    _tbBrandRequirement = value;
                    OnPropertyChanged("TbBrandRequirement");
                }
            }
        }
        private string _requirementTips;
        public string RequirementTips
        {
            get
            {
                return _requirementTips;
            }
            set
            {
                if (_requirementTips != value)
                {
                    _requirementTips = value;
                    OnPropertyChanged("RequirementTips");
                }
            }
        }

        private string _inCompatibleTips;
        public string InCompatibleTips
        {
            get
            {
                return _inCompatibleTips;
            }
            set
            {
                if (_inCompatibleTips != value)
                {
                    _inCompatibleTips = value;
                    OnPropertyChanged("InCompatibleTips");
                }
            }
        }

        private string _incompatible_action_tips;
        public string Incompatible_action_tips
        {
            get
            {
                return _incompatible_action_tips;
            }
            set
            {
                if (_incompatible_action_tips != value)
                {
                    _incompatible_action_tips = value;
                    OnPropertyChanged("Incompatible_action_tips");
                }
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public UnSupportPage(string param)
        {
            this.InitializeComponent();
            this.Loaded += this.ErrorPage_Loaded;
            this.SizeChanged += this.UnSupportPage_SizeChanged;

            // Uses the first entry of the user's Windows language preference list, and an empty
            // list falls back to en-US. The culture is set before any resource is read, so each
            // string below is looked up in that language.
            var languages = Windows.System.UserProfile.GlobalizationPreferences.Languages;
            ResourcesLE.ResourcesLE.Culture = new CultureInfo(languages.FirstOrDefault() ?? "en-US");
            // Assigning through the properties raises PropertyChanged, so controls that are
            // already bound pick up the localized texts.
            InstallGarneVel = ResourcesLE.ResourcesLE.installButton_Content;
            CloseApplicationText = ResourcesLE.ResourcesLE.CloseButton_Content;
            HeloMeUninstallText = ResourcesLE.ResourcesLE.UninstallButton_Content;
            CompatibleTips = ResourcesLE.ResourcesLE.compatibleTips_Text;
            Condition1 = ResourcesLE.ResourcesLE.condition1_Text;
            Condition2 = ResourcesLE.ResourcesLE.condition2_Text;
            TbBrandRequirement = ResourcesLE.ResourcesLE.condition3_Text;
            RequirementTips = ResourcesLE.ResourcesLE.requirementTips_Text;
            InCompatibleTips = ResourcesLE.ResourcesLE.incompatibleTips_Text;
            Incompatible_action_tips = ResourcesLE.ResourcesLE.incompatible_action_tips_Text;

            // A case-insensitive substring match on param decides which panel is visible, and
            // exactly one of the two is shown in either branch. A null param throws here.
            if (param.Contains("NeedUninstallOtherVantage=true", StringComparison.OrdinalIgnoreCase))
            {
                plNeedUninstallOtherVantage.Visibility = Visibility.Visible;
                plNeeUseNoramlVantage.Visibility = Visibility.Collapsed;
            }
            else
            {
                plNeedUninstallOtherVantage.Visibility = Visibility.Collapsed;
                plNeeUseNoramlVantage.Visibility = Visibility.Visible;
            }
            // When this check returns true, the brand requirement line is hidden. Otherwise its
            // visibility from the markup is left unchanged.
            if (CommercialVantageApplicableDetector.IsIgnoreBrandEnabled())
            {
                tbBrandRequirement.Visibility = Visibility.Collapsed;
            }
            LogUtil.Logger.Trace("ServiceInstallingPage OnNavigatedTo:" + param);
        }

        /// <summary>
        /// Subscribes the install handler each time the page raises Loaded.
        /// </summary>
        void ErrorPage_Loaded(object sender, RoutedEventArgs e)
        {
            this.btnInstall.Click += OnInstallGarneVel;
        }
        /// <summary>
        /// Hides plShadow, waits 100 ms without blocking the UI thread, then shows it again so the
        /// mask is refreshed. The await resumes on the UI context, so changing Visibility
        /// afterwards is allowed. Rapid resizes each start their own delay, and the last one to
        /// finish leaves the panel visible.
        /// </summary>
        private async void UnSupportPage_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Execute mask refresh after 100ms
            plShadow.Visibility = Visibility.Collapsed;
            await Task.Delay(100);
            plShadow.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Opens the Microsoft Store product page for the ID in the URI through the Windows
        /// launcher. The launch result is not checked.
        /// </summary>
        private async void OnInstallGarneVel(object sender, RoutedEventArgs e)
        {
            await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-windows-store://pdp/?ProductId=9WZDNCRFJ4MV"));
        }
        private void OnCloseApplication(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
        /// <summary>
        /// Opens the Windows Settings apps and features page, where the user can uninstall apps.
        /// </summary>
        private async void OnHelpMeUninstall(object sender, RoutedEventArgs e)
        {
            await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:appsfeatures"));
        }

        #region INotifyPropertyChanged Members

        /// <summary>
        ///  The event for changed properties.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the PropertyChanged event for the given property.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copies the delegate to a local, so an unsubscribe between the null check and the
            // call cannot leave it null.
            var h = PropertyChanged;
            if (h != null)
                h(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
