/*
 * Moves a known unit's session to the host and port it now answers from.
 */
namespace SOLNOTEC.Devices
{
	public partial class SOLNOTECMidea
	{
		private void rebind(MideaUnit u, DeviceSession session, MideaFound f)
		{
			onConsole?.Invoke(
				$"Midea rebind {u.ID} {f.address}:{f.port}");

			session.Reconfigure(f.address, f.port);
			u.Address = f.address;
			if (poll(u))
				onUpdate?.Invoke(u);
		}
	}
}
