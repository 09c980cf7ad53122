using System;
using PlcStandIn;
using zenrelin.SiemensSearcher;

namespace SiemensSearcher.Tests
{
    /// <summary>Starts the PLC stand-in on a free loopback port with DB1, DB2, I, Q and M.</summary>
    internal static class StandIn
    {
        public static StandInPlc Start()
        {
            StandInPlc plc = new StandInPlc(new[] { "DB1=100", "DB2=1000", "I=16", "Q=16", "M=32" });
            plc.Write("DB1", 10, new byte[] { 0x04, 0xD2 });
            plc.Start(0);
            return plc;
        }

        public static UserSettings Settings(StandInPlc plc)
        {
            return new UserSettings { Ip = "127.0.0.1", Port = plc.Port, Timeout = 2000 };
        }
    }
}
