/*
 * Pairs an appliance device with a CPLLCSDKDeviceAppliance object that does the SDK work, and
 * mostly forwards to it. Link names the extension and routes the common object's console and
 * exception output here, then links it. Applying configuration goes through applyPaired, whose
 * completion callback applies the page for the common object and then tells onApplied subscribers.
 * Update, UI refresh and alerts are forwarded as they are.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK.Platform
{
    // CPLLCSDKPairedAppliance
    // Pair Platform Extension SOLNOTECApplianceDevice
    public class CPLLCSDKPairedAppliance : CPLLCSDKPlatformExtension
    {
        private SOLNOTECApplianceDevice applianceDevice;
        private CPLLCSDKDeviceAppliance sdkAppliance;

        /// <summary>
        /// Raised with this extension once a configuration apply has completed and the page has
        /// been applied.
        /// </summary>
        public Action<CPLLCSDKPairedAppliance> onApplied;

        // Constructor
        public CPLLCSDKPairedAppliance(CPLLCSDKPlatform owner, SOLNOTECApplianceDevice device, bool testing = false)
            : base(owner, device.ID)
        {
            Device = device;
            setDevice(device);
            Base = this;
            Entity = this;
            disposeWrapper = disposeCommon;
            _module = SOLNOTECVariables.applianceModule;
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Appliance;
            Settings.isDevice = true;
            setCommon(new CPLLCSDKDeviceAppliance(Base, getDevice()));
        }

        // Dispose
        private void disposeCommon()
        {
            getCommon()?.Dispose();
        }

        // Device
        private SOLNOTECApplianceDevice getDevice() => applianceDevice;

        private void setDevice(SOLNOTECApplianceDevice value) => applianceDevice = value;

        // Common
        private CPLLCSDKDeviceAppliance getCommon() => sdkAppliance;

        private void setCommon(CPLLCSDKDeviceAppliance value) => sdkAppliance = value;

        // ToString
        public override string ToString()
        {
            return $@"ToString:{getDevice().Name}";
        }

        //UpdateDevice
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            // Logs with the name of the device being replaced, before the swap.
            onConsole?.Invoke($@"{getDevice().Name}:updateDevice{SOLNOTECVariables.SPACE + SOLNOTECVariables.NL}");

            // A device of another type throws InvalidCastException here.
            setDevice((SOLNOTECApplianceDevice) device);
        }

        // Link
        public override void Link()
        {
            onConsole?.Invoke(string.Format(SOLNOTECVariables.LINK, SOLNOTECVariables.applianceModule, getDevice().Name,
                isTesting));

            _name = getDevice().Name;

            // Callbacks are set before Link so anything the common object logs or throws while
            // linking reaches this extension.
            getCommon().onConsole = toConsole;
            getCommon().onException = onException;
            getCommon().Link();
        }

        // Apply
        protected override ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return applyPaired(getDevice(), action, stepId, values,
                () =>
                {
                    applyPage(getCommon(), null, false);
                    onApplied?.Invoke(this);
                });
        }

        // Update
        public override void Update()
        {
            getCommon().update();
        }

        //onInitialize
        public override void onInitialize()
        {
            getCommon().updateUIInitialize();
        }

        // onUpdate
        public override void onUpdate()
        {
            getCommon().updateUI();
        }

        // Alert
        public bool alert(string name)
        {
            onConsole?.Invoke(SOLNOTECVariables.applianceModule + getDevice().Name + SOLNOTECVariables.alert + name);
            // Returns the common object's answer for the named alert.
            return getCommon().alert(name);
        }
    }
}
