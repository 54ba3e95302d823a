/*
 * The helpers behind paired devices: each keeps its owner's properties in step with the device
 * and carries the host's actions and events to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
	public class CPLLCSDKDevice : IDisposable
	{
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		protected readonly ICPLLCOwner owner;
		protected readonly SOLNOTECBaseDevice @base;

		public CPLLCSDKDevice(ICPLLCOwner owner, SOLNOTECBaseDevice device)
		{
			this.owner = owner;
			@base = device;
		}

		// Sets the owner's property, creating it on first use.
		public void property<T>(string name, T value)
		{
			object p;
			if (owner.Properties.TryGetValue(name, out p) && p is SOLNOTECProperty<T> typed)
			{
				if (!EqualityComparer<T>.Default.Equals(typed.Value, value))
					typed.Value = value;
				return;
			}
			owner.Properties[name] = new SOLNOTECProperty<T>(owner, name, null, null, null, null, true, false, false, null, null, null, (DriverEntityValueRange)null, name) { Value = value };
		}

		public virtual void Link()
		{
			onConsole?.Invoke("link " + @base.Name);
			updateUI();
		}

		public virtual void update()
		{
			@base.pollingUpdate();
			updateUI();
		}

		public virtual void updateUIInitialize()
		{
			updateUI();
		}

		public virtual void updateUI()
		{
			property("Name", @base.Name);
			property("Online", @base.isAvailable);
		}

		public virtual void Dispose()
		{
		}
	}

	public class CPLLCSDKDeviceAppliance : CPLLCSDKDevice
	{
		private readonly SOLNOTECApplianceDevice device;

		public CPLLCSDKDeviceAppliance(ICPLLCOwner owner, SOLNOTECApplianceDevice device) : base(owner, device)
		{
			this.device = device;
		}

		public override void updateUI()
		{
			base.updateUI();
			property("On", device.isOn);
			property("Status", device.status);
		}

		public bool alert(string name)
		{
			onConsole?.Invoke("alert " + name);
			return (device.alert(name));
		}
	}

	public class CPLLCSDKDeviceRelay : CPLLCSDKDevice
	{
		private readonly SOLNOTECRelayDevice device;

		public CPLLCSDKDeviceRelay(ICPLLCOwner owner, SOLNOTECRelayDevice device) : base(owner, device)
		{
			this.device = device;
		}

		public override void updateUI()
		{
			base.updateUI();
			property("State", device.isOn);
		}

		// "on" and "off" switch the relay; any other event is not handled.
		public bool deviceEvent(string name)
		{
			if (name == "on")
				device.setOn();
			else if (name == "off")
				device.setOff();
			else
				return (false);
			updateUI();
			return (true);
		}
	}

	public class CPLLCSDKDeviceButton : CPLLCSDKDevice
	{
		private readonly SOLNOTECButtonDevice device;
		private Func<DataDrivenConfigurationController.ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply;
		public int triggered;

		public CPLLCSDKDeviceButton(ICPLLCOwner owner, SOLNOTECButtonDevice device) : base(owner, device)
		{
			this.device = device;
		}

		public void establishAttributes(Func<DataDrivenConfigurationController.ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply)
		{
			this.apply = apply;
		}

		public void establishProperties()
		{
			updateUI();
		}

		public void triggerEvent()
		{
			triggered++;
			device.trigger();
			property("Triggered", triggered);
		}
	}

	public class CPLLCSDKDeviceButtonList : CPLLCSDKDevice
	{
		public Action<int> onButtonPressed;
		protected readonly SOLNOTECListButtonsDevice device;
		protected CPLLCSDKExtensionUIButtonList _list;
		private List<string[]> items = new List<string[]>();

		public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device)
		{
			this.device = device;
			_list = newList(item, number);
		}

		protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
		{
			return (new CPLLCSDKExtensionUIButtonList(owner, device.coverType, 100, item, number));
		}

		public void setItems(List<string[]> items, string selected)
		{
			this.items = items ?? new List<string[]>();
			_list.setItems(this.items.Select(i => i.Length > 0 ? i[0] : string.Empty).ToList());
		}

		public string[] getValues(int index)
		{
			return (index >= 0 && index < items.Count ? items[index] : new string[0]);
		}

		// A press from the host's UI.
		public void press(int index)
		{
			_list.press(index);
			onButtonPressed?.Invoke(index);
			updateUI();
		}

		// A press that happened at the device: shown, not sent back.
		public void pressedAtDevice(int index)
		{
			_list.press(index);
			updateUI();
		}

		public void RetrieveAttributes()
		{
			property("Count", items.Count);
		}

		public void establishActions()
		{
			property("Actions", string.Join(",", _list.labels));
		}

		public void establishEvents()
		{
			for (int i = 0; i < _list.labels.Count; i++)
				owner.Events[$"pressed{i}"] = _list.labels[i];
			int extra = _list.labels.Count;
			while (owner.Events.Remove($"pressed{extra}"))
				extra++;
		}

		public void handleInitialization()
		{
			updateUIInitialize();
		}

		public override void updateUI()
		{
			base.updateUI();
			property("Pressed", _list.pressed);
			if (_list is CPLLCSDKExtensionUIListInterlock interlock)
				property("Current", interlock.Current ?? string.Empty);
		}
	}
}
