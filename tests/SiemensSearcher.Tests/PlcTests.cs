/*
 * Checks Plc against a StandIn PLC: connecting, plain reads, a failed connect, a long read split
 * into pieces, and the wording of boundary errors.
 */
using System;
using System.Linq;
using zenrelin.SiemensSearcher;
using Xunit;

namespace SiemensSearcher.Tests
{
    public class PlcTests
    {
        [Fact]
        public void ConnectsAndReadsWhatTheStandInHolds()
        {
            var standIn = StandIn.Start();
            var plc = new Plc(StandIn.Settings(standIn));
            // The error text is passed as the assertion message, so a failed connect shows why.
            Assert.True(plc.TryEnsureConnected(out string error), error);
            // Bytes 10 and 11 of DB1 are preloaded by StandIn.Start.
            Assert.Equal(new byte[] { 0x04, 0xD2 }, plc.ReadBytes(SearchArea.DB, 1, 10, 2));
            standIn.Stop();
        }

        [Fact]
        public void WrongPortFailsWithAMessage()
        {
            var standIn = StandIn.Start();
            var settings = StandIn.Settings(standIn);
            // The port is closed before the Plc is made, so the connect attempt fails.
            standIn.Stop();
            Assert.False(new Plc(settings).TryEnsureConnected(out string error));
            Assert.Contains("失败", error);
        }

        [Fact]
        public void ReadsLongerThanThePduAreSplit()
        {
            var standIn = StandIn.Start();
            // i * 7 cast to byte wraps past 255, giving 1000 bytes with no short repeat that a
            // misplaced piece could match.
            byte[] pattern = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
            standIn.Write("DB2", 0, pattern);
            // DB2 is 1000 bytes long, and ReadStruct must return all of it in order.
            Assert.Equal(pattern, new Plc(StandIn.Settings(standIn)).ReadStruct(SearchArea.DB, 2, 1000));
            standIn.Stop();
        }

        [Fact]
        public void BoundaryErrorsCarryTheWordsTheSearchLooksFor()
        {
            var standIn = StandIn.Start();
            var plc = new Plc(StandIn.Settings(standIn));
            // DB1 is 100 bytes, so 2 bytes from 99 run past its end (越界).
            Assert.Contains("越界", Assert.Throws<InvalidOperationException>(() => plc.ReadBytes(SearchArea.DB, 1, 99, 2)).Message);
            // DB9 is not configured in the StandIn PLC, so the read reports it unavailable (不可用).
            Assert.Contains("不可用", Assert.Throws<InvalidOperationException>(() => plc.ReadBytes(SearchArea.DB, 9, 0, 1)).Message);
            standIn.Stop();
        }
    }
}
