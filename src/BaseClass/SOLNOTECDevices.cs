/*
 * The device descriptions the platform pairs: identity, availability and polling for every
 * device, and the state and commands of relays, lights, appliances, buttons, button lists and
 * thermostats. Command methods are overridden by the drivers that own the hardware.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
	public class SOLNOTECBaseDevice
	{
		public string ID = string.Empty;
		public string Name = string.Empty;
		public string URL = string.Empty;
		public string SerialNumber = string.Empty;
		public string Manufacturer = string.Empty;
		public string Model = string.Empty;
		public string FirmwareVersion = string.Empty;
		public string Address = string.Empty;
		public bool isAvailable;
		public bool isInitialized;
		public bool hasPolling;
		public int pollingSeconds;
		public int pollingMin;
		public int pollingMax;
		public Action<string> onConsole;
		public Action<string, Exception> onException;

		public virtual void pollingUpdate()
		{
		}

		public override string ToString()
		{
			return ($"{Name} [{ID}] {Manufacturer} {Model} at {Address}, {(isAvailable ? "available" : "unavailable")}");
		}
	}

	public class SOLNOTECRelayDevice : SOLNOTECBaseDevice
	{
		public bool isOn;
		public bool hasBatteryLevel;
		public bool batteryLevelReported;
		public long batteryLevel;

		public virtual void setOn()
		{
		}

		public virtual void setOff()
		{
		}
	}

	public class SOLNOTECLightDevice : SOLNOTECBaseDevice
	{
		public bool isOn;
		public bool isDimmable;
		public int I;

		public virtual void setOn()
		{
		}

		public virtual void setOff()
		{
		}

		public virtual void setI()
		{
		}
	}

	public class SOLNOTECApplianceDevice : SOLNOTECBaseDevice
	{
		public bool isOn;
		public string status = string.Empty;

		public virtual bool alert(string name)
		{
			return (false);
		}
	}

	public class SOLNOTECButtonDevice : SOLNOTECBaseDevice
	{
		public Action onTriggered;

		public virtual void trigger()
		{
			onTriggered?.Invoke();
		}
	}

	public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
	{
		public string coverType = string.Empty;
		public Action<int, string[]> onPress;

		public virtual void setPress(int index, string[] values)
		{
			onPress?.Invoke(index, values);
		}
	}

	public class SOLNOTECRange
	{
		public double min;
		public double max;
		public double step = 1;
		public double value;
	}

	// A thermostat: named modes (key shown as value), set-point ranges and the current reading.
	public class CPLLCHVACDevice : SOLNOTECBaseDevice
	{
		public bool isCentigrade = true;
		public bool hasThermostat;
		public bool hasSync;
		public bool useSingleSetPoint;
		public bool hasCurrentTemp;
		public bool isOn;
		public double currentTemp;
		public readonly Dictionary<string, string> modes = new Dictionary<string, string>();
		public readonly Dictionary<string, string> fanModes = new Dictionary<string, string>();
		public readonly Dictionary<string, string> swingModes = new Dictionary<string, string>();
		public readonly Dictionary<string, string> smartModes = new Dictionary<string, string>();
		public readonly SOLNOTECRange heat = new SOLNOTECRange();
		public readonly SOLNOTECRange cool = new SOLNOTECRange();
		public readonly SOLNOTECRange auto = new SOLNOTECRange();
		public string currentMode = string.Empty;
		public string acMode = string.Empty;
		public string currentFanMode = string.Empty;
		public string currentSwing = string.Empty;
		public string currentSmart = string.Empty;

		public virtual void sendModeCommand(string mode)
		{
		}

		public virtual void sendFanCommand(string command)
		{
		}

		public virtual void sendSwingCommand(string command)
		{
		}

		public virtual void sendSmartCommand(string command)
		{
		}

		public virtual void setAutoTemp(double temp)
		{
		}

		public virtual void setHeatTemp(double temp)
		{
		}

		public virtual void setCoolTemp(double temp)
		{
		}

		public virtual void sync()
		{
		}
	}
}
