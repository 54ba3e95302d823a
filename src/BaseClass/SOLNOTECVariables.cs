/*
 * Plain text shared by the platform: setup field keys and labels, and log line formats.
 */
namespace SOLNOTEC.BaseClass
{
	public static class SOLNOTECVariables
	{
		// Platform
		public const string baseName = "Midea Portable AC";
		public const string baseURL = "https://www.midea.com";
		public const string platformName = "Midea";
		public const bool platformBegin = false;
		public const string platformException = "Midea platform";
		public const string cloudAddress = "mapp.appsmb.com";

		// Setup fields
		public const string propAddress = "address";
		public const string propAddressD = "Unit addresses";
		public const string propAddressK = "IP addresses of the units, separated by spaces or commas; empty to discover by broadcast";
		public const string propPolling = "polling";
		public const string propDisplay = "displayLight";
		public const string propDisplayD = "Display light";
		public const string propDisplayK = "Keep the panel light as the unit has it, off, or on";
		public const string propTempScale = "tempScale";
		public const string propAccount = "account";
		public const string propAccountD = "Cloud account";
		public const string propAccountK = "Account used to fetch keys for version 3 units";
		public const string propPassword = "password";
		public const string propPasswordD = "Cloud password";
		public const string propPasswordK = "Password of the cloud account";
		public const string propCloud = "cloud";
		public const string propCloudD = "Cloud address";
		public const string propCloudK = "Cloud service address";
		public const string propKeys = "keys";
		public const string none = "Unchanged";
		public const string off = "Off";
		public const string on = "On";
		public const string fahrenheit = "Fahrenheit";
		public const string celsius = "Celsius";
		public const string InvalidIPAddress = "InvalidIPAddress";
		public const string InvalidUsernamePassword = "InvalidUsernamePassword";
		public const string coverScreen = "Screen";

		// Modules
		public const string buttonModule = "Button";
		public const string buttonsList = "ButtonList";
		public const string applianceModule = "Appliance";
		public const string binarySensor = "BinarySensor";

		// Log lines
		public const string APPLY = "{0} apply {1} {2}";
		public const string UPDATE = "{0} link address={1} polling={2} display={3} celsius={4} account={5}";
		public const string LINK = "{0} link {1} testing={2}";
		public const string linkKeyDrivers = "{0}|{1}|{2}|{3}|{4}|{5}";
		public const string DISPOSE = "Dispose";
		public const string HANDLE = "handleDebug";
		public const string PROPERTIES = "platformProperties";
		public const string VARIABLES = "platformVariables";
		public const string UPLINK = "linkMidea";
		public const string KEYS = "getKeys";
		public const string KEYSET = "setKey ";
		public const string PAIR = "pair ";
		public const string PAIRTRY = "pairDevice";
		public const string POLL = "poll ";
		public const string SETON = "setOn ";
		public const string SETOFF = "setOff ";
		public const string UPDATEID = "update ";
		public const string EVENTFIELD = " event ";
		public const string alert = " alert ";
		public const string SPACE = " ";
		public const string NL = "\n";
	}
}
