/*
 * Holds user settings in one static instance that App serializes to JSON on sleep and replaces on
 * start; defaults are English and the new reconnect code enabled.
 */
namespace Massage
{
	public class AppSettingData
	{
		public string language { get { return _language; } set { _language = value; } }
		string _language = "en";
		public bool languageChanged { get { return _languageChanged; } set { _languageChanged = value; } }
		bool _languageChanged = false;

		public bool UseNewReconnectCode { get { return _UseNewReconnectCode; } set { _UseNewReconnectCode = value; } }
		bool _UseNewReconnectCode = true;


		public static AppSettingData setting = new AppSettingData();
	}
}
