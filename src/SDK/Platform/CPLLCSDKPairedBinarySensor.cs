/*
 * Pairs a relay device, shown as a binary sensor, with a CPLLCSDKDeviceRelay object that does the
 * SDK work. Link routes that object's console and exception output here before linking it. When
 * applyPaired finishes, the page is applied with the device and a true flag, the display is shown,
 * and onApplied subscribers are told. Device events are forwarded by name and return whether the
 * common object handled them.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.Support;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK.Platform
{
    // CPLLCSDKPairedBinarySensor
    // Pair Platform Extension SOLNOTECRelayDevice
    public class CPLLCSDKPairedBinarySensor : CPLLCSDKPlatformExtension
    {
        private SOLNOTECRelayDevice relayDevice;
        private CPLLCSDKDeviceRelay sdkRelay;

        public Action<CPLLCSDKPairedBinarySensor> onApplied;

        // Constructor
        public CPLLCSDKPairedBinarySensor(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false)
            : base(owner, device.ID)
        {
            Device = device;
            setDevice(device);
            Base = this;
            Entity = this;
            disposeWrapper = disposeCommon;
            _module = SOLNOTECVariables.binarySensor;
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Sensor;
            Settings.isDevice = true;
            setCommon(new CPLLCSDKDeviceRelay(Base, getDevice()));
        }

        // Dispose
        private void disposeCommon()
        {
            getCommon()?.Dispose();
        }

        // Device
        private SOLNOTECRelayDevice getDevice() => relayDevice;

        private void setDevice(SOLNOTECRelayDevice value) => relayDevice = value;

        // Common
        private CPLLCSDKDeviceRelay getCommon() => sdkRelay;

        private void setCommon(CPLLCSDKDeviceRelay value) => sdkRelay = value;

        // Sensor
        public SOLNOTECRelayDevice Sensor => getDevice();

        // ToString
        public override string ToString()
        {
            return $@"ToString:{getDevice().Name}";
        }

        // UpdateDevice
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($@"{getDevice().Name}:updateDevice{SOLNOTECVariables.SPACE + SOLNOTECVariables.NL}");

            // Casting throws InvalidCastException for any other device type; the log line above
            // still shows the old name.
            setDevice((SOLNOTECRelayDevice) device);
        }

        // Link
        public override void Link()
        {
            onConsole?.Invoke(string.Format(SOLNOTECVariables.LINK, SOLNOTECVariables.binarySensor, getDevice().Name,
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
                    // Unlike the appliance pairing, this passes the device and true, and shows the
                    // display before notifying onApplied.
                    applyPage(getCommon(), getDevice(), true);
                    showDisplay();
                    onApplied?.Invoke(this);
                });
        }

        // Update
        public override void Update()
        {
            getCommon().update();
        }

        // onInitialize
        public override void onInitialize()
        {
            getCommon().updateUIInitialize();
        }

        // onUpdate
        public override void onUpdate()
        {
            getCommon().updateUI();
        }

        // event
        public bool deviceEvent(string name)
        {
            onConsole?.Invoke(SOLNOTECVariables.UPDATEID + getDevice().Name + SOLNOTECVariables.EVENTFIELD + name);
            // Returns false when no common object is set; otherwise it returns the common object's
            // result for the event.
            return getCommon()?.deviceEvent(name) ?? false;
        }
    }
}
