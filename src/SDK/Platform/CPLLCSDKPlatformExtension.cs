/*
 * One paired device as a host entity: its settings, properties and events, the apply of its own
 * configuration page, and the calls the platform makes as the device changes.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform
{
	// The page settings a paired device offers.
	public class CPLLCSDKSettings
	{
		public bool isTesting;
		public string ui;
		public bool isDevice;
		public string coverType;
		public string textClose;
		public bool promptScreen, promptClick, promptFields, promptPin, promptAuto, promptFeedback, promptTileOnly, promptPolling, promptIcons;
		public bool defClick, defFeedback, defHome, defRoom, defTileOnly;
		public string defAuto;
		public bool hasActions, hasEvents, hasClick, hasTileOnly, hasPin;
	}

	/// <summary>
	/// Base class of a paired entity. The platform's pairDevice sets Owner and onConsole, then
	/// calls Link and onInitialize. On later reports for the same id it calls updateDevice and then
	/// onUpdate.
	/// </summary>
	public class CPLLCSDKPlatformExtension : ICPLLCOwner, IDisposable
	{
		public readonly string id;
		public SOLNOTECBaseDevice Device;
		public ICPLLCOwner Base;
		public object Entity;
		/// <summary>
		/// Dispose runs this action. The paired button list sets it to dispose its helper.
		/// </summary>
		public Action disposeWrapper;
		public string _module = string.Empty;
		public string _name = string.Empty;
		public bool isTesting { get; set; }
		public readonly CPLLCSDKSettings Settings = new CPLLCSDKSettings();
		public DeviceUxCategory UxCategory;
		public Action<string> onConsole;
		/// <summary>
		/// Counts calls to RaiseDefinitionChangedEvent. Nothing else changes it.
		/// </summary>
		public int definitionChanges;
		public bool isDisplayed;
		public CPLLCSDKPlatform Owner;

		private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
		private readonly Dictionary<string, object> events = new Dictionary<string, object>();
		/// <summary>
		/// This entity's own setup fields and errors, separate from the platform's CPLLCSDKMethods.
		/// </summary>
		private readonly CPLLCSDKMethods fields = new CPLLCSDKMethods();

		public CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id)
		{
			Owner = owner;
			this.id = id;
		}

		public IDictionary<string, object> Properties
		{
			get { return (properties); }
		}

		public IDictionary<string, object> Events
		{
			get { return (events); }
		}

		public CPLLCSDKMethods methods
		{
			get { return (fields); }
		}

		public void toConsole(string text)
		{
			// With module "m" and name "Kitchen", the text "x" is written as "m:Kitchen: x".
			// Nothing is written while onConsole is null.
			onConsole?.Invoke($"{_module}:{_name}: {text}");
		}

		public void onException(string id, Exception x)
		{
			toConsole($"{id}: {x}");
		}

		// The host's call for this entity's page.
		public ConfigurationItemErrors Apply(DataDrivenConfigurationController.ApplyConfigurationAction action,
			string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			// Delegates to the virtual ApplyConfigurationItems so that subclasses can supply their
			// own apply step.
			return (ApplyConfigurationItems(action, stepId, values));
		}

		protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action,
			string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			// The default passes no applied action, so it only checks the values and returns the
			// errors.
			return (applyPaired(Device, action, stepId, values, null));
		}

		// Checks the page values, and on an apply without errors runs applied.
		protected ConfigurationItemErrors applyPaired(SOLNOTECBaseDevice device, DataDrivenConfigurationController.ApplyConfigurationAction action,
			string stepId, IDictionary<string, DriverEntityValue?> values, Action applied)
		{
			toConsole($"apply {device?.Name} {action} {stepId}");
			// validate clears errors first, so the result holds only this call's problems. The
			// same errors object is returned each time, and the next call clears it.
			fields.validate(values);
			// applied runs only on an Apply action with zero errors. Other actions, or any error,
			// just return the errors.
			if (action == DataDrivenConfigurationController.ApplyConfigurationAction.Apply && fields.errors.Count == 0)
				applied?.Invoke();
			return (fields.errors);
		}

		// Brings the helper's page up to date after an apply.
		protected void applyPage(object common, SOLNOTECBaseDevice device, bool withDevice)
		{
			toConsole($"applyPage {common?.GetType().Name} {(withDevice ? device?.Name : string.Empty)}");
			// Only a CPLLCSDKDevice helper is refreshed. Helpers of other types are only logged.
			if (common is SOLNOTEC.SDK.Device.CPLLCSDKDevice d)
				d.updateUI();
		}

		protected void showDisplay()
		{
			isDisplayed = true;
		}

		protected void RaiseDefinitionChangedEvent()
		{
			definitionChanges++;
		}

		protected void onEnd()
		{
			toConsole("applied");
		}

		public virtual void updateDevice(SOLNOTECBaseDevice device)
		{
			// The base only stores the device. Subclasses that keep a typed copy, as the Midea
			// extension does, must cast it again.
			Device = device;
		}

		public virtual void Link()
		{
		}

		public virtual void Trigger(string user)
		{
		}

		public virtual void onInitialize()
		{
		}

		public virtual void onUpdate()
		{
		}

		public virtual void Update()
		{
		}

		public virtual void Dispose()
		{
			disposeWrapper?.Invoke();
		}
	}
}
