/*
 * Holds the addin's shared names, window type names, date and time formats, registry paths and
 * download locations, plus a version string read once from the running assembly and then cached.
 */
using System;
using System.Reflection;

namespace GenericMessagingAddin
{
	public static class Constants
    {
		public enum DesktopTemplateType
		{
			SLRecsVariation1,
			SLRecsVariation2,
			Generic
		}

		public enum WebAppNotificationCenterEvent
		{
			New,
			OutOfDate
		}

		public const string AddinName = "GenericMessagingAddin";

		/// <summary>
		/// The first read takes the version of the assembly executing this code and stores it in
		/// the backing field, so later reads return that stored string.
		/// </summary>
		public static string AddinVersion
		{
			get
			{
				if (_cachedAddinVersion == null)
				{
					_cachedAddinVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
				}

				return _cachedAddinVersion ?? "0.0.0.0";
			}
		}

		private static string _cachedAddinVersion;
		public static readonly string WindowType = "Evritra.Messaging.Desktop.Ui.View.Windows.MessageDisplayWindow";
		public static readonly string SLRecsTwoPageWindow = "Evritra.Messaging.Desktop.Ui.View.Windows.SLRecsTwoPageWindow";
		public static readonly string SLRecsOnePageWindow = "Evritra.Messaging.Desktop.Ui.View.Windows.SLRecsWindow1";
		public const string DateTimeFormat = "yyyy-MM-ddTHH:mm:ss";
		/// <summary>
		/// A span of 1 day, 2 hours, 3 minutes and 4 seconds renders as "1:2:03:04", with hours
		/// unpadded.
		/// </summary>
		public const string TimespanFormat = @"d\:h\:mm\:ss";
		public const string DisplayDateFormat = "MM/dd/yyyy";
		/// <summary>
		/// These strings equal the names of the first two DesktopTemplateType members.
		/// </summary>
		public const string SLRecsTemplate1 = "SLRecsVariation1";
		public const string SLRecsTemplate2 = "SLRecsVariation2";
		public static string VantageSvcRegistryKey = @"HKEY_CURRENT_USER\Software\Evritra\VantageService";
		public static string AddinRegistryKey = @"HKEY_CURRENT_USER\Software\Evritra\VantageService\AddinData";
		/// <summary>
		/// Each registry key sits under the one before it.
		/// </summary>
		public static string MessagingRegistryKey = @"HKEY_CURRENT_USER\Software\Evritra\VantageService\AddinData\GenericMessagingAddin";
		public const string CONFIGTEMPFILENAME = "config.xml";
		public const string CONFIGDOWNLOADURL = "https://filedownload.evritra.com/enm/sift/msgs/config-3.3.xml";
		public const string MESSAGEDOWNLOADURL = "https://filedownload.evritra.com/enm/sift/msgs/";
		public const string VantageAppID = "E046963F.EvritraCompanion_k1h2ywk1493x8";
	}
}
