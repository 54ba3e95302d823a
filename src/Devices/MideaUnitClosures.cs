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
      internal void asb(MideaState s)
      {
        s.power = true;
        s.mode = this.asa;
      }
    }

    private sealed partial class PowerClosure
    {
      internal void asd(MideaState s) => s.power = this.asc;
    }

    private sealed partial class FanClosure
    {
      internal void asf(MideaState s) => s.fan = this.ase;
    }

    private sealed partial class FanSpeedClosure
    {
      internal int ash(KeyValuePair<string, int> kv) => Math.Abs(kv.Value - this.asg);
    }

    private sealed partial class SwingClosure
    {
      internal void asj(MideaState s) => s.swing = this.asi;
    }

    private sealed partial class DelegateCache
    {
      internal bool asn(KeyValuePair<string, int> kv) => kv.Value <= 100;

      internal void asn(MideaState s) => s.power = false;
    }

    private sealed partial class StateClosure
    {
      internal bool asr(KeyValuePair<string, int> kv) => kv.Value == this.asq.swing;
    }
  }
}
