/*
 * Wraps a button-list device so that its list is an interlock list, exposes the selected entry,
 * and switches modes, logging each call through the console callback.
 */
using Crestron.SimplSharp;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
	public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
	{
		public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
		{
		}

		protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
		{
			onConsole?.Invoke(string.Format(StringTable.rc(-1059542032), @base.Name, item, number));
			// Current and setMode cast _list to this type, so another list type would make them do
			// nothing.
			return new CPLLCSDKExtensionUIListInterlock(owner, device.coverType, 100, item, number);
		}

		public string Current
		{
			get
			{
				// Gives an empty string when the cast fails or Current is null.
				return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
			}
		}
		public void setMode(string mode)
		{
			// Logs before the mode change, even when the cast fails.
			onConsole?.Invoke(StringTable.rc(-1059541957) + @base.Name + StringTable.rc(-1059583712) + mode);
			(_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
		}
	}
}
