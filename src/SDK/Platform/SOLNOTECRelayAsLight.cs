/*
 * Presents a relay as a non-dimmable light. The constructor copies the relay's identity and
 * polling settings, and sync copies its name, on state and availability. Every command is
 * forwarded to the relay. The wrapper's own on state and brightness are set only in the
 * constructor's sync and in later sync calls, so sync must run after the relay changes.
 */
using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform
{
    // SOLNOTECRelayAsLight
    // Platform Device Wrapper for SOLNOTECRelayDevice-->SOLNOTECLightDevice.
    // Platform device remapped as SOLNOTECLightDevice.
    public class SOLNOTECRelayAsLight : SOLNOTECLightDevice
    {
        private SOLNOTECRelayDevice relayDevice;

        public SOLNOTECRelayAsLight(SOLNOTECRelayDevice relay) : base()
        {
            // The relay must be stored before sync runs at the end, since sync reads it through
            // Relay.
            setRelay(relay);

            // Device
            ID = relay.ID;
            Name = relay.Name;
            Manufacturer = relay.Manufacturer;
            Model = relay.Model;
            SerialNumber = relay.SerialNumber;
            Address = relay.Address;

            // Polling
            hasPolling = relay.hasPolling;
            pollingSeconds = relay.pollingSeconds;
            pollingMin = relay.pollingMin;
            pollingMax = relay.pollingMax;

            // Dimmable
            isDimmable = false;

            // Initialized
            isInitialized = true;

            // Console
            onConsole = relay.onConsole;

            sync();
        }

        // SOLNOTECRelayDevice Object
        public SOLNOTECRelayDevice Relay => relayDevice;

        private void setRelay(SOLNOTECRelayDevice value)
        {
            relayDevice = value;
        }

        // Sync
        public void sync()
        {
            onConsole?.Invoke($@"{Relay.Name}:synced:isOn:{Relay.isOn}");

            Name = Relay.Name;

            isOn = Relay.isOn;
            isAvailable = Relay.isAvailable;

            // Brightness mirrors the on state as 1 or 0, as a light with no dimming.
            I = Relay.isOn ? 1 : 0;
        }

        // setOn
        public override void setOn()
        {
            onConsole?.Invoke(SOLNOTECVariables.SETON + Name);

            Relay.setOn();
        }

        // setOff
        public override void setOff()
        {
            onConsole?.Invoke(SOLNOTECVariables.SETOFF + Name);

            Relay.setOff();
        }

        // setI
        public override void setI()
        {
            onConsole?.Invoke($@"{Name}:setBrightness:{I}");

            // Any positive level switches the relay on and zero or below switches it off; for
            // example I = 40 calls setOn.
            if (I > 0)
                Relay.setOn();
            else
                Relay.setOff();
        }

        // Polling
        public override void pollingUpdate()
        {
            onConsole?.Invoke(SOLNOTECVariables.POLL + Name);

            Relay.pollingUpdate();
        }
    }
}
