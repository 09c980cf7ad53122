/*
 * Checks MonitorService, which watches search hits and reports each hit's latest snapshot and log
 * lines through callbacks. Those callbacks can run off the test thread, so results go into
 * concurrent collections and the test polls them with SpinWait. The first test covers value
 * changes, stopping one hit, read failures and stopping all. The second covers a hit added while
 * an earlier Start is still stuck connecting.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using zenrelin.SiemensSearcher;
using Xunit;

namespace SiemensSearcher.Tests
{
    public class MonitorTests
    {
        [Fact]
        public void TwoHitsAreWatchedStoppedOneByOneAndFailuresShow()
        {
            var standIn = StandIn.Start();
            // DB1 then holds 04 D2 (1234) at both byte 10, preloaded by StandIn.Start, and byte
            // 30.
            standIn.Write("DB1", 30, new byte[] { 0x04, 0xD2 });
            var plc = new Plc(StandIn.Settings(standIn));
            var hits = new List<SearchHit>();
            var opt = new SearchOptions
            {
                Area = new AreaTarget { Type = SearchArea.DB, DbNumber = 1, Size = 65536 },
                Patterns = ValueCodec.Build("1234", ValueEncoding.Auto, true, 0, 0),
                MaxResults = 1000
            };
            new SearchEngine(plc).Run(opt, hits.Add, null, null, CancellationToken.None);
            SearchHit w10 = hits.First(h => h.FullAddress == "DB1DBW10" && h.Pattern.Name == "Word");
            SearchHit w30 = hits.First(h => h.FullAddress == "DB1DBW30" && h.Pattern.Name == "Word");

            // Keyed by hit, so each entry is the latest snapshot for that hit.
            var last = new ConcurrentDictionary<SearchHit, MonitorSnapshot>();
            var logs = new ConcurrentQueue<string>();
            var monitor = new MonitorService(plc);
            monitor.Start(w10, 50, s => last[s.Hit] = s, logs.Enqueue, null);
            monitor.Start(w30, 50, s => last[s.Hit] = s, logs.Enqueue, null);
            Assert.True(SpinWait.SpinUntil(() => last.ContainsKey(w10) && last.ContainsKey(w30), 3000));

            // 00 07 reads as 7 at DBW10, the first change that hit sees.
            standIn.Write("DB1", 10, new byte[] { 0x00, 0x07 });
            Assert.True(SpinWait.SpinUntil(() => last[w10].CurrentValue == "7" && last[w10].ChangeCount == 1, 3000));
            // DBW30 was not written, so its count stays at zero.
            Assert.Equal(0, last[w30].ChangeCount);

            monitor.Stop(w10);
            Assert.False(monitor.IsMonitoring(w10));
            Assert.True(monitor.IsMonitoring(w30));

            // With the controller gone, reads for the hit still being watched fail. The failure
            // shows both as the snapshot's Error and as a log line starting with 监控失败.
            standIn.Stop();
            Assert.True(SpinWait.SpinUntil(() => last[w30].Error != null, 5000));
            Assert.True(SpinWait.SpinUntil(() => logs.Any(l => l.StartsWith("监控失败")), 5000));
            monitor.StopAll();
            Assert.False(monitor.IsRunning);
            // StopAll ends the service and logs 监控结束 as a whole line.
            Assert.Contains("监控结束", logs);
        }

        [Fact]
        public void HitAddedWhileTheFirstConnectFailsIsWatchedByTheNextStart()
        {
            // This listener accepts connections but never answers, so a connect to it hangs until
            // the two-second timeout set by StandIn.Settings.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            var standIn = StandIn.Start();
            var settings = StandIn.Settings(standIn);
            settings.Port = ((IPEndPoint)silent.LocalEndpoint).Port;
            var area = new AreaTarget { Type = SearchArea.DB, DbNumber = 1 };
            ValuePattern word = ValueCodec.Build("1234", ValueEncoding.Word, true, 0, 0)[0];
            // Hits are built directly rather than searched, because the monitor's Plc cannot reach
            // a working controller yet.
            SearchHit first = SearchHit.Create(area, 10, -1, word, new byte[] { 0x04, 0xD2 }, false);
            SearchHit second = SearchHit.Create(area, 30, -1, word, new byte[] { 0x04, 0xD2 }, false);
            var last = new ConcurrentDictionary<SearchHit, MonitorSnapshot>();
            var logs = new ConcurrentQueue<string>();
            var monitor = new MonitorService(new Plc(settings));

            var starting = new Thread(() => monitor.Start(first, 50, s => last[s.Hit] = s, logs.Enqueue, null));
            starting.Start();
            // Pending shows that the first Start has reached the silent port and is blocked there,
            // so the second Start below lands while the first is failing.
            Assert.True(SpinWait.SpinUntil(() => silent.Pending(), 3000));
            monitor.Start(second, 50, s => last[s.Hit] = s, logs.Enqueue, null);
            starting.Join();
            // Once the first Start has failed, the log holds a line starting with 启动监控失败.
            Assert.Contains(logs, l => l.StartsWith("启动监控失败"));

            // The same settings object was handed to the Plc. The next Start is expected to
            // connect to the StandIn port.
            settings.Port = standIn.Port;
            monitor.Start(first, 50, s => last[s.Hit] = s, logs.Enqueue, null);
            // Restarting only the first hit must also bring in the second hit, added during the
            // failed start.
            Assert.True(SpinWait.SpinUntil(() => last.ContainsKey(second), 3000));
            monitor.StopAll();
            standIn.Stop();
            silent.Stop();
        }
    }
}
