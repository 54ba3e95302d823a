/*
 * Links the controller to an appliance cloud account. It declares the setup fields, checks them
 * when the link step is applied, and hands the values to a SOLNOTECMidea instance that links in
 * the background. The constructor declares the fields, wires midea's callbacks back into this
 * class, and then registers platformApply. midea reports each found device through addDevice,
 * which pairs it as a CPLLCSDKMidea. It reports device keys through setKey, which merges them into
 * one saved JSON map that getKeys reads back before every link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Platform;
using Newtonsoft.Json;
using static SOLNOTEC.Support.SOLNOTECUdp;

namespace SOLNOTEC.SDK.Midea.Platform
{
    public class Platform : CPLLCSDKPlatform
    {
        /// <summary>
        /// Temperature scale, read from settings on the first link step and then kept for the life
        /// of this instance; null until then.
        /// </summary>
        private bool? isCelsius;
        private readonly SOLNOTECMidea midea = new SOLNOTECMidea();
        /// <summary>
        /// Static, so one base device description is shared by every Platform instance and exists
        /// before the base constructor runs, which takes it as an argument.
        /// </summary>
        private static SOLNOTECBaseDevice baseDevice = new SOLNOTECBaseDevice { Name = SOLNOTECVariables.baseName, URL = SOLNOTECVariables.baseURL };
        /// <summary>
        /// Serialises setKey's read, change and write of the saved keys map, so two key callbacks
        /// in this instance can't overwrite each other's entry.
        /// </summary>
        private readonly object keysLock = new object();

        public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources) :
            base(args, resources, baseDevice, SOLNOTECVariables.platformName, SOLNOTECVariables.platformBegin)
        {
            try
            {
                // Order matters: fields are declared first, callbacks are wired second, and the
                // apply handler is registered last. A failure is reported through onException
                // rather than thrown.
                platformProperties();
                platformVariables();
                useApply(platformApply);
            }
            catch (Exception e)
            {
                onException(SOLNOTECVariables.platformException, e);
            }
        }

        public override void Dispose()
        {
            onConsole?.Invoke(SOLNOTECVariables.DISPOSE);
            midea.Dispose();
            base.Dispose();
        }

        protected override void handleDebug()
        {
            onConsole?.Invoke(SOLNOTECVariables.HANDLE);
            base.handleDebug();
            // Passes the console delegate again after the base handler, so midea logs through
            // whatever onConsole holds now.
            midea.setConsole(onConsole);
        }

        // Platform Properties
        private void platformProperties()
        {
            onConsole?.Invoke(SOLNOTECVariables.PROPERTIES);
            beginPlatform(true);

            // A free string; platformApply splits it with addressList and rejects the link step
            // unless every part parses as an IP address.
            getMethods().addString(SOLNOTECVariables.propAddress, SOLNOTECVariables.propAddressD, SOLNOTECVariables.propAddressK,
                string.Empty);
            getMethods().errorsOn(SOLNOTECVariables.InvalidIPAddress,
                SOLNOTECVariables.propAddress);

            getMethods().addPollingSeconds(30, 30, 3600, SOLNOTECVariables.propPolling);

            // Three-choice list that linkMidea turns into midea.displayLight: none gives null, and
            // the other two give the two bool values.
            getMethods().addList(SOLNOTECVariables.propDisplay, SOLNOTECVariables.propDisplayD, SOLNOTECVariables.propDisplayK,
                SOLNOTECVariables.none, new string[] { SOLNOTECVariables.none, SOLNOTECVariables.off, SOLNOTECVariables.on });

            getMethods().addTempScale(true);

            getMethods().addString(SOLNOTECVariables.propAccount, SOLNOTECVariables.propAccountD, SOLNOTECVariables.propAccountK,
                string.Empty);
            getMethods().addString(SOLNOTECVariables.propPassword, SOLNOTECVariables.propPasswordD, SOLNOTECVariables.propPasswordK,
                string.Empty, false, true);
            getMethods().errorsOn(SOLNOTECVariables.InvalidUsernamePassword,
                SOLNOTECVariables.propAccount);

            // The cloud address field is declared only in development-licensed builds; otherwise
            // platformApply uses the default cloud address.
            if (SOLNOTECLicenseFiles.isDevelopment())
                getMethods().addString(SOLNOTECVariables.propCloud, SOLNOTECVariables.propCloudD, SOLNOTECVariables.propCloudK,
                    string.Empty);

            // Saved value holding the device keys as one JSON object of string to string, written
            // by setKey and read by getKeys.
            getMethods().addSaved(SOLNOTECVariables.propKeys, string.Empty);

            endPlatform();
        }

        // Platform Variables
        private void platformVariables()
        {
            onConsole?.Invoke(SOLNOTECVariables.VARIABLES);
            midea.onException = onException;
            midea.onError = onError;
            midea.onAdd = addDevice;
            midea.onUpdate = onUpdate;
            midea.onKey = setKey;
            midea.onBegin = linkBegun;
            midea.onEnd = linkEnded;
            midea.setConsole(onConsole);
        }

        // Platform Apply
        private void platformApply(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId)
        {
            onConsole?.Invoke(string.Format(SOLNOTECVariables.APPLY, SOLNOTECVariables.platformName,
                action, stepId));

            // Acts only on the link step and only while getErrors() is empty; any other action or
            // step does nothing.
            if (isLinkStep(action, stepId) && getErrors().Count == 0)
            {
                var address = (getMethods().getString(SOLNOTECVariables.propAddress) ?? string.Empty).Trim();
                if (addressList(address).Any(item => !IPAddress.TryParse(item, out _)))
                {
                    invalidIPAddress();
                    return;
                }

                var account = (getMethods().getString(SOLNOTECVariables.propAccount) ?? string.Empty).Trim();
                // The password is not trimmed, so leading and trailing spaces are kept, unlike the
                // address and account.
                var password = getMethods().getString(SOLNOTECVariables.propPassword) ?? string.Empty;
                // The cloud override is read only in development builds and when the field exists;
                // an empty result falls back to the default cloud address.
                var cloud = SOLNOTECLicenseFiles.isDevelopment() && getFields().ContainsKey(SOLNOTECVariables.propCloud)
                    ? (getMethods().getString(SOLNOTECVariables.propCloud) ?? string.Empty).Trim()
                    : string.Empty;
                midea.cloudAddress = cloud == string.Empty ? SOLNOTECVariables.cloudAddress : cloud;

                // With no account the login check is skipped and linking goes ahead; with an
                // account, a failed check stops the apply.
                if (account != string.Empty)
                    if (midea.checkLogin(account, password) == false)
                    {
                        invalidUsernamePassword();
                        return;
                    }

                var pollingSeconds = getMethods().getPollingSeconds();
                var light = getMethods().getString(SOLNOTECVariables.propDisplay);
                if (!isCelsius.HasValue)
                {
                    // Anything other than the fahrenheit value means Celsius, and later applies
                    // reuse this first answer.
                    isCelsius = getMethods().getString(SOLNOTECVariables.propTempScale) != SOLNOTECVariables.fahrenheit;
                }

                var celsius = isCelsius ?? false;

                // The key holds the address, polling, display-light choice, account, password and
                // cloud, so repeating an apply with the same values does not relink, while a
                // change to any of them does; the scale is not part of it.
                var key =
                    string.Format(
                        SOLNOTECVariables.linkKeyDrivers,
                        address, pollingSeconds, light, account, password, cloud);
                if (key != linkedKey)
                    linkInBackground(key,
                        () => linkMidea(address, pollingSeconds, light, celsius, account, password));
            }
        }

        private void linkMidea(string address, int pollingSeconds, string light, bool celsius, string account,
            string password)
        {
            onConsole?.Invoke(string.Format(SOLNOTECVariables.UPDATE,
                SOLNOTECVariables.platformName, address, pollingSeconds, light, celsius, account));
            try
            {
                midea.pollingSeconds = pollingSeconds;
                midea.displayLight = light == SOLNOTECVariables.off ? false : light == SOLNOTECVariables.on ? true : null;
                midea.account = account;
                midea.password = password;
                // Saved keys are loaded before Link, so midea starts with every key stored so far.
                midea.setKeys(getKeys());
                midea.Link(address, celsius);
            }
            catch (Exception e)
            {
                // Failures are reported through onException rather than thrown out of the
                // background link.
                onException(SOLNOTECVariables.UPLINK, e);
            }
        }

        // Keys
        private Dictionary<string, string> getKeys()
        {
            onConsole?.Invoke(SOLNOTECVariables.KEYS);
            try
            {
                // Returns an empty map when nothing is saved, when the JSON is the literal null,
                // or when parsing fails after reporting the error, so callers always get a map.
                var keysString = getMethods().getSaved(SOLNOTECVariables.propKeys, string.Empty) ?? string.Empty;
                if (keysString != string.Empty)
                    return JsonConvert.DeserializeObject<Dictionary<string, string>>(keysString) ??
                           new Dictionary<string, string>();
            }
            catch (Exception e)
            {
                onException(SOLNOTECVariables.KEYS, e);
            }

            return new Dictionary<string, string>();
        }

        private void setKey(string key, string value)
        {
            onConsole?.Invoke(SOLNOTECVariables.KEYSET + key);
            try
            {
                lock (keysLock)
                {
                    // Reads the current map, sets or replaces the one entry, and writes the whole
                    // map back; for example saved {"a":"1"} plus setKey("b","2") stores
                    // {"a":"1","b":"2"}.
                    var keys = getKeys();
                    keys[key] = value;
                    getMethods().storeSaved(SOLNOTECVariables.propKeys, JsonConvert.SerializeObject(keys), ConfigurationController);
                }
            }
            catch (Exception e)
            {
                onException(SOLNOTECVariables.KEYSET + key, e);
            }
        }

        // Device Pairing
        private void addDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(SOLNOTECVariables.PAIR + device.ID + SOLNOTECVariables.SPACE + device.Name);
            try
            {
                // A factory is passed instead of an instance, so building the CPLLCSDKMidea
                // wrapper is left to pairDevice.
                pairDevice(device, () => new CPLLCSDKMidea(device));
            }
            catch (Exception e)
            {
                onException(SOLNOTECVariables.PAIRTRY, e);
            }
        }

    }
}
