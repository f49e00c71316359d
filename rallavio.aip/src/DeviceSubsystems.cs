/*
 * DeviceBase defines the contract for device handlers: three handleIncoming overloads for
 * commands, SMS messages and data packets, and events for their results. The four internal device
 * classes add no members of their own.
 */
using System;
using System.Collections.Generic;

namespace rallavio.aip
{
    internal abstract class APU301 : DeviceBase
    {
    }

    internal abstract class APU307 : DeviceBase
    {
    }

    internal abstract class ControlGPRS : DeviceBase
    {
    }

    internal abstract class RITM : DeviceBase
    {
    }

    public abstract class DeviceBase
    {
        public abstract void handleIncoming(Command cmd_);
        public abstract void handleIncoming(SMS sms_);
        public abstract void handleIncoming(DataPacket data_);

        public event Action<SMS> WhenCommandProcessed;

        public event Action<Signal> WhenIncomingProcessed;
        private void packToSignal(Dictionary<String, Variant> dicVars_)
        {
           WhenIncomingProcessed?.Invoke(new Signal());
        }
    }
}
