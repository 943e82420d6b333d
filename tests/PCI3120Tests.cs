/*
 * Checks the board wrapper against its driver, one behaviour per test. The tests cover opening by
 * index, the closing of collected boards, interrupts delivered as events only while the routine is
 * set, analog output-to-input readback, sequences and FIFO overflow, digital output memory, and
 * the timer and watchdog. Most tests open board 0 afresh and set the modes and routine they need.
 * The analog and sequence tests assert on their events right after the call, so they expect those
 * events before the call returns. Only the timer tests wait, through a semaphore bounded by
 * EventTimeout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Xunit;

namespace PCI3120_NET.Tests
{
    // The board is one, so every test is in this class: xunit runs them one after another.
    public class PCI3120Tests
    {
        // Events from the driver's own thread are awaited this long at most.
        private static readonly TimeSpan EventTimeout = TimeSpan.FromSeconds(30);

        // Gains and polarities: the driver reads channelCount entries of each.
        private static readonly byte[] Zeros = new byte[16];

        [Fact]
        public void GetBoardNumberCountsTheBoard()
        {
            Assert.Equal(1, PCI3120.GetBoardNumber());
        }

        [Fact]
        public void OpenBoardOpensIndexZeroAndRefusesAnIndexOutOfRange()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assert.NotNull(PCI3120.OpenBoard(0));
                // Both -1 and GetBoardNumber(), one past the last index, are refused, and each
                // refusal prints one "index not valid" line into output.
                Assert.Null(PCI3120.OpenBoard(-1));
                Assert.Null(PCI3120.OpenBoard(PCI3120.GetBoardNumber()));
            }
            finally
            {
                // Restored in finally so that a failing assertion cannot leave later tests writing
                // to the StringWriter.
                Console.SetOut(console);
            }
            // The match is exact, so any other console text written by OpenBoard would fail the
            // test.
            Assert.Equal("index not valid" + Environment.NewLine + "index not valid" + Environment.NewLine, output.ToString());
        }

        [Fact]
        public void CollectedBoardIsClosed()
        {
            // The board is opened in a helper so that no reference to it stays in this frame,
            // which lets GC.Collect reclaim it and run its finalizer.
            StartTimerOnBoardLeftToCollector();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // Starts at 1 so that a 0 shows the call wrote it; the timer started for 600000 on the
            // collected board is expected to read 0 from a newly opened board.
            uint left = 1;
            Assert.Equal(0, PCI3120.OpenBoard(0).ReadTimerValue(ref left));
            Assert.Equal(0u, left);
        }

        /// <summary>
        /// Without NoInlining the helper could be merged into the caller, and the opened board
        /// might stay reachable from the test's frame.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartTimerOnBoardLeftToCollector()
        {
            Assert.Equal(0, PCI3120.OpenBoard(0).InitAndStartTimerWatchdog(0, 600000, 0));
        }

        [Fact]
        public void GetBoardInformationDescribesBoardZero()
        {
            byte[] identifier = new byte[32];
            uint uiNumber, deviceNumber, busNumber, baseAddress0, baseAddress1, baseAddress2, fwVersion;
            byte interrupt;
            // Calls the native entry directly for board index 0. The identifier is read up to its
            // first zero byte, so the string must end inside the 32 bytes passed as the length.
            Assert.Equal(0, DllImport.i_PCI3120_GetBoardInformation(0, (uint)identifier.Length, identifier, out uiNumber,
                out deviceNumber, out busNumber, out baseAddress0, out baseAddress1, out baseAddress2, out fwVersion, out interrupt));
            Assert.Equal("PCI3120 stand-in", Encoding.ASCII.GetString(identifier, 0, Array.IndexOf(identifier, (byte)0)));
            Assert.Equal(0x3120u, deviceNumber);
        }

        [Fact]
        public void InterruptsArriveAsEventsOnlyWhileTheRoutineIsSet()
        {
            PCI3120 board = PCI3120.OpenBoard(0);
            List<object> sources = new List<object>();
            board.AnalogInputEventReceived += (source, args) => sources.Add(source);
            ushort[] value = new ushort[1];

            // A read before SetBoardIntRoutine raises no event, and a read after
            // ResetBoardIntRoutine raises none either, so sources keeps one entry, and that entry
            // is the board object itself.
            Assert.Equal(0, board.ReadMoreAnalogInputs(1, Zeros, Zeros, Zeros, 0, 1, value));
            Assert.Empty(sources);
            Assert.Equal(0, board.SetBoardIntRoutine());
            Assert.Equal(0, board.ReadMoreAnalogInputs(1, Zeros, Zeros, Zeros, 0, 1, value));
            Assert.Same(board, Assert.Single(sources));
            Assert.Equal(0, board.ResetBoardIntRoutine());
            Assert.Equal(0, board.ReadMoreAnalogInputs(1, Zeros, Zeros, Zeros, 0, 1, value));
            Assert.Single(sources);
        }

        [Fact]
        public void AnalogInputModeIsKept()
        {
            PCI3120 board = PCI3120.OpenBoard(0);
            byte mode = 0;
            Assert.Equal(0, board.SetAnalogInputMode(1));
            Assert.Equal(0, board.GetAnalogInputMode(ref mode));
            Assert.Equal(1, mode);
        }

        [Fact]
        public void ReadMoreAnalogInputsReadsEachChannelAndRaisesAnalogInputEvent()
        {
            PCI3120 board = PCI3120.OpenBoard(0);
            uint mask = 0, argsSize = 0;
            board.AnalogInputEventReceived += (source, args) => { mask = args.InterruptMask; argsSize = args.ArgsSize; };
            board.SetBoardIntRoutine();
            board.Write1AnalogOutput(0, 0, 100);
            ushort[] values = new ushort[2];

            // Channel 9 is expected to read 0 and channel 0 the 100 written to output 0. The event
            // comes with mask 0x8 and an ArgsSize of 2, one per channel read.
            Assert.Equal(0, board.ReadMoreAnalogInputs(2, new byte[] { 9, 0 }, Zeros, Zeros, 0, 1, values));
            Assert.Equal(new ushort[] { 0, 100 }, values);
            Assert.Equal(0x8u, mask);
            Assert.Equal(2u, argsSize);
        }

        [Fact]
        public void AnalogInputSequenceRaisesEndOfSequenceAndIsReadBack()
        {
            PCI3120 board = PCI3120.OpenBoard(0);
            List<ushort[]> sequences = new List<ushort[]>();
            uint mask = 0;
            board.EndOfSequenceEventReceived += (source, args) => { mask = args.InterruptMask; sequences.Add(args.Args[0..(int)args.ArgsSize]); };
            board.SetBoardIntRoutine();
            // Stops any running acquisition so that the sequence below starts from a stopped
            // state.
            board.StopAnalogAcquisition();
            board.WriteMoreAnalogOutputs(2, new byte[] { 0, 1 }, Zeros, new ushort[] { 10, 20 });
            ushort[] data = new ushort[10];

            // With these arguments the test expects two end-of-sequence events with mask 0x1. Each
            // holds the values of channel 1 then channel 0, that is 20 then 10, as written to
            // those outputs.
            Assert.Equal(0, board.InitAndStartAnalogInputSequence(4, 2, 2, new byte[] { 1, 0 }, Zeros, Zeros, 0, 0, 0, 0));
            Assert.Equal(new[] { new ushort[] { 20, 10 }, new ushort[] { 20, 10 } }, sequences);
            Assert.Equal(0x1u, mask);
            // Eight values, four pairs of 20 and 10, are copied into the ten-slot buffer, the last
            // two slots stay 0, and the return value is that count.
            Assert.Equal(8, board.ReadSequenceData(10, data));
            Assert.Equal(new ushort[] { 20, 10, 20, 10, 20, 10, 20, 10, 0, 0 }, data);
            Assert.Equal(0, board.StopAnalogAcquisition());
        }

        [Fact]
        public void FullFifoRaisesPldFifoOverflowEventOnly()
        {
            PCI3120 board = PCI3120.OpenBoard(0);
            int overflows = 0, sequences = 0;
            board.PldFifoOverflowEventReceived += source => overflows++;
            board.EndOfSequenceEventReceived += (source, args) => sequences++;
            board.SetBoardIntRoutine();
            board.StopAnalogAcquisition();

            // Sixteen channels run 100 times would give 1600 values. The test instead expects one
            // PldFifoOverflow event, no end-of-sequence event, and a read that stops at 1024
            // although 2000 are asked for.
            Assert.Equal(0, board.InitAndStartAnalogInputSequence(100, 0, 16, new byte[16], Zeros, Zeros, 0, 0, 0, 0));
            Assert.Equal(1, overflows);
            Assert.Equal(0, sequences);
            Assert.Equal(1024, board.ReadSequenceData(2000, new ushort[2000]));
            board.StopAnalogAcquisition();
        }

        [Fact]
        public void WrittenAnalogOutputsAreReadBack()
        {
            PCI3120 board = PCI3120.OpenBoard(0);
            ushort[] values = new ushort[3];
            Assert.Equal(0, board.Write1AnalogOutput(2, 0, 1234));
            Assert.Equal(0, board.WriteMoreAnalogOutputs(2, new byte[] { 5, 7 }, Zeros, new ushort[] { 555, 777 }));
            // Each input reads back the last value written to the output of the same number: 1234
            // on channel 2 from Write1AnalogOutput, and 555 and 777 on channels 5 and 7 from
            // WriteMoreAnalogOutputs.
            Assert.Equal(0, board.ReadMoreAnalogInputs(3, new byte[] { 2, 5, 7 }, Zeros, Zeros, 0, 0, values));
            Assert.Equal(new ushort[] { 1234, 555, 777 }, values);
        }

        [Fact]
        public void DigitalInputsReadTheOutputs()
        {
            PCI3120 board = PCI3120.OpenBoard(0);
            byte inputs = 0;
            // With memory off the next call replaces the outputs, so the inputs read exactly 0x5
            // whatever was set before.
            board.SetDigitalOutputMemoryOff();
            board.Set4DigitalOutputsOn(0x5);
            Assert.Equal(0, board.Read4DigitalInputs(ref inputs));
            Assert.Equal(0x5, inputs);
        }

        [Fact]
        public void DigitalOutputsAreReplacedWithoutMemoryAndAddedToWithIt()
        {
            PCI3120 board = PCI3120.OpenBoard(0);
            byte status = 0;
            Assert.Equal(0, board.SetDigitalOutputMemoryOff());
            // With memory off, setting 0x2 after 0x1 replaces it, leaving 0x2. With memory on, 0x1
            // is added to give 0x3, and clearing 0x2 then leaves 0x1.
            board.Set4DigitalOutputsOn(0x1);
            Assert.Equal(0, board.Set4DigitalOutputsOn(0x2));
            Assert.Equal(0, board.Get4DigitalOutputsStatus(ref status));
            Assert.Equal(0x2, status);

            Assert.Equal(0, board.SetDigitalOutputMemoryOn());
            board.Set4DigitalOutputsOn(0x1);
            board.Get4DigitalOutputsStatus(ref status);
            Assert.Equal(0x3, status);
            Assert.Equal(0, board.Set4DigitalOutputsOff(0x2));
            board.Get4DigitalOutputsStatus(ref status);
            Assert.Equal(0x1, status);
        }

        [Fact]
        public void TimerRaisesTimerEventUntilStopped()
        {
            PCI3120 board = PCI3120.OpenBoard(0);
            SemaphoreSlim ranOut = new SemaphoreSlim(0);
            uint mask = 0, left = 1;
            board.TimerWatchdogEventReceived += (source, args) => { mask = args.InterruptMask; ranOut.Release(); };
            board.SetBoardIntRoutine();

            // Mode 0 with a value of 20 runs out quickly. The event comes from another thread, so
            // the test waits on the semaphore and expects mask 0x10. After stopping, the timer
            // reads 0, and left starts at 1 so that this 0 shows a real write.
            Assert.Equal(0, board.InitAndStartTimerWatchdog(0, 20, 1));
            Assert.True(ranOut.Wait(EventTimeout));
            Assert.Equal(0x10u, mask);
            Assert.Equal(0, board.StopTimerWatchdog());
            Assert.Equal(0, board.ReadTimerValue(ref left));
            Assert.Equal(0u, left);
        }

        [Fact]
        public void WatchdogRunsOutAfterItsLastReload()
        {
            PCI3120 board = PCI3120.OpenBoard(0);
            SemaphoreSlim ranOut = new SemaphoreSlim(0);
            uint mask = 0, left = 0;
            byte status = 1;
            board.TimerWatchdogEventReceived += (source, args) => { mask = args.InterruptMask; ranOut.Release(); };
            board.SetBoardIntRoutine();

            // In mode 1 the value read just after starting lies between 1 and 600000, and the
            // status reads 0; status starts at 1 so that the 0 shows a real write. Writing 20
            // makes the watchdog run out soon, giving mask 0x20 and then a status of 1.
            Assert.Equal(0, board.InitAndStartTimerWatchdog(1, 600000, 1));
            Assert.Equal(0, board.ReadTimerValue(ref left));
            Assert.InRange(left, 1u, 600000u);
            Assert.Equal(0, board.ReadWatchdogStatus(ref status));
            Assert.Equal(0, status);
            Assert.Equal(0, board.WriteTimerValue(20));
            Assert.True(ranOut.Wait(EventTimeout));
            Assert.Equal(0x20u, mask);
            board.ReadWatchdogStatus(ref status);
            Assert.Equal(1, status);
        }
    }
}
