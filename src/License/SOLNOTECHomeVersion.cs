/*
 * Reads the control system's version through the console "version" command and caches it in static
 * fields shared by all callers. Both public methods take the same lock and call AcquireInfo, which
 * returns at once after a successful read. Failed reads are retried on later calls, freely for the
 * first three attempts and then at most once a minute. atLeast compares the cached major and minor
 * numbers and returns the caller's unknown value while no version has been read.
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
  public static class SOLNOTECHomeVersion
  {
    public static Action<string> onConsole;
    public static Action<string, Exception> onException;
    private static readonly object lockObject = new object();
    private static string fullVersion = string.Empty;
    private static int majorVersion;
    private static int minorVersion;
    private static int attempts;
    /// <summary>
    /// Environment.TickCount of the last attempt, used to space retries one minute apart.
    /// </summary>
    private static int lastAttempt;

    public static string version()
    {
      SOLNOTECHomeVersion.onConsole?.Invoke("[SOLNOTECHomeVersion.version]");
      lock (SOLNOTECHomeVersion.lockObject)
      {
        SOLNOTECHomeVersion.AcquireInfo();
        return SOLNOTECHomeVersion.fullVersion;
      }
    }

    public static bool atLeast(int major, int minor, bool unknown = false)
    {
      SOLNOTECHomeVersion.onConsole?.Invoke(string.Format("[SOLNOTECHomeVersion.atLeast({0}, {1})]", major, minor));
      lock (SOLNOTECHomeVersion.lockObject)
      {
        SOLNOTECHomeVersion.AcquireInfo();
        // With a parsed 2.5, atLeast(2, 4) and atLeast(1, 9) are true, and atLeast(2, 6) and
        // atLeast(3, 0) are false.
        return SOLNOTECHomeVersion.fullVersion != string.Empty ? (SOLNOTECHomeVersion.majorVersion > major || (SOLNOTECHomeVersion.majorVersion == major && SOLNOTECHomeVersion.minorVersion >= minor)) : unknown;
      }
    }

    private static void AcquireInfo()
    {
      // After three failures a new attempt is made only when 60000 ms have passed since the last
      // one; the count keeps rising, but from then on only the time gate matters.
      if (SOLNOTECHomeVersion.fullVersion != string.Empty || (SOLNOTECHomeVersion.attempts >= 3 && Environment.TickCount - SOLNOTECHomeVersion.lastAttempt < 60000))
        return;
      ++SOLNOTECHomeVersion.attempts;
      SOLNOTECHomeVersion.lastAttempt = Environment.TickCount;
      SOLNOTECHomeVersion.onConsole?.Invoke(string.Format("[SOLNOTECHomeVersion.acquireInfo] Attempt {0}", SOLNOTECHomeVersion.attempts));
      try
      {
        string reply = string.Empty;
        // The command result is only logged; the reply is parsed even when the command reports
        // failure.
        bool success = CrestronConsole.SendControlSystemCommand("version", ref reply);
        Match match = SOLNOTECHomeVersion.ExtractVersion(reply);
        SOLNOTECHomeVersion.onConsole?.Invoke(string.Format("[SOLNOTECHomeVersion.acquireInfo] Command{{{0}}} Match{{{1}}}", success, match.Success));
        // A reply without a match leaves fullVersion empty, so the next eligible call tries again.
        if (!match.Success)
          return;
        // Groups 2 and 3 are the first two numeric fields, and group 1, the whole dotted number,
        // is kept as the version text. fullVersion is assigned last, so a parse exception leaves
        // it empty and the read counts as failed.
        SOLNOTECHomeVersion.majorVersion = int.Parse(match.Groups[2].Value);
        SOLNOTECHomeVersion.minorVersion = int.Parse(match.Groups[3].Value);
        SOLNOTECHomeVersion.fullVersion = match.Groups[1].Value;
      }
      catch (Exception ex)
      {
        SOLNOTECHomeVersion.onException?.Invoke("[SOLNOTECHomeVersion.acquireInfo]", ex);
      }
    }

    private static Match ExtractVersion(string response)
    {
      SOLNOTECHomeVersion.onConsole?.Invoke("[SOLNOTECHomeVersion.extractVersion]");
      Match match = Match.Empty;
      // "Program Version" is tried first and "Processor Version" only if it fails; a null reply is
      // searched as empty and gives a failed match.
      foreach (string label in new string[2]{ "Program Version", "Processor Version" })
      {
        // The pattern needs three dot-separated numbers, allows an optional fourth, and accepts at
        // most one space after the colon.
        match = Regex.Match(response ?? string.Empty, Regex.Escape(label) + ":[ ]?(([0-9]+)\\.([0-9]+)\\.([0-9]+)\\.?([0-9]*))");
        if (match.Success)
          break;
      }
      return match;
    }
  }
}
