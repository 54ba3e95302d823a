/*
 * The full constructor of CPLLCSDKPairedButtonList: settings first, then the list helper with
 * its first items.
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
            string item, IEnumerable<string[]> first, int number, bool testing, string icon)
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
            setCommon(new CPLLCSDKDeviceButtonList(Base, device, item ?? device.Name, number));
            disposeWrapper = () => getCommon()?.Dispose();
            if (first != null)
                setItems(first);
        }
    }
}
