/*
 * The edits and filters MideaUnit hands to ApplyChange and its LINQ queries.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.Devices
{
  public partial class MideaUnit
  {
    private sealed partial class ModeClosure
    {
      internal void Apply(MideaState s)
      {
        s.power = true;
        s.mode = this.mode;
      }
    }

    private sealed partial class PowerClosure
    {
      internal void Apply(MideaState s) => s.power = this.on;
    }

    private sealed partial class FanClosure
    {
      internal void Apply(MideaState s) => s.fan = this.speed;
    }

    private sealed partial class FanSpeedClosure
    {
      internal int Distance(KeyValuePair<string, int> kv) => Math.Abs(kv.Value - this.midea);
    }

    private sealed partial class SwingClosure
    {
      internal void Apply(MideaState s) => s.swing = this.swing;
    }

    private sealed partial class DelegateCache
    {
      internal bool IsFixedSpeed(KeyValuePair<string, int> kv) => kv.Value <= 100;

      internal void TurnOff(MideaState s) => s.power = false;
    }

    private sealed partial class StateClosure
    {
      internal bool MatchesSwing(KeyValuePair<string, int> kv) => kv.Value == this.state.swing;
    }
  }
}
