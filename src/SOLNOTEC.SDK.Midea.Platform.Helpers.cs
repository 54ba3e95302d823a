/*
 * The base of the driver's transports and the filters SensorBinding selects its bindings with.
 */

/// <summary>
/// Common base of the transports; it holds nothing of its own.
/// </summary>
internal abstract class TransportBase
{
}

internal partial class SensorBinding
{
    private sealed partial class BindingFilters
    {
        internal bool SelectForRegister(SensorBinding rt) => rt.isEnabled() && rt.isVisible();

        internal bool SelectForChange(SensorBinding rt) => !string.IsNullOrEmpty(rt.eventKey);

        internal bool SelectForThreshold(SensorBinding rt) => rt.changeEvent != null && rt.lastValue.HasValue;
    }
}
