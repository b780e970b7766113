using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using weltetra.reader.api;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace weltetra.reader.api.Tests
{
    /// <summary>
    /// The calls that need no serial line.
    /// </summary>
    public class ReaderTests
    {
        [Fact]
        public void PacketFramesThePayloadInBothFramings()
        {
            Assert.Equal(new byte[] { 0x7E, 0x03, 0x60, 0x65, 0x05, 0x7D },
                new PACKET(PacketType.Default, new byte[] { 0x60, 0x65 }, 2, false).packet);
            Assert.Equal(new byte[] { 0x02, 0x01, 0xFF, 0x04, 0x48, 0x52, 0x00, 0x00, 0xE0, 0x03 },
                new PACKET(PacketType.Bitek, new byte[] { 0x48, 0x52, 0x00, 0x00 }, 4, true).packet);
        }

        [Fact]
        public void ResponsesNamesOnlyExactCodes()
        {
            Assert.Equal("Insufficient power", Reader.Responses("0B"));
            Assert.Equal(Reader.Unknown, Reader.Responses("0b"));
            Assert.Equal(Reader.Unknown, Reader.Responses(null));
            Assert.Equal(Reader.Unknown, Reader.Responses(""));
        }

        [Fact]
        public void AwakeSeriesFollowsModelAndFraming()
        {
            foreach (ModelType model in new[] { ModelType.NL_RD400, ModelType.NL_RD600, ModelType.NL_RF300 })
            {
                Assert.True(Reader.AwakeSeries(model, PacketType.Bitek));
            }
            Assert.False(Reader.AwakeSeries(ModelType.NL_RM400, PacketType.Default));

            Reader reader = new Reader(PacketType.Default) { ModelType = ModelType.NL_RM100 };
            Assert.True(reader.IsAwakeSeries);
            reader.PacketType = PacketType.Bitek;
            Assert.False(reader.IsAwakeSeries);
        }

        [Fact]
        public void StateFlagsAddAndClearOnlyTheGivenBits()
        {
            Reader reader = new Reader(PacketType.Default);
            reader.SetReaderState(ReaderState.Handling);
            reader.SetReaderState(ReaderState.Inventorying);
            Assert.Equal(ReaderState.All, reader.GetReaderState());

            reader.UnSetReaderState(ReaderState.Inventorying);
            Assert.True(reader.IsHandling);
            Assert.False(reader.IsInventorying);
        }

        [Fact]
        public void EpcTextGetsItsHeaderAndComesBack()
        {
            Reader reader = new Reader(PacketType.Default);
            Assert.Equal("100041424320", reader.MakeEpcHexFromText("ABC"));
            Assert.Equal("08004120", reader.MakeEpcHexFromText("A"));
            Assert.Equal("0000", reader.MakeEpcHexFromText(""));
            Assert.Equal("ABC ", reader.MakeTextFromHex("41424320"));
            Assert.Equal("", reader.MakeTextFromHex("414"));
        }

        private static List<ReaderEventArgs> RunTimer(bool stop)
        {
            List<ReaderEventArgs> events = new List<ReaderEventArgs>();
            Reader reader = new Reader(PacketType.Default);
            reader.ReaderEvent += (sender, e) => events.Add(e);

            reader.SetTimer(100, "tick");
            Assert.True(reader.IsTiming);
            if (stop)
            {
                reader.StopTimer();
            }

            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 600)
            {
                Application.DoEvents();
            }
            Assert.False(reader.IsTiming);
            return events;
        }

        [Fact]
        public void TimerRaisesOneEventOnTheMessageLoop()
        {
            ReaderEventArgs e = Assert.Single(RunTimer(false));
            Assert.Equal(ReaderEventKind.Timer, e.Kind);
            Assert.Equal("tick", e.Message);

            Assert.Empty(RunTimer(true));
        }

        [Fact]
        public void ConnectToAMissingPortReportsTheError()
        {
            List<ReaderEventArgs> events = new List<ReaderEventArgs>();
            Reader reader = new Reader(PacketType.Default);
            reader.ReaderEvent += (sender, e) => events.Add(e);

            Assert.False(reader.ConnectSerial("/dev/no-such-reader", 115200));
            ReaderEventArgs args = Assert.Single(events);
            Assert.Equal(ReaderEventKind.Disconnected, args.Kind);
            Assert.Equal("No such file or directory", args.Message);
        }
    }
}
