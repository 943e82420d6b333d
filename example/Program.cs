/*
 * Drives one board through its interrupts, analog outputs and inputs, digital lines, an
 * acquisition sequence and the timer, and prints each result to the console. The handlers are
 * attached and the interrupt routine is set before any operation, so interrupts raised by the
 * later calls are printed as they arrive. The timer handler sets an event that Main waits on
 * before it stops the timer and resets the routine.
 */
using System;
using System.Threading;

namespace PCI3120_NET.Example
{
    // Opens board 0, uses each part of it once and prints what comes back.
    class Program
    {
        static int Main()
        {
            // GetBoardNumber is static and needs no open board, so the count is printed even when
            // opening fails below.
            Console.WriteLine("boards: " + PCI3120.GetBoardNumber());
            PCI3120 board = PCI3120.OpenBoard(0);
            // A null board ends the run with exit code 1; 0 is returned only after every step has
            // run.
            if (board == null)
            {
                Console.WriteLine("board 0 could not be opened");
                return 1;
            }

            // The board's interrupts, printed as they come
            ManualResetEventSlim timerRanOut = new ManualResetEventSlim();
            board.PldFifoOverflowEventReceived += source => Console.WriteLine("FIFO overflow event");
            board.AnalogInputEventReceived += (source, args) => Console.WriteLine("analog input event: mask 0x{0:X}, FifoOverflow {1}, ArgsSize {2}",
                args.InterruptMask, args.FifoOverflow, args.ArgsSize);
            // The range copies only the first ArgsSize entries of Args, so slots beyond the
            // sequence's values are not printed.
            board.EndOfSequenceEventReceived += (source, args) => Console.WriteLine("end of sequence event: mask 0x{0:X}, FifoOverflow {1}, ArgsSize {2}, Args {3}",
                args.InterruptMask, args.FifoOverflow, args.ArgsSize, string.Join(" ", args.Args[0..(int)args.ArgsSize]));
            board.TimerWatchdogEventReceived += (source, args) =>
            {
                Console.WriteLine("timer event: mask 0x{0:X}, FifoOverflow {1}", args.InterruptMask, args.FifoOverflow);
                // Main blocks on this event further down; setting it here lets Main go on once the
                // first timer interrupt has been handled.
                timerRanOut.Set();
            };
            Console.WriteLine("SetBoardIntRoutine: " + board.SetBoardIntRoutine());

            // Analog outputs 0 and 1, read back through analog inputs 0 and 1
            byte[] channels = { 0, 1 };
            byte[] zeros = new byte[2];
            ushort[] values = new ushort[2];
            // Output 0 gets 1000 and output 1 gets 2000; inputs 0 and 1 are then read and printed
            // beside that pair for comparison.
            board.Write1AnalogOutput(0, 0, 1000);
            board.WriteMoreAnalogOutputs(1, new byte[] { 1 }, zeros, new ushort[] { 2000 });
            Console.WriteLine("analog outputs written: 1000 2000");
            board.ReadMoreAnalogInputs(2, channels, zeros, zeros, 0, 1, values);
            Console.WriteLine("ReadMoreAnalogInputs: " + string.Join(" ", values));

            // Digital outputs with memory on, read back through the digital inputs
            byte outputs = 0, inputs = 0;
            board.SetDigitalOutputMemoryOn();
            board.Set4DigitalOutputsOn(0x1);
            // Memory is on, so 0x4 is added to 0x1 instead of replacing it, giving 0x5; clearing
            // 0x1 then leaves 0x4 for the printed status.
            board.Set4DigitalOutputsOn(0x4);
            board.Set4DigitalOutputsOff(0x1);
            board.Get4DigitalOutputsStatus(ref outputs);
            board.Read4DigitalInputs(ref inputs);
            Console.WriteLine("digital outputs set 0x1 and 0x4, cleared 0x1: status 0x{0:X}, inputs 0x{1:X}", outputs, inputs);

            // One sequence of both channels, with its end-of-sequence interrupt
            ushort[] data = new ushort[2];
            board.InitAndStartAnalogInputSequence(1, 1, 2, channels, zeros, zeros, 0, 0, 0, 0);
            // The return value of ReadSequenceData is printed as the count, and data holds two
            // values, one per channel of the single sequence.
            Console.WriteLine("ReadSequenceData: {0} values: {1}", board.ReadSequenceData(2, data), string.Join(" ", data));
            board.StopAnalogAcquisition();

            // The timer, running out every 500 ms with its interrupt
            board.InitAndStartTimerWatchdog(0, 500, 1);
            // If no timer interrupt arrives within 30 seconds, the run only reports it, then still
            // stops the timer and resets the routine.
            if (!timerRanOut.Wait(TimeSpan.FromSeconds(30)))
                Console.WriteLine("no timer event");
            board.StopTimerWatchdog();
            board.ResetBoardIntRoutine();
            return 0;
        }
    }
}
