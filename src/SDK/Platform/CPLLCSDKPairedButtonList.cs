/*
 * Pairs a list-of-buttons device with a CPLLCSDKDeviceButtonList helper and keeps the list items
 * it shows. Presses go both ways: press and pressedAtDevice send an index to the helper. The
 * helper's onButtonPressed reports an index back, which is passed to the device with that button's
 * values. Items can arrive before or after the first configuration apply. isApplied decides
 * whether setItems must also rebuild attributes, actions and events and raise a definition change,
 * or leave that to the apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK.Platform
{
    // CPLLCSDKPairedButtonList
    // Pair Platform Extension SOLNOTECListButtonsDevice
    public partial class CPLLCSDKPairedButtonList : CPLLCSDKPlatformExtension
    {
        private SOLNOTECListButtonsDevice listDevice;
        private CPLLCSDKDeviceButtonList sdkButtonList;
        private List<string[]> items;
        /// <summary>
        /// Volatile so that setItems sees the true written by the apply callback even when the two
        /// run on different threads.
        /// </summary>
        private volatile bool isApplied = false;
        private readonly object applyLock = new object();

        // Constructors
        public CPLLCSDKPairedButtonList(CPLLCSDKPlatform owner, SOLNOTECListButtonsDevice device, bool testing = false)
            : this(owner, device, SOLNOTECVariables.coverScreen, null, null, 10, testing, null)
        {
        }

        // Device
        private SOLNOTECListButtonsDevice getDevice() => listDevice;

        private void setDevice(SOLNOTECListButtonsDevice value) => listDevice = value;

        // Common
        private CPLLCSDKDeviceButtonList getCommon() => sdkButtonList;

        private void setCommon(CPLLCSDKDeviceButtonList value) => sdkButtonList = value;

        // Items
        private List<string[]> getItems() => items;

        private void storeItems(List<string[]> value) => items = value;

        // ToString
        public override string ToString()
        {
            return $@"ToString:{getDevice().Name}";
        }

        // UpdateDevice
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($@"{getDevice().Name}:updateDevice{SOLNOTECVariables.SPACE + SOLNOTECVariables.NL}");

            setDevice((SOLNOTECListButtonsDevice) device);
        }

        // Link
        public override void Link()
        {
            onConsole?.Invoke(string.Format(SOLNOTECVariables.LINK, SOLNOTECVariables.buttonsList, getDevice().Name,
                isTesting));

            _name = getDevice().Name;

            getCommon().onConsole = toConsole;
            getCommon().onException = onException;
            // onButtonPressed is set before the helper links, so presses the helper reports from
            // then on reach buttonPressed.
            getCommon().onButtonPressed = buttonPressed;
            getCommon().Link();
        }

        // onButtonPressed
        private void buttonPressed(int index)
        {
            onConsole?.Invoke(
                $@"{SOLNOTECVariables.buttonsList}:{getDevice().Name}:onButtonPressed{SOLNOTECVariables.SPACE}{index}");

            // Hands the device the pressed index together with the values the helper holds for
            // that index.
            getDevice().setPress(index, getCommon().getValues(index));
        }

        // Press
		public void press(int index)
		{
            onConsole?.Invoke(
                $@"{SOLNOTECVariables.buttonsList}:{getDevice().Name}:Press{SOLNOTECVariables.SPACE}{index}");

            getCommon().press(index);
		}

        // setItems
        public void setItems(IEnumerable<string[]> items)
        {
            onConsole?.Invoke(
                $@"{SOLNOTECVariables.buttonsList}:{getDevice().Name}:setItems{SOLNOTECVariables.SPACE}{isApplied}");

            try
            {
                // A null sequence is ignored and the previous items are kept.
                if (items == null) return;
                // ToList copies the sequence into a new list, though the string arrays inside are
                // still shared with the caller.
                lock (applyLock)
                {
                    storeItems(items.ToList());
                    getCommon().setItems(getItems(), null);
                    // Before the first apply, storing the items is enough, because the apply callback
                    // builds attributes, actions and events itself.
                    if (!isApplied) return;
                    getCommon().RetrieveAttributes();
                    getCommon().establishActions();
                    getCommon().establishEvents();
                    getCommon().updateUI();
                    // Signals that the entity's definition changed once the rebuild is done.
                    RaiseDefinitionChangedEvent();
                }
            }
            catch (Exception ee)
            {
                onException($@"{getDevice().Name}:setItems", ee);
            }
        }

        // pressedAtDevice
        public void pressedAtDevice(int index)
        {
            onConsole?.Invoke(
                $@"{SOLNOTECVariables.buttonsList}:{getDevice().Name}:pressedAtDevice:{index}");

            getCommon().pressedAtDevice(index);
        }

        // Apply
        protected override ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return applyPaired(getDevice(), action, stepId, values,
                () =>
                {
                    lock (applyLock)
                    {
                        getCommon().RetrieveAttributes();
                        getCommon().establishActions();
                        getCommon().establishEvents();
                        getCommon().handleInitialization();
                        // Set under applyLock, so a setItems call that runs before the build stores
                        // the items for it, and one that runs during it waits and then rebuilds.
                        isApplied = true;
                    }
                    RaiseDefinitionChangedEvent();
                    onEnd();
                });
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
    }
}
