/*
 * Raises PropertyChanged for a given property name, and does nothing when no handler is
 * subscribed.
 */
using FMUI;
using System.ComponentModel;

namespace ForteMicClient
{
	public class ViewModelBase : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler? PropertyChanged;
		public void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
		
	}
}
