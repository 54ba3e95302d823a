/*
 * Pairs a button device as a sensor-category entity and builds its CPLLCSDKDeviceButton helper in
 * the constructor. The constructor fills Settings first. It then creates the helper, passes
 * ApplyConfigurationItems to its establishAttributes and sets up its properties. Link wires the
 * helper's output and links it, Trigger fires its event, and applying configuration applies the
 * page through applyPaired. disposeWrapper is pointed at disposeCommon, which disposes the helper.
 */
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK.Platform
{
    // CPLLCSDKPairedButton
    // Pair Platform Extension SOLNOTECButtonDevice
    public class CPLLCSDKPairedButton : CPLLCSDKPlatformExtension
    {
        private SOLNOTECButtonDevice buttonDevice;
        private CPLLCSDKDeviceButton sdkButton;

        // Constructor
        public CPLLCSDKPairedButton(CPLLCSDKPlatform owner, SOLNOTECButtonDevice device, bool testing = false)
            : base(owner, device.ID)
        {
            // The base Device and the local field start as the same device; updateDevice later
            // changes only the local one.
            Device = device;
            setDevice(device);

            // Base and Entity both refer to this extension, and disposeWrapper is set to
            // disposeCommon, the only code here that disposes the helper.
            Base = this;
            Entity = this;
            disposeWrapper = disposeCommon;

            // Platform
            _module = SOLNOTECVariables.buttonModule;
            isTesting = testing;
            // The testing flag is copied to both the extension and its Settings.
            Settings.isTesting = testing;

            UxCategory = DeviceUxCategory.Sensor;

            // Device controls
            Settings.ui = SOLNOTECVariables.coverScreen;
            Settings.isDevice = true;
            // coverType keeps a value already in Settings and falls back to the cover-screen value
            // only when it is null or empty; textClose then takes the same value.
            Settings.coverType = string.IsNullOrEmpty(Settings.coverType) ? SOLNOTECVariables.coverScreen : Settings.coverType;
            Settings.textClose = Settings.coverType;

            // Generic Toggle
            Settings.promptScreen = true;
            // Among the prompt flags only promptScreen is enabled; the def and has values that
            // follow set the button's defaults and capabilities.
            Settings.promptClick = false;
            Settings.promptFields = false;
            Settings.promptPin = false;
            Settings.promptAuto = false;
            Settings.promptFeedback = false;
            Settings.promptTileOnly = false;
            Settings.promptPolling = false;
            Settings.promptIcons = false;
            Settings.defClick = true;
            Settings.defFeedback = false;
            Settings.defHome = false;
            Settings.defRoom = true;
            Settings.defTileOnly = true;
            Settings.defAuto = SOLNOTECVariables.on;
            Settings.hasActions = true;
            Settings.hasEvents = true;
            Settings.hasClick = true;
            Settings.hasTileOnly = true;
            Settings.hasPin = false;

            // The helper is built only after all Settings are filled, and it is given Base and the
            // device as they stand at this point.
            setCommon(new CPLLCSDKDeviceButton(Base, getDevice()));
            getCommon().establishAttributes(ApplyConfigurationItems);
            getCommon().establishProperties();
        }

        // Device
        private SOLNOTECButtonDevice getDevice() => buttonDevice;

        private void setDevice(SOLNOTECButtonDevice value) => buttonDevice = value;

        // Common
        private CPLLCSDKDeviceButton getCommon() => sdkButton;

        private void setCommon(CPLLCSDKDeviceButton value) => sdkButton = value;

        // ToString
        public override string ToString()
        {
            return $@"ToString:{getDevice().Name}";
        }

        // UpdateDevice
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($@"{getDevice().Name}:updateDevice{SOLNOTECVariables.SPACE + SOLNOTECVariables.NL}");

            setDevice((SOLNOTECButtonDevice) device);
        }

        // Link
        public override void Link()
        {
            onConsole?.Invoke(string.Format(SOLNOTECVariables.LINK, SOLNOTECVariables.buttonModule, getDevice().Name,
                isTesting));

            _name = getDevice().Name;

            getCommon().onConsole = toConsole;
            getCommon().onException = onException;
            getCommon().Link();
        }

        // Trigger
        public override void Trigger(string user)
        {
            onConsole?.Invoke($@"{getDevice().Name}:trigger{SOLNOTECVariables.SPACE}{user}");

            // The user is only logged; triggerEvent takes no arguments.
            getCommon().triggerEvent();
        }

        // Apply
        protected override ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return applyPaired(getDevice(), action, stepId, values,
                () => { applyPage(getCommon(), getDevice(), false); });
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

        // Dispose
        private void disposeCommon()
        {
            // Skips disposal when the helper was never created.
            getCommon()?.Dispose();
        }
    }
}
