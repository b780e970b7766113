using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using weltetra.reader.api;
using Xunit;

namespace weltetra.reader.api.Tests
{
    /// <summary>
    /// Each test gets a fresh pty pair (socat) and, unless told otherwise, a fresh reader stand-in
    /// on its far end, with kill password 1234ABCD and access password 0000CAFE; the Reader
    /// connects to the near end and is closed after.
    /// </summary>
    public abstract class DeviceTest : IDisposable
    {
        public const string FirstTag = "3000E2801160600002054C3E1A01";
        public const string SecondTag = "3000E2801160600002054C3E1A02";

        private readonly List<Process> processes = new List<Process>();
        private readonly List<ReaderEventArgs> events = new List<ReaderEventArgs>();
        private readonly string link = Path.Combine(Path.GetTempPath(), "reader-" + Guid.NewGuid().ToString("N"));
        protected readonly string port;
        protected readonly Reader reader;

        protected DeviceTest(PacketType packetType = PacketType.Default, bool standIn = true)
        {
            port = link + "-host";
            Start("socat", "pty,raw,echo=0,link=" + link + "-device pty,raw,echo=0,link=" + port);
            for (int i = 0; i < 100 && !(File.Exists(port) && File.Exists(link + "-device")); i++)
            {
                Thread.Sleep(50);
            }
            if (standIn)
            {
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReaderStandIn.exe");
                Process device = Start("mono", exe + " " + link + "-device --kill 1234ABCD --access 0000CAFE");
                Assert.StartsWith("ready", device.StandardOutput.ReadLine());
            }

            reader = new Reader(packetType);
            reader.ReaderEvent += (sender, e) => { lock (events) { events.Add(e); } };
        }

        private Process Start(string file, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            Process process = Process.Start(info);
            processes.Add(process);
            return process;
        }

        public void Dispose()
        {
            reader.Close(CloseType.Close);
            WaitFor(ReaderEventKind.Disconnected, 1, 3000);
            foreach (Process process in processes)
            {
                process.Kill();
            }
            File.Delete(port);
            File.Delete(link + "-device");
        }

        protected void Connect()
        {
            Assert.True(reader.ConnectSerial(port, 115200));
            Assert.True(SpinWait.SpinUntil(() => reader.IsHandling, 3000));
        }

        protected List<ReaderEventArgs> Events(ReaderEventKind kind)
        {
            lock (events)
            {
                return events.Where(e => e.Kind == kind).ToList();
            }
        }

        protected List<ReaderEventArgs> WaitFor(ReaderEventKind kind, int count, int milliseconds = 5000)
        {
            SpinWait.SpinUntil(() => Events(kind).Count >= count, milliseconds);
            return Events(kind);
        }

        protected static string Text(ReaderEventArgs e)
        {
            return Encoding.ASCII.GetString(e.Payload);
        }

        /// <summary>
        /// Makes the call and returns the first answer that carries a payload after it.
        /// </summary>
        protected ReaderEventArgs Answer(Action call)
        {
            int before;
            lock (events)
            {
                before = events.Count(e => e.Payload != null);
            }
            call();
            ReaderEventArgs answer = null;
            SpinWait.SpinUntil(() =>
            {
                lock (events)
                {
                    answer = events.Where(e => e.Payload != null).Skip(before).FirstOrDefault();
                }
                return answer != null;
            }, 5000);
            Assert.NotNull(answer);
            return answer;
        }

        protected List<string> ReadTagIds()
        {
            int before = Events(ReaderEventKind.TagId).Count;
            reader.ReadTagId(ReadType.One);
            Thread.Sleep(500);
            return Events(ReaderEventKind.TagId).Skip(before).Select(Text).ToList();
        }
    }

    public class ConnectionTests : DeviceTest
    {
        [Fact]
        public void ConnectOpensThePortAndStartsHandling()
        {
            Connect();
            Assert.Single(Events(ReaderEventKind.Connected));
        }

        [Fact]
        public void CloseReportsItsReason()
        {
            Connect();
            reader.Close(CloseType.FormClose);
            ReaderEventArgs e = Assert.Single(WaitFor(ReaderEventKind.Disconnected, 1));
            Assert.Equal(CloseType.FormClose, e.CloseType);
            Assert.False(reader.IsHandling);
        }

        [Fact]
        public void SendWritesRawBytesAndTheAnswerComesAsAnEvent()
        {
            Connect();
            byte[] packet = new PACKET(PacketType.Default, new byte[] { 0x6D, 0x70 }, 2, false).packet;
            Assert.Equal("27", Text(Answer(() => reader.Send(packet, packet.Length))));
        }
    }

    public class InventoryTests : DeviceTest
    {
        [Fact]
        public void ReadTagIdOnceRaisesEachTag()
        {
            Connect();
            Assert.Equal(new[] { FirstTag, SecondTag }, ReadTagIds());
        }

        [Fact]
        public void StopOperationEndsContinuousReading()
        {
            Connect();
            reader.ReadTagId(ReadType.Multi);
            WaitFor(ReaderEventKind.TagId, 6);
            Assert.True(reader.StopOperation());
            Assert.False(reader.IsInventorying);

            Thread.Sleep(300);
            int count = Events(ReaderEventKind.TagId).Count;
            Thread.Sleep(800);
            Assert.Equal(count, Events(ReaderEventKind.TagId).Count);
        }

        [Fact]
        public void StopOperationSendsNothingOutsideTheAwakeSeries()
        {
            reader.ModelType = ModelType.NL_RM400;
            Connect();
            reader.ReadTagId(ReadType.Multi);
            int count = WaitFor(ReaderEventKind.TagId, 2).Count;
            Assert.True(reader.StopOperation());
            Assert.True(WaitFor(ReaderEventKind.TagId, count + 4).Count >= count + 4);
        }

        [Fact]
        public void KillTagNeedsTheKillPassword()
        {
            Connect();
            Assert.Equal("00", Text(Answer(() => reader.KillTag("11111111"))));
            Assert.Equal(2, ReadTagIds().Count);

            ReaderEventArgs e = Answer(() => reader.KillTag("1234ABCD"));
            Assert.Equal(ReaderEventKind.KillTag, e.Kind);
            Assert.Equal("01", Text(e));
            Assert.Equal(new[] { SecondTag }, ReadTagIds());
        }
    }

    public class SilentDeviceTests : DeviceTest
    {
        public SilentDeviceTests() : base(PacketType.Default, false)
        {
        }

        [Fact]
        public void ReadTagIdWithoutAckTimesOut()
        {
            Connect();
            reader.ReadTagId(ReadType.One);
            Assert.Single(Events(ReaderEventKind.Timeout));
            Assert.Empty(Events(ReaderEventKind.TagId));
            Assert.True(reader.IsInventorying);
        }

        [Fact]
        public void UnansweredRequestTimesOutAfterTheLimit()
        {
            Connect();
            Stopwatch watch = Stopwatch.StartNew();
            reader.GetPower();
            Assert.Single(WaitFor(ReaderEventKind.Timeout, 1, 16000));
            Assert.True(watch.ElapsedMilliseconds >= 12000);
        }
    }

    public class TagMemoryTests : DeviceTest
    {
        [Fact]
        public void WrittenWordsReadBackAndReadsPastTheBankFail()
        {
            Connect();
            ReaderEventArgs e = Answer(() => reader.WriteTagMemory(1, 2, "1234ABCD", null));
            Assert.Equal(ReaderEventKind.SetTagMemory, e.Kind);
            Assert.Equal("01", Text(e));

            e = Answer(() => reader.ReadTagMemory(1, 2, 2, null));
            Assert.Equal(ReaderEventKind.GetTagMemory, e.Kind);
            Assert.Equal("1234ABCD", Text(e));
            Assert.Equal("74", Text(Answer(() => reader.ReadTagMemory(1, 6, 4, null))));
        }

        [Fact]
        public void EpcTextWrittenComesBackAsTheTagId()
        {
            Connect();
            Assert.Equal("01", Text(Answer(() => reader.WriteTagMemory("ABC", null))));
            string tagId = ReadTagIds()[0];
            Assert.Equal("100041424320", tagId);
            Assert.Equal("ABC ", reader.MakeTextFromHex(tagId.Substring(4)));
        }

        [Fact]
        public void LockedTagNeedsTheAccessPasswordToWrite()
        {
            Connect();
            ReaderEventArgs e = Answer(() => reader.LockTag("3", "1", "0000CAFE"));
            Assert.Equal(ReaderEventKind.LockTag, e.Kind);
            Assert.Equal("01", Text(e));
            Assert.Equal("04", Text(Answer(() => reader.WriteTagMemory(3, 0, "BEEF", null))));
            Assert.Equal("01", Text(Answer(() => reader.WriteTagMemory(3, 0, "BEEF", "0000CAFE"))));
        }

        [Fact]
        public void EachSettingCodeReachesItsOwnSetting()
        {
            Connect();
            ReadTagIds();
            ReaderEventArgs e = Answer(() => reader.SetPower(200));
            Assert.Equal(ReaderEventKind.Command, e.Kind);
            Assert.Equal("01", Text(e));
            Assert.Equal("01", Text(Answer(() => reader.SetQValue(7))));
            e = Answer(() => reader.GetPower());
            Assert.Equal(ReaderEventKind.Power, e.Kind);
            Assert.Equal("200", Text(e));
            e = Answer(() => reader.GetQValue());
            Assert.Equal(ReaderEventKind.QValue, e.Kind);
            Assert.Equal("7", Text(e));
        }
    }

    public class BitekTests : DeviceTest
    {
        public BitekTests() : base(PacketType.Bitek)
        {
        }

        [Fact]
        public void WrittenBytesReadBack()
        {
            Connect();
            Assert.Equal(new byte[] { 0x01 }, Answer(() => reader.WriteTagMemory(1, 2, "1234ABCD", null)).Payload);
            ReaderEventArgs e = Answer(() => reader.ReadTagMemory(1, 2, 2, null));
            Assert.Equal(ReaderEventKind.GetTagMemory, e.Kind);
            Assert.Equal(new byte[] { 0x01, 0x12, 0x34, 0xAB, 0xCD }, e.Payload);
        }

        [Fact]
        public void SetPowerIsReadBack()
        {
            Connect();
            ReaderEventArgs e = Answer(() => reader.SetPower(25));
            Assert.Equal(ReaderEventKind.SetPower, e.Kind);
            Assert.Equal(new byte[] { 0x01 }, e.Payload);
            e = Answer(() => reader.GetPower());
            Assert.Equal(ReaderEventKind.Power, e.Kind);
            Assert.Equal(new byte[] { 0x01, 0x19 }, e.Payload);
        }
    }
}
