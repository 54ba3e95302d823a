/*
 * What a host entity is made of: the owner interface, typed properties, change events, and the
 * setup fields (declared with their defaults, read back from the host's configuration store).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK
{
	/// <summary>
	/// What helpers need from their entity. CPLLCSDKPlatformExtension implements it through its
	/// Properties, Events and methods members.
	/// </summary>
	public interface ICPLLCOwner
	{
		bool isTesting { get; }
		IDictionary<string, object> Properties { get; }
		IDictionary<string, object> Events { get; }
		CPLLCSDKMethods methods { get; }
	}

	public class SOLNOTECProperty<T>
	{
		public readonly ICPLLCOwner owner;
		public readonly string name;
		public readonly string label;
		public readonly bool isReadOnly;
		public readonly DriverEntityValueRange range;
		public Action<T> onChanged;
		private T value;

		/// <summary>
		/// Of the constructor's arguments, only owner, name, isReadOnly, range, label and onSet
		/// (kept as onChanged) are stored. The property is not added to owner.Properties here.
		/// </summary>
		public SOLNOTECProperty(ICPLLCOwner owner, string name, string description, string units, string group, string icon,
			bool isReadOnly, bool isHidden, bool isSaved, string[] choices, object defaultValue, Action<T> onSet,
			DriverEntityValueRange range, string label)
		{
			this.owner = owner;
			this.name = name;
			this.isReadOnly = isReadOnly;
			this.range = range;
			this.label = label;
			onChanged = onSet;
		}

		public T Value
		{
			get { return (value); }
			// Every assignment calls onChanged, even when the value is unchanged.
			set
			{
				this.value = value;
				onChanged?.Invoke(value);
			}
		}

		public override string ToString()
		{
			// With label "Mode" and value "cool", the result is "Mode: cool".
			return ($"{label}: {value}");
		}
	}

	public static class SOLNOTECEvent
	{
		public static void Remove(ICPLLCOwner owner, string key)
		{
			// A null owner or key does nothing.
			if (owner != null && key != null)
				owner.Events.Remove(key);
		}
	}

	// Raises once each time its condition turns true; it re-arms when the condition turns false, or on Reset.
	public class SOLNOTECChangeEvent
	{
		public readonly string key;
		public readonly string title;
		public readonly string resetKey;
		public readonly string description;
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public Action<SOLNOTECChangeEvent> onRaised;
		private bool armed = true;

		public SOLNOTECChangeEvent(ICPLLCOwner owner, string key, string title, string resetKey, string description)
		{
			this.key = key;
			this.title = title;
			this.resetKey = resetKey;
			this.description = description;
			// Registers itself in the owner's Events under key. A second event with the same key
			// replaces the first.
			owner.Events[key] = this;
		}

		public void Update(bool condition)
		{
			onConsole?.Invoke($"event {key} update {condition} armed={armed}");
			// Update(true) raises and disarms. Another Update(true) does nothing. Update(false)
			// re-arms, so the next Update(true) raises again.
			if (!condition)
			{
				armed = true;
				return;
			}
			if (!armed)
				return;
			// Disarming comes before the call, so an exception from onRaised, passed to
			// onException and not rethrown, does not cause a retry on the next true.
			armed = false;
			try
			{
				onRaised?.Invoke(this);
			}
			catch (Exception x)
			{
				onException?.Invoke("event " + key, x);
			}
		}

		public void Reset()
		{
			armed = true;
		}
	}

	// One setup field as the host shows it.
	public class CPLLCSDKField
	{
		public string key;
		public string label;
		public string description;
		public string defaultValue;
		public string[] choices;
		public bool isSaved;
		public bool isPassword;
		public int min;
		public int max;
	}

	// Declared setup fields with their values in the host's configuration store.
	public class CPLLCSDKMethods
	{
		/// <summary>
		/// Keyed by field key, so declaring the same key again replaces the earlier field.
		/// </summary>
		public readonly Dictionary<string, CPLLCSDKField> fields = new Dictionary<string, CPLLCSDKField>();
		public readonly Dictionary<string, string> errorFields = new Dictionary<string, string>();
		public readonly ConfigurationItemErrors errors = new ConfigurationItemErrors();
		public DataDrivenConfigurationController controller = new DataDrivenConfigurationController();
		/// <summary>
		/// Set by the last addPollingSeconds call. getPollingSeconds needs such a call first.
		/// </summary>
		private string pollingKey;

		private CPLLCSDKField add(string key, string label, string description, string defaultValue)
		{
			CPLLCSDKField f = new CPLLCSDKField { key = key, label = label, description = description, defaultValue = defaultValue };
			fields[key] = f;
			return (f);
		}

		public void addString(string key, string label, string description, string defaultValue, bool isSaved = false, bool isPassword = false)
		{
			CPLLCSDKField f = add(key, label, description, defaultValue);
			f.isSaved = isSaved;
			f.isPassword = isPassword;
		}

		public void addList(string key, string label, string description, string defaultValue, string[] choices)
		{
			add(key, label, description, defaultValue).choices = choices;
		}

		public void addPollingSeconds(int defaultValue, int min, int max, string key)
		{
			// The default is stored as invariant text. With min 10 and max 300, the description
			// reads "Seconds between polls (10-300)".
			CPLLCSDKField f = add(key, "Polling seconds", $"Seconds between polls ({min}-{max})", defaultValue.ToString(CultureInfo.InvariantCulture));
			f.min = min;
			f.max = max;
			pollingKey = key;
		}

		public void addTempScale(bool celsius)
		{
			addList(SOLNOTEC.BaseClass.SOLNOTECVariables.propTempScale, "Temperature scale", "Scale shown for temperatures",
				celsius ? SOLNOTEC.BaseClass.SOLNOTECVariables.celsius : SOLNOTEC.BaseClass.SOLNOTECVariables.fahrenheit,
				new string[] { SOLNOTEC.BaseClass.SOLNOTECVariables.celsius, SOLNOTEC.BaseClass.SOLNOTECVariables.fahrenheit });
		}

		public void addSaved(string key, string defaultValue)
		{
			// A saved field uses its key as its label.
			add(key, key, string.Empty, defaultValue).isSaved = true;
		}

		// errorKey names an error; the error is shown on that field.
		public void errorsOn(string errorKey, string field)
		{
			errorFields[errorKey] = field;
		}

		public void addError(string errorKey, string message)
		{
			string field;
			// When errorsOn mapped errorKey, the message lands on that field. Otherwise it is
			// filed under errorKey itself. A later error for the same slot replaces the message.
			errors[errorFields.TryGetValue(errorKey, out field) ? field : errorKey] = message;
		}

		public string getString(string key)
		{
			DriverEntityValue? v;
			// Returns the host's value when present and not null, else the declared default, else
			// null for an undeclared key.
			if (controller.Values.TryGetValue(key, out v) && v.HasValue && v.Value.Value != null)
				return (v.Value.Value.ToString());
			CPLLCSDKField f;
			return (fields.TryGetValue(key, out f) ? f.defaultValue : null);
		}

		private static bool inRange(CPLLCSDKField f, string v, out int n)
		{
			// Bounds are inclusive: with 10 to 300, "300" passes, while "301" and "abc" fail.
			return (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n >= f.min && n <= f.max);
		}

		// Out-of-range or unreadable values were refused by validate, so this reads the default then.
		public int getPollingSeconds()
		{
			int n;
			CPLLCSDKField f = fields[pollingKey];
			// The default is parsed with int.Parse, so it must be integer text.
			return (inRange(f, getString(pollingKey), out n) ? n : int.Parse(f.defaultValue, CultureInfo.InvariantCulture));
		}

		public string getSaved(string key, string defaultValue)
		{
			string v;
			// Reads from this controller's Saved store. storeSaved writes to the given store, or
			// to this controller when store is null.
			return (controller.Saved.TryGetValue(key, out v) ? v : defaultValue);
		}

		public void storeSaved(string key, string value, DataDrivenConfigurationController store)
		{
			(store ?? controller).Saved[key] = value;
		}

		// Takes the host's values and refuses the ones that are out of range or not a choice.
		public void validate(IDictionary<string, DriverEntityValue?> values)
		{
			errors.Clear();
			// Incoming values are merged into the controller, and keys not sent keep their earlier
			// values. A null entry is stored, so getString then falls back to the default.
			if (values != null)
				foreach (KeyValuePair<string, DriverEntityValue?> kv in values)
					controller.Values[kv.Key] = kv.Value;
			foreach (CPLLCSDKField f in fields.Values)
			{
				string v = getString(f.key);
				int n;
				// Each field gets at most one error, with the range check taking precedence. The
				// choice test is an exact, case-sensitive match, so a default outside the choices
				// is reported as well.
				if (f.key == pollingKey && !inRange(f, v, out n))
					errors[f.key] = $"{f.label} must be {f.min} to {f.max}";
				else if (f.choices != null && !f.choices.Contains(v))
					errors[f.key] = $"{f.label} must be one of {string.Join(", ", f.choices)}";
			}
		}
	}
}

namespace SOLNOTEC.SDK.Definitions
{
	public enum DeviceUxCategory
	{
		Other,
		Sensor,
		Thermostat,
		Light,
		Appliance
	}
}
