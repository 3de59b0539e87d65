/*
 * Base page whose navigation entry point subclasses override; calling OnNavigate on the base page
 * throws NotImplementedException.
 */
using System;
using System.Windows.Controls;
using GarneVel.InjectionObject;
using GarneVel.UserControls;

namespace GarneVel.Views
{
    public class VantageHomePage : Page
    {
        public virtual void OnNavigate(string url)
        {
            throw new NotImplementedException();
        }
    }
}
