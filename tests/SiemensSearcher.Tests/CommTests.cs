/*
 * Checks how CommSpec and CommTestService turn an address into a read or a write, against a
 * StandIn PLC reached through Plc. A read parses the address and builds a spec. Plc.ReadBytes then
 * fetches the spec's area, DB, start byte and byte length, and CommTestService.ReadItems decodes
 * them. A write sends the bytes of a write plan. A bit write first merges its bit into the byte
 * read back from the controller.
 */
using System;
using zenrelin.SiemensSearcher;
using Xunit;

namespace SiemensSearcher.Tests
{
    public class CommTests
    {
        /// <summary>
        /// Reads exactly the span the spec covers and returns the text of the first decoded item;
        /// the spec's Area is cast to SearchArea for the read.
        /// </summary>
        private static string ReadFirst(Plc plc, string address, CommVarType type, int count)
        {
            CommSpec spec = CommSpec.Build(CommAddress.Parse(address), type, count, true);
            byte[] bytes = plc.ReadBytes((SearchArea)spec.Area, spec.Db, spec.StartByte, spec.ByteLength);
            return CommTestService.ReadItems(spec, bytes)[0].Value;
        }

        [Fact]
        public void ReadWriteAndBitWriteThroughThePlc()
        {
            var standIn = StandIn.Start();
            standIn.Write("M", 2, new byte[] { 0x00, 0x7B });
            // M0 starts as 0x80, so the bit writes below must keep bit 7 set.
            standIn.Write("M", 0, new byte[] { 0x80 });
            var plc = new Plc(StandIn.Settings(standIn));
            Assert.Equal("123", ReadFirst(plc, "MW2", CommVarType.Short, 1));
            // Offsets of 10 and more are decimal in every form.
            standIn.Write("M", 10, new byte[] { 0x00, 0x2A });
            Assert.Equal("1234", ReadFirst(plc, "DB1.DBW10", CommVarType.Short, 1));
            Assert.Equal("42", ReadFirst(plc, "MW10", CommVarType.Short, 1));
            // M11 holds 0x2A (binary 00101010), so bit 1 reads as 1.
            Assert.Equal("1", ReadFirst(plc, "M11.1", CommVarType.Bool, 1));

            CommSpec spec = CommSpec.Build(CommAddress.Parse("DB1.DBD4"), CommVarType.Int, 1, true);
            // A double word covers whole bytes, so the plan's bytes are written straight to the
            // spec's start byte with no merge.
            plc.WriteBytes(SearchArea.DB, 1, spec.StartByte, CommTestService.BuildWritePlan(spec, "4660").Bytes);
            Assert.Equal("4660", ReadFirst(plc, "DB1.DBD4", CommVarType.Int, 1));

            foreach (string address in new[] { "M0.3", "M0.0" })
            {
                CommSpec bit = CommSpec.Build(CommAddress.Parse(address), CommVarType.Bool, 1, true);
                CommWritePlan plan = CommTestService.BuildWritePlan(bit, "1");
                // A bit plan carries only its bit, so it is merged into the current M0 byte. Each
                // pass reads M0 again, so 0x80 becomes 0x88 after M0.3 and 0x89 after M0.0.
                byte[] bytes = plan.NeedsReadModifyWrite ? CommTestService.MergeBits(plc.ReadBytes(SearchArea.Merker, 0, 0, 1), plan.Bytes, bit.BitOffset, 1) : plan.Bytes;
                plc.WriteBytes(SearchArea.Merker, 0, 0, bytes);
            }
            Assert.Equal(new byte[] { 0x89 }, plc.ReadBytes(SearchArea.Merker, 0, 0, 1));
            standIn.Stop();
        }

        [Fact]
        public void MisalignedAddressIsDescribed()
        {
            // A word starting at byte 3 is rejected while the spec is built, before any read, and
            // the described error mentions alignment (对齐).
            Exception ex = Record.Exception(() => CommSpec.Build(CommAddress.Parse("DB1.DBW3"), CommVarType.Short, 1, true));
            Assert.NotNull(ex);
            Assert.Contains("对齐", CommTestService.DescribeError(ex));
        }
    }
}
