/*
 * The driver's platform as the host sees it: setup fields through getMethods(), an apply handler
 * that runs after the fields are checked, a link that runs in the background, and the devices it
 * pairs, one extension per device id. Debug output is switched by a SOLNOTECDebugSwitch.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;

namespace SOLNOTEC.SDK.Platform
{
	public class CPLLCSDKPlatform : IDisposable
	{
		public const string cLinkStep = "link";

		public Action<string> onConsole;
		public readonly Dictionary<string, CPLLCSDKPlatformExtension> Paired = new Dictionary<string, CPLLCSDKPlatformExtension>();
		public string status = string.Empty;
		public volatile bool isLinking;
		public string linkedKey;

		protected readonly SOLNOTECBaseDevice platformDevice;
		protected readonly string platformName;
		private readonly CPLLCSDKMethods fields = new CPLLCSDKMethods();
		private readonly SOLNOTECDebugSwitch debug;
		private Action<DataDrivenConfigurationController.ApplyConfigurationAction, string> apply;
		private Task linking = Task.CompletedTask;

		public CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources,
			SOLNOTECBaseDevice baseDevice, string name, bool begin)
		{
			platformDevice = baseDevice;
			platformName = name;
			debug = new SOLNOTECDebugSwitch(GetType().Assembly, name, begin);
			debug.onException = onException;
			debug.onChanged = on => handleDebug();
			debug.Start();
			handleDebug();
		}

		public DataDrivenConfigurationController ConfigurationController
		{
			get { return (fields.controller); }
		}

		protected virtual void handleDebug()
		{
			onConsole = debug.isOn ? debug.Log : null;
		}

		protected void onException(string id, Exception x)
		{
			debug.Log($"{id}: {x}");
			status = $"{id}: {x.Message}";
		}

		protected void onError(string message)
		{
			onConsole?.Invoke("error " + message);
			status = message;
		}

		protected void linkBegun()
		{
			isLinking = true;
		}

		protected void linkEnded()
		{
			isLinking = false;
		}

		protected void onUpdate(SOLNOTECBaseDevice device)
		{
			CPLLCSDKPlatformExtension e;
			lock (Paired)
				Paired.TryGetValue(device.ID, out e);
			if (e == null)
				return;
			e.updateDevice(device);
			e.onUpdate();
		}

		protected void useApply(Action<DataDrivenConfigurationController.ApplyConfigurationAction, string> handler)
		{
			apply = handler;
		}

		protected void beginPlatform(bool clear)
		{
			if (clear)
				fields.fields.Clear();
		}

		protected void endPlatform()
		{
			onConsole?.Invoke($"{platformName}: {fields.fields.Count} fields");
		}

		public CPLLCSDKMethods getMethods()
		{
			return (fields);
		}

		public ConfigurationItemErrors getErrors()
		{
			return (fields.errors);
		}

		public Dictionary<string, CPLLCSDKField> getFields()
		{
			return (fields.fields);
		}

		protected bool isLinkStep(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId)
		{
			return (action == DataDrivenConfigurationController.ApplyConfigurationAction.Apply && stepId == cLinkStep);
		}

		protected void invalidIPAddress()
		{
			fields.addError(SOLNOTECVariables.InvalidIPAddress, "Not a valid IP address list");
		}

		protected void invalidUsernamePassword()
		{
			fields.addError(SOLNOTECVariables.InvalidUsernamePassword, "The cloud refused this account");
		}

		// The host's call: takes the values, checks them and hands the step to the apply handler.
		public ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action,
			string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			fields.validate(values);
			apply?.Invoke(action, stepId);
			return (fields.errors);
		}

		// Remembers key as linked and runs link after any link still running.
		protected void linkInBackground(string key, Action link)
		{
			linkedKey = key;
			isLinking = true;
			lock (fields)
				linking = linking.ContinueWith(_ => link());
		}

		// Waits for the links started so far; false when they take longer than timeoutMs.
		public bool waitLinked(int timeoutMs)
		{
			Task t;
			lock (fields)
				t = linking;
			return (t.Wait(timeoutMs));
		}

		// The first report of an id creates and links its extension; later ones update it.
		protected void pairDevice(SOLNOTECBaseDevice device, Func<CPLLCSDKPlatformExtension> create)
		{
			CPLLCSDKPlatformExtension e = null;
			lock (Paired)
				if (!Paired.ContainsKey(device.ID))
				{
					e = create();
					e.Owner = this;
					e.onConsole = text => onConsole?.Invoke(text);
					Paired[device.ID] = e;
				}
			if (e == null)
			{
				onUpdate(device);
				return;
			}
			e.Link();
			e.onInitialize();
		}

		public virtual void Dispose()
		{
			debug.Dispose();
			lock (Paired)
				foreach (CPLLCSDKPlatformExtension e in Paired.Values)
					e.Dispose();
		}
	}
}
