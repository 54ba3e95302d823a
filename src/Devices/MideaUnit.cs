/*
 * Represents one portable air conditioner as a thermostat device. The constructor builds the mode,
 * fan, swing and preset lists from the unit's discovered capabilities, and the send and set
 * methods turn user choices into edits of a MideaState. Each edit goes through ApplyChange, which
 * changes a copy of the current state under syncRoot, bumps the revision counter and hands the
 * result to the driver's queue. Reports from the unit come back through ApplyStateIfNewer and
 * ApplyState, which rebuild the shown mode, set point, fan, swing and preset and say whether the
 * summary text changed. Temperatures are held in Celsius in the state and shown in Celsius or
 * whole Fahrenheit degrees depending on isCentigrade.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
  public partial class MideaUnit : CPLLCHVACDevice
  {
    /// <summary>
    /// Preset and swing names match the keys the constructor adds to smartModes and swingValues.
    /// </summary>
    public const string cNormal = "Normal";
    public const string cEco = "Eco";
    public const string cTurbo = "Turbo";
    public const string cSleep = "Sleep";
    public const string cFrost = "Frost Protect";
    public const string cSwingOff = "Off";
    public const string cVertical = "Vertical";
    public const string cHorizontal = "Horizontal";
    public const string cBoth = "Both";
    private readonly SOLNOTECMidea driver;
    private readonly object syncRoot = new object();
    /// <summary>
    /// Maps each offered fan name to the number written into MideaState.fan; Auto uses 102, which
    /// FanFromCommand reads back as any value above 100.
    /// </summary>
    private readonly Dictionary<string, int> fanSpeeds = new Dictionary<string, int>();
    /// <summary>
    /// Maps swing names to the numeric swing value; it stays empty when the unit has neither swing
    /// axis, and an empty map means swing is not offered.
    /// </summary>
    private readonly Dictionary<string, int> swingValues = new Dictionary<string, int>();
    /// <summary>
    /// Becomes true on the first ApplyState; SetCentigrade only redraws from current once a real
    /// state has arrived.
    /// </summary>
    private bool hasState;
    /// <summary>
    /// Incremented by each local change in ApplyChange; ApplyStateIfNewer compares it with the
    /// revision a report carries to decide whether the report may overwrite user settings.
    /// </summary>
    private long revision;
    private long deviceIdValue;
    private int versionValue;
    private MideaCapabilities capabilitiesValue;
    /// <summary>
    /// Last known device state; it is replaced whole under syncRoot and handed out only as copies.
    /// </summary>
    private MideaState current = new MideaState();
    private DeviceSession session;
    private int failureCount;
    private int pendingCount;

    /// <summary>
    /// Reads capabilities into the mode, fan, swing and preset dictionaries, then picks starting
    /// values from those dictionaries.
    /// </summary>
    internal MideaUnit(SOLNOTECMidea driver, MideaFound found, DeviceSession session, MideaCapabilities discovered, bool useCentigrade)
    {
      this.driver = driver;
      this.SetDeviceId(found.id);
      this.SetVersion(found.version);
      this.SetSession(session);
      // A null discovery result falls back to a default MideaCapabilities, so the capability
      // checks below never read null.
      this.SetCapabilities(discovered ?? new MideaCapabilities());
      this.ID = found.id.ToString();
      this.SerialNumber = found.serial ?? string.Empty;
      this.Manufacturer = "Midea";
      this.Model = "Portable AC";
      this.FirmwareVersion = string.Format("JSON v{0}", found.version);
      this.Name = MideaUnit.BuildName(found);
      this.Address = found.address;
      this.isCentigrade = useCentigrade;
      this.hasThermostat = true;
      this.hasSync = true;
      this.useSingleSetPoint = true;
      this.hasCurrentTemp = false;
      this.isAvailable = true;
      // "Off" and "Fan Only" are always offered; the other modes depend on capability flags.
      MideaCapabilities capabilities = this.capabilities;
      this.modes.Add("Off", "Off");
      if (capabilities.auto)
        this.modes.Add("Auto", "Auto");
      if (capabilities.cool)
        this.modes.Add("Cool", "Cooling");
      if (capabilities.dry)
        this.modes.Add("Dry", "Drying");
      if (capabilities.heat)
        this.modes.Add("Heat, Cool", "Heating");
      this.modes.Add("Fan Only", "Fan Only");
      if (capabilities.fanAuto)
        this.fanSpeeds.Add("Auto", 102);
      if (capabilities.fanSilent)
        this.fanSpeeds.Add("Light Breeze", 20);
      if (capabilities.fanLow)
        this.fanSpeeds.Add("Low", 40);
      if (capabilities.fanMedium)
        this.fanSpeeds.Add("Medium", 60);
      if (capabilities.fanHigh)
        this.fanSpeeds.Add("High", 80);
      // When no fan flag is set, the four standard speeds are offered with the same numbers as
      // above, so fanSpeeds is never empty and the First() calls in this class always find a key.
      if (this.fanSpeeds.Count == 0)
      {
        foreach (string key in new string[4]{ "Auto", "Low", "Medium", "High" })
          this.fanSpeeds.Add(key, key == "Auto" ? 102 : (key == "Low" ? 40 : (key == "Medium" ? 60 : 80)));
      }
      foreach (string key in this.fanSpeeds.Keys)
        this.fanModes.Add(key, key);
      // Swing choices exist only if at least one axis swings; "Both" needs both axes and uses 15,
      // which equals 12 plus 3.
      if (capabilities.swingVertical || capabilities.swingHorizontal)
      {
        this.swingValues.Add("Off", 0);
        if (capabilities.swingVertical)
          this.swingValues.Add("Vertical", 12);
        if (capabilities.swingHorizontal)
          this.swingValues.Add("Horizontal", 3);
        if (capabilities.swingVertical && capabilities.swingHorizontal)
          this.swingValues.Add("Both", 15);
        foreach (string key in this.swingValues.Keys)
          this.swingModes.Add(key, key);
      }
      // Normal and Sleep are always offered; Eco, Turbo and Frost Protect need their flags.
      this.smartModes.Add("Normal", "Normal");
      if (capabilities.eco)
        this.smartModes.Add("Eco", "Eco");
      if (capabilities.turbo)
        this.smartModes.Add("Turbo", "Turbo");
      this.smartModes.Add("Sleep", "Sleep");
      if (capabilities.freeze)
        this.smartModes.Add("Frost Protect", "Frost Protect");
      // Sets limits, step and a default value for the heat, cool and auto ranges from the
      // capability limits in the chosen scale.
      this.AdjustTemps();
      this.currentMode = "Off";
      // The remembered running mode defaults to Cool, or else to the key after "Off"; with only
      // Off and Fan Only offered, that is Fan Only.
      this.acMode = capabilities.cool ? "Cool" : this.modes.Keys.Skip(1).First();
      this.currentFanMode = this.fanSpeeds.Keys.First();
      this.currentSwing = this.swingValues.Count > 0 ? "Off" : string.Empty;
      this.currentSmart = "Normal";
    }

    /// <summary>
    /// The index is the numeric MideaState.mode; index 0 has no name and ApplyState ignores it.
    /// "Dry" sits at 3 and at 6, so a reported 6 shows as Dry, while Array.IndexOf in
    /// sendModeCommand sends 3 for Dry.
    /// </summary>
    private static readonly string[] modeNames = new string[7]
    {
      string.Empty,
      "Auto",
      "Cool",
      "Dry",
      "Heat, Cool",
      "Fan Only",
      "Dry"
    };

    public long deviceId => this.deviceIdValue;

    private void SetDeviceId(long value) => this.deviceIdValue = value;

    public int version => this.versionValue;

    private void SetVersion(int value) => this.versionValue = value;

    public MideaCapabilities capabilities => this.capabilitiesValue;

    private void SetCapabilities(MideaCapabilities value) => this.capabilitiesValue = value;

    public bool displayLight
    {
      get
      {
        lock (this.syncRoot)
          return this.current.display;
      }
    }

    public bool hasDisplay => this.capabilities.display;

    internal DeviceSession GetSession() => this.session;

    private void SetSession(DeviceSession value) => this.session = value;

    internal int GetFailureCount() => this.failureCount;

    internal void SetFailureCount(int value) => this.failureCount = value;

    internal int GetPendingCount() => this.pendingCount;

    internal void SetPendingCount(int value) => this.pendingCount = value;

    internal long GetRevision()
    {
      lock (this.syncRoot)
        return this.revision;
    }

    internal MideaState GetStateSnapshot()
    {
      lock (this.syncRoot)
        return this.current.copy();
    }

    /// <summary>
    /// ApplyState compares this text before and after an update to tell whether anything shown
    /// changed.
    /// </summary>
    public override string ToString()
    {
      return string.Format("{0}, Mode{{{1}, {2}, In={3}, Out={4}, Fan={5}, Swing={6}, Preset={7}, Light={8}, Available={9}}}", base.ToString(), this.currentMode, this.isCentigrade ? "C" : "F", this.cool.value, this.currentTemp, this.currentFanMode, this.currentSwing, this.currentSmart, this.displayLight ? "On" : "Off", this.isAvailable);
    }

    /// <summary>
    /// Uses the last four characters of the SSID, upper-cased, when the SSID is longer than four;
    /// otherwise it uses the numeric id. SSID "net_ab12" gives "Midea AB12", while a null or
    /// four-character SSID gives "Midea " plus the id.
    /// </summary>
    private static string BuildName(MideaFound found)
    {
      string ssid = found.ssid ?? string.Empty;
      string serial = ssid.Length > 4 ? ssid.Substring(ssid.Length - 4).ToUpperInvariant() : found.id.ToString();
      return "Midea " + serial;
    }

    /// <summary>
    /// Capability limits are in Celsius. For Fahrenheit they are converted and rounded inward, so
    /// 16 to 30 C becomes 60.8 raised to 61 and 86 kept at 86, and no shown limit lies outside the
    /// device range. A value outside the new limits is reset to 24 C or 75 F.
    /// </summary>
    private void AdjustTemps()
    {
      this.onConsole?.Invoke("[MUn(" + this.ID + ").AdjustTemps]");
      foreach (SOLNOTECRange range in new SOLNOTECRange[3]
      {
        this.heat,
        this.cool,
        this.auto
      })
      {
        range.min = this.isCentigrade ? this.capabilities.min : Math.Ceiling(MideaUnit.ToFahrenheit(this.capabilities.min));
        range.max = this.isCentigrade ? this.capabilities.max : Math.Floor(MideaUnit.ToFahrenheit(this.capabilities.max));
        // Half-degree steps in Celsius and whole degrees in Fahrenheit match the rounding in
        // SendTempCommand.
        range.step = this.isCentigrade ? 0.5 : 1.0;
        if (range.value < range.min || range.value > range.max)
          range.value = this.isCentigrade ? 24.0 : 75.0;
      }
    }

    /// <summary>
    /// Does nothing when the scale is unchanged. Otherwise it recomputes the limits and, once a
    /// state has been received, has ApplyState redraw the set point and indoor temperature in the
    /// new scale; ApplyState takes syncRoot again, which the reentrant lock allows.
    /// </summary>
    internal void SetCentigrade(bool value)
    {
      this.onConsole?.Invoke(string.Format("[MUn.AdjustForCentigrade({0}, {1})]", this.ID, value));
      lock (this.syncRoot)
      {
        if (this.isCentigrade == value)
          return;
        this.isCentigrade = value;
        this.AdjustTemps();
        if (!this.hasState)
          return;
        this.ApplyState(this.current);
      }
    }

    private static double ToFahrenheit(double value) => value * 9.0 / 5.0 + 32.0;

    /// <summary>
    /// Converts and rounds to the nearest half degree, with halves going away from zero: 75 F gives
    /// 23.888..., doubled 47.77, rounded to 48, so 24.0.
    /// </summary>
    public static double toCelsius(double f)
    {
      return Math.Round((f - 32.0) * 5.0 / 9.0 * 2.0, MidpointRounding.AwayFromZero) / 2.0;
    }

    /// <summary>
    /// Resets the failure count and returns true only when the unit was unavailable before, so
    /// callers act once on the transition.
    /// </summary>
    internal bool MarkAvailable()
    {
      this.onConsole?.Invoke("[MUn(" + this.ID + ").HandleAvailable]");
      lock (this.syncRoot)
      {
        bool wasAvailable = this.isAvailable;
        this.SetFailureCount(0);
        this.isAvailable = true;
        return !wasAvailable;
      }
    }

    /// <summary>
    /// When newVersion equals revision, no local change happened since the report was requested,
    /// and the whole update is applied. Otherwise only indoor, outdoor, display and error are taken
    /// from the update and laid over the current state, so settings the user queued stay until the
    /// device confirms them. A null update returns false.
    /// </summary>
    internal bool ApplyStateIfNewer(MideaState update, long newVersion)
    {
      this.onConsole?.Invoke(string.Format("[MUn.ProcessMideaStatus({0}, {1})]", this.ID, newVersion));
      lock (this.syncRoot)
      {
        if (this.revision != newVersion)
        {
          if (update == null)
            return false;
          MideaState copy = this.current.copy();
          copy.indoor = update.indoor;
          copy.outdoor = update.outdoor;
          copy.display = update.display;
          copy.error = update.error;
          update = copy;
        }
        return this.ApplyState(update);
      }
    }

    /// <summary>
    /// Returns false on null. Otherwise it copies the state into current, rebuilds every shown
    /// field from it and returns whether ToString differs from before. An exception partway through
    /// goes to onException, and the fields set so far stay.
    /// </summary>
    internal bool ApplyState(MideaState state)
    {
      MideaUnit.StateClosure closure = new MideaUnit.StateClosure();
      closure.state = state;
      this.onConsole?.Invoke(string.Format("[MUn.ProcessMideaStatus({0}, {1})]", this.ID, closure.state));
      if (closure.state == null)
        return false;
      lock (this.syncRoot)
      {
        string before = this.ToString();
        try
        {
          this.current = closure.state.copy();
          this.hasState = true;
          this.isOn = closure.state.power;
          // Zero, unknown or unoffered mode numbers leave acMode as it was, but power still
          // decides whether currentMode shows it or Off.
          if (closure.state.mode > 0 && closure.state.mode < MideaUnit.modeNames.Length && this.modes.ContainsKey(MideaUnit.modeNames[closure.state.mode]))
            this.acMode = MideaUnit.modeNames[closure.state.mode];
          this.currentMode = this.isOn ? this.acMode : "Off";
          // The state holds Celsius, and the Fahrenheit display is rounded to whole degrees: 24 C
          // shows as 75 F (75.2 rounded).
          double target = this.isCentigrade ? closure.state.target : Math.Round(MideaUnit.ToFahrenheit(closure.state.target));
          this.heat.value = target;
          this.cool.value = target;
          this.auto.value = target;
          // indoor may be missing; currentTemp and hasCurrentTemp then keep their last values.
          int? indoor = closure.state.indoor;
          if (indoor.HasValue)
          {
            this.currentTemp = this.isCentigrade ? Math.Round((double) indoor.Value, 1) : Math.Round(MideaUnit.ToFahrenheit(indoor.Value));
            this.hasCurrentTemp = true;
          }
          this.currentFanMode = this.FanFromCommand(closure.state.fan);
          // When no swing entry matches, a non-zero reported swing shows as the last key added
          // (Both when both axes swing), and zero shows as Off.
          if (this.swingValues.Count > 0)
            this.currentSwing = this.swingValues.FirstOrDefault(closure.MatchesSwing).Key ?? (closure.state.swing != 0 ? this.swingValues.Keys.Last() : "Off");
          // Presets are checked in the order Turbo, Eco, Sleep, Frost Protect, and the first one
          // that is set and offered wins, so turbo plus eco shows Turbo. Sleep needs no smartModes
          // check because it is always offered.
          this.currentSmart = !closure.state.turbo || !this.smartModes.ContainsKey("Turbo") ? (!closure.state.eco || !this.smartModes.ContainsKey("Eco") ? (!closure.state.sleep ? (!closure.state.freeze || !this.smartModes.ContainsKey("Frost Protect") ? "Normal" : "Frost Protect") : "Sleep") : "Eco") : "Turbo";
          // A processed report counts as contact, so the unit becomes available and its failure
          // count resets.
          this.SetFailureCount(0);
          this.isAvailable = true;
        }
        catch (Exception ex)
        {
          this.onException?.Invoke("[MUn(" + this.ID + ").ProcessMideaStatus]", ex);
        }
        return before != this.ToString();
      }
    }

    /// <summary>
    /// Values above 100 mean Auto when Auto is offered. Otherwise the offered speeds are filtered,
    /// ordered by a key built from the reported value, and the first is returned; if the filter
    /// leaves nothing, the first offered fan name is returned.
    /// </summary>
    private string FanFromCommand(int midea)
    {
      MideaUnit.FanSpeedClosure closure = new MideaUnit.FanSpeedClosure();
      closure.midea = midea;
      this.onConsole?.Invoke(string.Format("[MUn.FanFromCmd({0}, {1})]", this.ID, closure.midea));
      if (closure.midea > 100 && this.fanSpeeds.ContainsKey("Auto"))
        return "Auto";
      List<KeyValuePair<string, int>> list = this.fanSpeeds.Where(MideaUnit.DelegateCache.FanFilter ?? (MideaUnit.DelegateCache.FanFilter = MideaUnit.DelegateCache.Instance.IsFixedSpeed)).ToList();
      return list.Count != 0 ? list.OrderBy(closure.Distance).First().Key : this.fanSpeeds.Keys.First();
    }

    /// <summary>
    /// Edits a copy of current under the lock, stores it back and increments revision, so
    /// ApplyStateIfNewer treats any report already in flight as stale. The driver is called only
    /// after the lock is released.
    /// </summary>
    private void ApplyChange(System.Action<MideaState> transform)
    {
      this.onConsole?.Invoke("[MUn(" + this.ID + ").ApplyMidea]");
      MideaState updated;
      lock (this.syncRoot)
      {
        updated = this.current.copy();
        transform(updated);
        this.current = updated.copy();
        ++this.revision;
      }
      this.driver.queueStateChange(this, updated);
    }

    /// <summary>
    /// Null or unknown modes are ignored. The shown fields change at once, before the device
    /// confirms, and a later report overwrites them.
    /// </summary>
    public override void sendModeCommand(string mode)
    {
      MideaUnit.ModeClosure closure = new MideaUnit.ModeClosure();
      this.onConsole?.Invoke("[MUn(" + this.ID + ").SendModeCommand] " + mode);
      if (mode == null || !this.modes.ContainsKey(mode))
        return;
      this.currentMode = mode;
      // "Off" only runs the power-off edit and keeps acMode, so turning back on restores the last
      // running mode.
      if (mode == "Off")
      {
        this.isOn = false;
        this.ApplyChange(MideaUnit.DelegateCache.PowerOff ?? (MideaUnit.DelegateCache.PowerOff = MideaUnit.DelegateCache.Instance.TurnOff));
      }
      else
      {
        this.isOn = true;
        this.acMode = mode;
        // Array.IndexOf returns the first match, so Dry sends 3. Every offered mode other than Off
        // is in modeNames, so the index is never -1 here.
        closure.mode = Array.IndexOf(MideaUnit.modeNames, mode);
        this.ApplyChange(closure.Apply);
      }
    }

    /// <summary>
    /// Turning on shows the remembered acMode; turning off shows Off without forgetting acMode.
    /// </summary>
    public void setPower(bool on)
    {
      MideaUnit.PowerClosure closure = new MideaUnit.PowerClosure();
      closure.on = on;
      this.onConsole?.Invoke(string.Format("[MUn.SOLNOTECMidea.sendCommand({0})] powerCommand{{{1}}}", this.ID, closure.on));
      this.isOn = closure.on;
      this.currentMode = closure.on ? this.acMode : "Off";
      this.ApplyChange(closure.Apply);
    }

    /// <summary>
    /// Looks up the numeric speed; null and names not in fanSpeeds are ignored.
    /// </summary>
    public override void sendFanCommand(string command)
    {
      MideaUnit.FanClosure closure = new MideaUnit.FanClosure();
      this.onConsole?.Invoke("[MUn(" + this.ID + ").SendFanCommand] " + command);
      if (command == null || !this.fanSpeeds.TryGetValue(command, out closure.speed))
        return;
      this.currentFanMode = command;
      this.ApplyChange(closure.Apply);
    }

    /// <summary>
    /// When swing is not offered, swingValues is empty and every command is ignored.
    /// </summary>
    public override void sendSwingCommand(string command)
    {
      MideaUnit.SwingClosure closure = new MideaUnit.SwingClosure();
      this.onConsole?.Invoke("[MUn(" + this.ID + ").SendSwingCommand] " + command);
      if (command == null || !this.swingValues.TryGetValue(command, out closure.swing))
        return;
      this.currentSwing = command;
      this.ApplyChange(closure.Apply);
    }

    public override void sendSmartCommand(string command)
    {
      MideaUnit.SmartClosure closure = new MideaUnit.SmartClosure();
      closure.command = command;
      this.onConsole?.Invoke("[MUn(" + this.ID + ").SendSmartCommand] " + closure.command);
      if (closure.command == null || !this.smartModes.ContainsKey(closure.command))
        return;
      this.currentSmart = closure.command;
      this.ApplyChange(closure.Apply);
    }

    public override void setAutoTemp(double temp) => this.SendTempCommand(temp);

    public override void setHeatTemp(double temp) => this.SendTempCommand(temp);

    public override void setCoolTemp(double temp) => this.SendTempCommand(temp);

    /// <summary>
    /// In Fahrenheit with limits 61 to 86, a request of 90 clamps to 86 and shows as 86, and
    /// toCelsius then gives 30.0 for the state. The final clamp keeps the Celsius value inside the
    /// capability limits after half-degree rounding.
    /// </summary>
    private void SendTempCommand(double temp)
    {
      MideaUnit.TargetClosure closure = new MideaUnit.TargetClosure();
      this.onConsole?.Invoke(string.Format("[MUn.SendTempCommand({0})] target{{{1}}}", this.ID, temp));
      // The cool range limits stand in for all three ranges because AdjustTemps gives all three
      // the same limits.
      double clamped = Math.Max(this.cool.min, Math.Min(this.cool.max, temp));
      double target = this.isCentigrade ? Math.Round(clamped * 2.0, MidpointRounding.AwayFromZero) / 2.0 : Math.Round(clamped);
      this.heat.value = target;
      this.cool.value = target;
      this.auto.value = target;
      closure.celsius = this.isCentigrade ? target : MideaUnit.toCelsius(target);
      closure.celsius = Math.Max(this.capabilities.min, Math.Min(this.capabilities.max, closure.celsius));
      this.ApplyChange(closure.Apply);
    }

    /// <summary>
    /// The driver only gets a toggle request, so one is sent only when the reported light differs
    /// from the request. displayLight keeps its old value until a report arrives, so a repeated
    /// call queues another toggle.
    /// </summary>
    public void setDisplayLight(bool on)
    {
      this.onConsole?.Invoke(string.Format("[MUn.SetDisplayLight({0})] {1}", this.ID, on));
      if (this.displayLight == on)
        return;
      this.driver.queueDisplayToggle(this);
    }

    /// <summary>
    /// Asks the driver for an immediate refresh of this unit; no field is updated here.
    /// </summary>
    public override void sync()
    {
      this.onConsole?.Invoke("[MUn(" + this.ID + ").Sync] Requesting immediate status");
      this.driver.Refresh(this);
    }

    private sealed partial class ModeClosure
    {
      public int mode;

      public ModeClosure()
      {
      }
    }

    private sealed partial class PowerClosure
    {
      public bool on;

      public PowerClosure()
      {
      }
    }

    private sealed partial class FanClosure
    {
      public int speed;

      public FanClosure()
      {
      }
    }

    private sealed partial class FanSpeedClosure
    {
      public int midea;

      public FanSpeedClosure()
      {
      }
    }

    private sealed partial class SwingClosure
    {
      public int swing;

      public SwingClosure()
      {
      }
    }

    [Serializable]
    private sealed partial class DelegateCache
    {
      /// <summary>
      /// Holds delegates in static fields that are created on first use and then reused by every
      /// unit.
      /// </summary>
      public static readonly MideaUnit.DelegateCache Instance = new MideaUnit.DelegateCache();
      public static Func<KeyValuePair<string, int>, bool> FanFilter;
      public static Action<MideaState> PowerOff;

      public DelegateCache()
      {
      }
    }

    private sealed class SmartClosure
    {
      public string command;

      public SmartClosure()
      {
      }

      /// <summary>
      /// Clears every preset flag except the one named, so presets exclude each other and "Normal"
      /// clears all four.
      /// </summary>
      internal void Apply(MideaState target)
      {
        target.eco = this.command == "Eco";
        target.turbo = this.command == "Turbo";
        target.sleep = this.command == "Sleep";
        target.freeze = this.command == "Frost Protect";
      }
    }

    private sealed partial class StateClosure
    {
      public MideaState state;

      public StateClosure()
      {
      }
    }

    private sealed class TargetClosure
    {
      /// <summary>
      /// Set point in Celsius, already rounded and clamped by SendTempCommand.
      /// </summary>
      public double celsius;

      public TargetClosure()
      {
      }

      internal void Apply(MideaState target) => target.target = this.celsius;
    }
  }
}
