using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using weltetra.reader.api;

namespace weltetra.reader.example
{
    /// <summary>
    /// The caller's part: a Reader, its event handler, a port, the calls, and Close.
    /// Run: mono Example.exe PORT
    /// </summary>
    class Program
    {
        static Reader reader;

        static int Main(string[] args)
        {
            reader = new Reader(PacketType.Default);
            reader.ModelType = ModelType.NL_RD600;
            // Attached before ConnectSerial, which raises its result without a null check.
            reader.ReaderEvent += OnReaderEvent;

            if (!reader.ConnectSerial(args[0], 115200))
            {
                return 1;
            }

            reader.ReadTagId(ReadType.One);
            Thread.Sleep(500);
            reader.WriteTagMemory("HELLO", null);
            Thread.Sleep(500);
            reader.ReadTagId(ReadType.One);
            Thread.Sleep(500);

            reader.GetPower();
            Thread.Sleep(500);
            reader.SetPower(200);
            Thread.Sleep(500);
            reader.GetPower();
            Thread.Sleep(500);

            // The timer ticks on this thread's message loop, which the Timer event ends.
            reader.ReadTagId(ReadType.Multi);
            reader.SetTimer(2000, "stop");
            Application.Run();

            reader.Close(CloseType.Close);
            return 0;
        }

        /// <summary>
        /// Runs on the reading thread for data and disconnects, on the UI thread for the timer.
        /// </summary>
        static void OnReaderEvent(object sender, ReaderEventArgs e)
        {
            string text = (e.Payload == null) ? "" : Encoding.ASCII.GetString(e.Payload);
            Console.Write(e.Kind + " " + e.Message + " " + text);

            if (e.Kind == ReaderEventKind.TagId)
            {
                Console.Write(" (EPC as text: " + reader.MakeTextFromHex(text.Substring(4)) + ")");
            }
            else if (Reader.Responses(text) != Reader.Unknown)
            {
                Console.Write(" (" + Reader.Responses(text) + ")");
            }
            Console.WriteLine();

            if (e.Kind == ReaderEventKind.Timer)
            {
                Console.WriteLine("StopOperation " + reader.StopOperation());
                Application.Exit();
            }
        }
    }
}
