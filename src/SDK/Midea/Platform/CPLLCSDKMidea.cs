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
    public class CPLLCSDKMidea : CPLLCSDKPlatformExtension
    {
        private MideaUnit unit;
        private readonly CPLLCSDKDevice common;

        public CPLLCSDKMidea(SOLNOTECBaseDevice device) : base(null, device.ID)
        {
            Device = device;
            unit = (MideaUnit)device;
            Base = this;
            Entity = this;
            _module = SOLNOTECVariables.platformName;
            UxCategory = DeviceUxCategory.Thermostat;
            Settings.isDevice = true;
            common = new CPLLCSDKDevice(Base, device);
        }

        public MideaUnit Unit => unit;

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            base.updateDevice(device);
            unit = (MideaUnit)device;
        }

        public override void Link()
        {
            _name = unit.Name;
            common.onConsole = toConsole;
            common.onException = onException;
            common.Link();
            onUpdate();
        }

        public override void onInitialize() => onUpdate();

        public override void onUpdate()
        {
            common.updateUI();
            set("Mode", unit.currentMode);
            set("Power", unit.isOn);
            set("Fan", unit.currentFanMode);
            set("Swing", unit.currentSwing);
            set("Preset", unit.currentSmart);
            set("SetPoint", unit.cool.value);
            set("Scale", unit.isCentigrade ? "C" : "F");
            set("CurrentTemp", unit.hasCurrentTemp ? unit.currentTemp.ToString(CultureInfo.InvariantCulture) : string.Empty);
            set("Display", unit.displayLight);
        }

        private void set<T>(string name, T value)
        {
            if (Properties.TryGetValue(name, out object p) && p is SOLNOTECProperty<T> typed)
                typed.Value = value;
            else
                Properties[name] = new SOLNOTECProperty<T>(this, name, null, null, null, null, true, false, false, null, null, null, null, name) { Value = value };
        }

        // One host command: name and its value as text; false when the command is unknown.
        public bool command(string name, string value)
        {
            toConsole($"command {name} {value}");
            double t;
            switch (name)
            {
                case "mode": unit.sendModeCommand(value); break;
                case "power": unit.setPower(value == "on"); break;
                case "fan": unit.sendFanCommand(value); break;
                case "swing": unit.sendSwingCommand(value); break;
                case "preset": unit.sendSmartCommand(value); break;
                case "temp":
                    if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out t))
                        return (false);
                    unit.setCoolTemp(t);
                    break;
                case "display": unit.setDisplayLight(value == "on"); break;
                case "sync": unit.sync(); break;
                default: return (false);
            }
            onUpdate();
            return (true);
        }

        public override string ToString()
        {
            return (unit.ToString());
        }
    }
}
