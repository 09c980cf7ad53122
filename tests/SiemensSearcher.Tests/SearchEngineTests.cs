/*
 * Checks SearchEngine against a StandIn PLC. Probe measures which areas can be read. Run finds a
 * value in several encodings. Refresh keeps, updates or drops hits after the controller's bytes
 * change, and ReadSingle reads one hit again. The Search helper runs one full search of a DB with
 * Auto encoding and collects every hit the engine reports.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using zenrelin.SiemensSearcher;
using Xunit;

namespace SiemensSearcher.Tests
{
    public class SearchEngineTests
    {
        private static List<SearchHit> Search(SearchEngine engine, string value, int db)
        {
            var hits = new List<SearchHit>();
            var opt = new SearchOptions
            {
                Area = new AreaTarget { Type = SearchArea.DB, DbNumber = db, Size = 65536 },
                Patterns = ValueCodec.Build(value, ValueEncoding.Auto, true, 0, 0),
                MaxResults = 1000
            };
            engine.Run(opt, hits.Add, null, null, CancellationToken.None);
            return hits;
        }

        [Fact]
        public void ProbeLogsTheLengthOfEachArea()
        {
            var standIn = StandIn.Start();
            var logs = new List<string>();
            var opt = new SearchOptions();
            opt.Areas.Add(new AreaTarget { Type = SearchArea.DB, DbNumber = 1, Size = 65536 });
            opt.Areas.Add(new AreaTarget { Type = SearchArea.Merker, Size = 65536 });
            opt.Areas.Add(new AreaTarget { Type = SearchArea.DB, DbNumber = 9, Size = 65536 });
            List<AreaTarget> found = new SearchEngine(new Plc(StandIn.Settings(standIn))).Probe(opt, null, logs.Add, CancellationToken.None);
            // DB9 does not exist and is left out, and DB1 and M report their configured lengths of
            // 100 and 32 bytes.
            Assert.Equal(new[] { 100, 32 }, found.Select(a => a.MaxReadLength));
            // The log line states DB1's readable length in bytes (实际可读长度).
            Assert.Contains(logs, l => l.Contains("DB1 实际可读长度：100 字节"));
            standIn.Stop();
            // A controller that can't be reached is an error, not an empty area.
            Assert.Throws<IOException>(() => new SearchEngine(new Plc(StandIn.Settings(standIn))).Probe(opt, null, logs.Add, CancellationToken.None));
        }

        [Fact]
        public void SearchFindsEachPlaceOnceAndRealsAndText()
        {
            var standIn = StandIn.Start();
            // 3F C0 00 00 is 1.5 as a big-endian Real.
            standIn.Write("DB1", 20, new byte[] { 0x3F, 0xC0, 0x00, 0x00 });
            standIn.Write("DB1", 40, new byte[] { 0x41, 0x42, 0x43 });
            // 2C 01 is 300 read little-endian.
            standIn.Write("DB1", 50, new byte[] { 0x2C, 0x01 });
            var engine = new SearchEngine(new Plc(StandIn.Settings(standIn)));

            List<SearchHit> hits = Search(engine, "1234", 1);
            // The preloaded 04 D2 at byte 10 matches as a Word and displays as 1234.
            Assert.Contains(hits, h => h.FullAddress == "DB1DBW10" && h.Pattern.Name == "Word" && h.Display == "1234");
            // The DWord at DBD8 (00 00 04 D2) is tried at eight bits but is one hit.
            Assert.Single(hits, h => h.FullAddress == "DB1DBD8" && h.Pattern.Name == "DWord");
            // No two hits share a SearchKey, so no place is reported twice under the same key.
            Assert.Equal(hits.Count, hits.Select(h => h.SearchKey).Distinct().Count());
            Assert.Contains(Search(engine, "1.5", 1), h => h.FullAddress == "DB1DBD20" && h.Pattern.Name == "Real");
            // The three ASCII bytes at 40 match the text search.
            Assert.Contains(Search(engine, "ABC", 1), h => h.Offset == 40 && h.Pattern.Encoding == ValueEncoding.StringAscii);
            // A little-endian hit shows the value that was searched for.
            Assert.Contains(Search(engine, "300", 1), h => h.FullAddress == "DB1DBW50" && h.Pattern.Name == "Int" && h.Display == "300");
            standIn.Stop();
        }

        [Fact]
        public void RefreshModesKeepTheRightHitsAndReadSingleSeesTheNewValue()
        {
            var standIn = StandIn.Start();
            standIn.Write("DB1", 30, new byte[] { 0x04, 0xD2 });
            var engine = new SearchEngine(new Plc(StandIn.Settings(standIn)));
            List<SearchHit> hits = Search(engine, "1234", 1);
            // Byte 11 becomes D3, so bytes 10 and 11 no longer hold 1234, while the copy at byte
            // 30 is untouched.
            standIn.Write("DB1", 11, new byte[] { 0xD3 });

            List<SearchHit> changed = engine.Refresh(hits, RefreshMode.KeepChanged, null, CancellationToken.None);
            Assert.NotEmpty(changed);
            // Every kept hit spans byte 11, and each has counted exactly one change.
            Assert.All(changed, h => Assert.True(h.Offset <= 11 && h.Offset + h.ByteLength > 11));
            Assert.All(changed, h => Assert.Equal(1, h.ChangesCount));
            // Refresh stores the values it read, so a second pass with nothing written finds no
            // change.
            Assert.Empty(engine.Refresh(changed, RefreshMode.KeepChanged, null, CancellationToken.None));
            // UpdateOnly keeps every hit whatever it reads.
            Assert.Equal(hits.Count, engine.Refresh(hits, RefreshMode.UpdateOnly, null, CancellationToken.None).Count);
            // Only hits around the copy at byte 30 still match, for example the DWord at 28 (00 00
            // 04 D2). The DWord at 8 now reads 00 00 04 D3 and is dropped.
            Assert.All(engine.Refresh(hits, RefreshMode.KeepMatched, null, CancellationToken.None), h => Assert.True(h.Offset >= 28));

            SearchHit word = hits.First(h => h.FullAddress == "DB1DBW10" && h.Pattern.Name == "Word");
            standIn.Write("DB1", 10, new byte[] { 0x00, 0x07 });
            // ReadSingle reads the hit's current bytes from the controller, so it sees 00 07 as 7.
            Assert.Equal("7", engine.ReadSingle(word));
            standIn.Stop();
        }
    }
}
