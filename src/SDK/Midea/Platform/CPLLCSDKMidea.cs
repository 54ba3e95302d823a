/*
 * A paired portable air conditioner as a thermostat entity: its properties follow the MideaUnit,
 * and the host's commands (mode, power, fan, swing, preset, set point, display, sync) go to it.
 */
using System;
using System.Globalization;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Midea.Platform
{
    /// <summary>
    /// Wraps one MideaUnit as a thermostat entity that is its own Base and Entity, and hands the
    /// shared link and UI work to a CPLLCSDKDevice helper.
    /// </summary>
    public class CPLLCSDKMidea : CPLLCSDKPlatformExtension
    {
        private MideaUnit unit;
        private readonly CPLLCSDKDevice common;

        public CPLLCSDKMidea(SOLNOTECBaseDevice device) : base(null, device.ID)
        {
            Device = device;
            // The cast throws InvalidCastException when the device is not a MideaUnit, so this
            // extension can only be created for Midea units.
            unit = (MideaUnit)device;
            Base = this;
            Entity = this;
            _module = SOLNOTECVariables.platformName;
            UxCategory = DeviceUxCategory.Thermostat;
            Settings.isDevice = true;
            // The helper is built last so that it receives this object as its owner, after Base
            // has been set.
            common = new CPLLCSDKDevice(Base, device);
        }

        public MideaUnit Unit => unit;

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            base.updateDevice(device);
            // The base stores Device, and unit is cast again so that later reads and commands use
            // the newest report for this id.
            unit = (MideaUnit)device;
        }

        public override void Link()
        {
            _name = unit.Name;
            // The hooks are set before common.Link so that the helper's output already carries
            // this entity's module and name prefix.
            common.onConsole = toConsole;
            common.onException = onException;
            common.Link();
            onUpdate();
        }

        public override void onInitialize() => onUpdate();

        public override void onUpdate()
        {
            common.updateUI();
            common.property("Mode", unit.currentMode);
            common.property("Power", unit.isOn);
            common.property("Fan", unit.currentFanMode);
            common.property("Swing", unit.currentSwing);
            common.property("Preset", unit.currentSmart);
            common.property("SetPoint", unit.cool.value);
            common.property("Scale", unit.isCentigrade ? "C" : "F");
            // When the unit reports no temperature, CurrentTemp is an empty string. Otherwise
            // invariant culture is used, so 23.5 is written as "23.5".
            common.property("CurrentTemp", unit.hasCurrentTemp ? unit.currentTemp.ToString(CultureInfo.InvariantCulture) : string.Empty);
            common.property("Display", unit.displayLight);
        }

        // One host command: name and its value as text; false when the command is unknown.
        public bool command(string name, string value)
        {
            toConsole($"command {name} {value}");
            double t;
            switch (name)
            {
                case "mode": unit.sendModeCommand(value); break;
                // Only the exact text "on" switches on. "On", "off", null or any other value
                // counts as off, and the same holds for display.
                case "power": unit.setPower(value == "on"); break;
                case "fan": unit.sendFanCommand(value); break;
                case "swing": unit.sendSwingCommand(value); break;
                case "preset": unit.sendSmartCommand(value); break;
                case "temp":
                    // The value is parsed with invariant culture: "21.5" gives 21.5, while "21,5"
                    // fails, so it returns false with nothing sent and no onUpdate.
                    if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out t))
                        return (false);
                    unit.setCoolTemp(t);
                    break;
                case "display": unit.setDisplayLight(value == "on"); break;
                case "sync": unit.sync(); break;
                // An unknown command name returns false before onUpdate, so the host's properties
                // stay untouched.
                default: return (false);
            }
            // After each known command, the properties are published again from the unit's fields
            // as they stand after the call.
            onUpdate();
            return (true);
        }

        public override string ToString()
        {
            return (unit.ToString());
        }
    }
}
