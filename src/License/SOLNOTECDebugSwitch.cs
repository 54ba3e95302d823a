/*
 * Decides whether debug logging is on and starts the logger when it turns on. Debug is on when it
 * is forced at construction, when the optional alsoOn callback returns true, or when either of two
 * file flags under /user is set: one named after the assembly and one shared SDK flag. Start
 * creates the flags and, if alsoOn was assigned beforehand, a polling timer that rechecks it. Flag
 * changes and poll results both lead to Evaluate, which prints each transition to the console and
 * raises onChanged. Dispose stops polling, the flags and the logger, and the disposed field makes
 * later callbacks do nothing.
 */
using System;
using System.Reflection;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
  public class SOLNOTECDebugSwitch : IDisposable
  {
    public Action<bool> onChanged;
    public Action<string, Exception> onException;
    public Action<string> onConsole;
    public Func<bool> alsoOn;
    private bool isOnValue;
    private SOLNOTECLogger logger = new SOLNOTECLogger();
    private Assembly assembly;
    private string module;
    private bool forceOn;
    private SOLNOTECFileFlag moduleFlag;
    private SOLNOTECFileFlag sdkFlag;
    private SOLNOTECPolling polling;
    /// <summary>
    /// Last result of alsoOn, kept so Evaluate runs only when the callback's answer changes.
    /// </summary>
    private bool configOn;
    private bool disposed;
    private string versionText = "No License Found";
    private object syncRoot = new object();

    /// <summary>
    /// With atStart true, debug is forced on for the object's whole life and the logger starts at
    /// once; Start must still be called to read the version and watch the flags.
    /// </summary>
    public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
    {
      this.assembly = assembly;
      this.module = module;
      this.forceOn = atStart;
      this.SetIsOn(atStart);
      if (!this.isOn)
        return;
      this.StartLogger();
    }

    public SOLNOTECLogger Logger => this.logger;

    private void SetLogger(SOLNOTECLogger value) => this.logger = value;

    public bool isOn => this.isOnValue;

    private void SetIsOn(bool value) => this.isOnValue = value;

    public string driverVersion => this.versionText;

    private void SetDriverVersion(string value) => this.versionText = value;

    public void Dispose()
    {
      this.onConsole?.Invoke("[SOLNOTECDebugSwitch.Dispose]");
      this.disposed = true;
      this.polling?.Dispose();
      this.moduleFlag?.Dispose();
      this.sdkFlag?.Dispose();
      this.Logger?.Stop();
    }

    /// <summary>
    /// alsoOn must be set before Start, because polling is created here only when alsoOn is
    /// non-null.
    /// </summary>
    public void Start()
    {
      string name = this.assembly.GetName().Name;
      this.SetDriverVersion(SOLNOTECLicenseFiles.driverVersion(this.assembly));
      // An empty license version is replaced so console lines always show some text.
      if (this.driverVersion == string.Empty)
        this.SetDriverVersion("No License Found");
      this.onConsole?.Invoke("[SOLNOTECDebugSwitch.Start] " + name);
      if (this.forceOn)
        CrestronConsole.PrintLine(this.module + ": " + this.driverVersion + " Debug: Forcing On");
      this.moduleFlag = new SOLNOTECFileFlag("/user", name);
      this.sdkFlag = new SOLNOTECFileFlag("/user", "SOLNOTEC.SDK.Debug");
      foreach (SOLNOTECFileFlag flag in new SOLNOTECFileFlag[2]
      {
        this.moduleFlag,
        this.sdkFlag
      })
      {
        flag.onException = this.HandleFlagException;
        flag.onChanged = this.HandleFlagChanged;
        flag.Start();
      }
      if (this.alsoOn == null)
        return;
      SOLNOTECPolling polling = new SOLNOTECPolling();
      polling.lowPriority = false;
      polling.onException = this.HandlePollingException;
      polling.onTimedout = this.PollConfig;
      this.polling = polling;
      // Rechecks alsoOn on each timeout (interval argument 30); PollConfig also runs once right
      // away, so the first answer does not wait for the timer.
      this.polling.Start(30);
      this.PollConfig();
    }

    private void PollConfig()
    {
      if (this.disposed)
        return;
      bool on = false;
      try
      {
        // An exception from alsoOn is treated as false.
        on = this.alsoOn != null && this.alsoOn();
      }
      catch (Exception ex)
      {
        this.onException?.Invoke("[SOLNOTECDebugSwitch.PollConfig]", ex);
      }
      if (on == this.configOn)
        return;
      this.configOn = on;
      this.Evaluate();
    }

    public void Log(string message) => this.Logger.Log(message);

    /// <summary>
    /// The lock keeps two callers from both seeing the same change and printing it twice; onChanged
    /// runs after the lock is released. Turning off only clears isOn, since the logger is started
    /// here and stopped only by Dispose.
    /// </summary>
    private void Evaluate()
    {
      this.onConsole?.Invoke("[SOLNOTECDebugSwitch.Evaluate]");
      if (this.disposed)
        return;
      bool on;
      lock (this.syncRoot)
      {
        on = this.forceOn || this.configOn || (this.moduleFlag != null && this.moduleFlag.isSet) || (this.sdkFlag != null && this.sdkFlag.isSet);
        if (on == this.isOn)
          return;
        CrestronConsole.PrintLine(this.module + ": " + this.driverVersion + " Debug: turned " + (on ? "On" : "Off"));
        this.SetIsOn(on);
        if (on)
          this.StartLogger();
      }
      this.onChanged?.Invoke(on);
    }

    /// <summary>
    /// Attaches console output only if no display handler is set yet, so a handler set by the owner
    /// is kept.
    /// </summary>
    private void StartLogger()
    {
      this.Logger.Start();
      if (this.Logger.displayMessage != null)
        return;
      this.Logger.displayMessage = this.DisplayMessage;
    }

    private void HandleFlagException(string id, Exception exception)
    {
      this.onException?.Invoke(id, exception);
    }

    private void HandleFlagChanged(bool value) => this.Evaluate();

    private void HandlePollingException(string id, Exception exception)
    {
      this.onException?.Invoke(id, exception);
    }

    private void DisplayMessage(string message) => CrestronConsole.PrintLine(this.module + ": " + message);
  }
}
