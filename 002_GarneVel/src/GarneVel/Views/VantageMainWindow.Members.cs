using System.Windows;
using GarneVel.Applicable;

namespace GarneVel.Views
{
    /// <summary>What the app's main window gives: its home page, its frame's navigation, its splash.</summary>
    public partial class VantageMainWindow
    {
        public virtual VantageHomePage CreateHomePageInstance() => new VantageHomePage();

        public virtual bool OnNavigate(object content) => false;

        public virtual void HideSplashAnimation()
        {
        }

        public virtual void NavigateToNotApplicablePage()
        {
        }
    }
}
