/*
 * The full constructor of CPLLCSDKPairedButtonList: settings first, then the list helper (an
 * interlock list when one is named) with its first items.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
    public partial class CPLLCSDKPairedButtonList
    {
        public CPLLCSDKPairedButtonList(CPLLCSDKPlatform owner, SOLNOTECListButtonsDevice device, string cover,
            string item, string interlock, int number, bool testing, IEnumerable<string[]> first)
            : base(owner, device.ID)
        {
            Device = device;
            setDevice(device);
            Base = this;
            Entity = this;
            _module = SOLNOTECVariables.buttonsList;
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Other;
            Settings.ui = cover;
            Settings.isDevice = true;
            Settings.coverType = string.IsNullOrEmpty(device.coverType) ? cover : device.coverType;
            // With an interlock name the list keeps one entry current, as a mode chooser does.
            setCommon(interlock != null
                ? new CPLLCSDKDeviceListInterlock(Base, device, interlock, number)
                : new CPLLCSDKDeviceButtonList(Base, device, item ?? device.Name, number));
            disposeWrapper = () => getCommon()?.Dispose();
            if (first != null)
                setItems(first);
        }
    }
}
