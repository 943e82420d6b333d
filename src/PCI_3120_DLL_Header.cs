/*
 * Wraps the native PCI3120.dll driver for PCI-3120 boards through P/Invoke and exposes one board
 * as a PCI3120 object. The static constructor asks the driver for the board count once, and
 * OpenBoard checks an index against that count before opening a handle. Each instance method
 * passes its stored handle to the matching native call and returns the driver's status code
 * widened to int; OpenBoard and GetBoardNumber treat any nonzero status as failure. After
 * SetBoardIntRoutine registers the callback, InterruptFunction turns the driver's mask bits into
 * one of four events, reusing one event-args object per kind for the life of the board.
 */
using System;
using System.Runtime.InteropServices;


namespace PCI3120_NET
{
    /// <summary>
    /// Filled by InterruptFunction when mask bit 0x8 is set, and only when bit 0x4 is clear; the
    /// same instance is rewritten and passed again on each such interrupt.
    /// </summary>
    public class AnalogInputEventArgs 
    {
        public byte FifoOverflow;
        public uint InterruptMask;
        /// <summary>
        /// Copied from the callback's argsSize; the analog input path reads no data through the
        /// args pointer.
        /// </summary>
        public uint ArgsSize;
    }

    /// <summary>
    /// Filled by InterruptFunction when mask bit 0x10 or 0x20 is set and none of bits 0x4, 0x8 or
    /// 0x1 is.
    /// </summary>
    public class TimerWatchdogEventArgs
    {
        public byte FifoOverflow;
        public uint InterruptMask;
    }

    /// <summary>
    /// Holds the native entry points. Every import returns an Int16 status except
    /// l_PCI3120_ReadSequenceData, which returns Int32. The imports name no calling convention, so
    /// they use the platform default, while the callback delegate below is declared Cdecl.
    /// </summary>
    public class DllImport
    {
        /*****************************************************************************
        //*****************************************************************************
        //	 Device management specific functions
        //*****************************************************************************
        //*****************************************************************************/
        // Get the number of PIX_3120  PCI boards installed
        [DllImport("PCI3120.dll")]
        public static extern Int16 i_PCI3120_GetNumberOfBoards(ref byte boardNumber);

        /* Assign a PIX_3120  PCI board and get a device handle      */
        /*  before using any PIX_3120  device functions.            */
        [DllImport("PCI3120.dll")]
        public static extern Int16 i_PCI3120_OpenBoardViaIndex(byte index, ref IntPtr deviceHandle);

        /* Release a PIX_3120  PCI board according to its device handle  */
        /* when this device is no longer used                     */
        /* this function is called                                */
        [DllImport("PCI3120.dll")]
        public static extern Int16 i_PCI3120_CloseBoard(IntPtr deviceHandle);

        // Set PLD interrupt routine
        [DllImport("PCI3120.dll")]
        public static extern Int16 i_PCI3120_SetBoardIntRoutine(IntPtr h_DeviceHandle,
            [MarshalAs(UnmanagedType.FunctionPtr)] InterruptFunctionEventHandler interruptFunction);

        // Reset PLD interrupt routine
        [DllImport("PCI3120.dll")]
        public static extern Int16 i_PCI3120_ResetBoardIntRoutine(IntPtr h_DeviceHandle);

        /*****************************************************************************
        //*****************************************************************************
        //	 Analog Input  specific functions
        //*****************************************************************************
        //*****************************************************************************/
        // Set the analog input mode, must be set before acquisition
        [DllImport("PCI3120.dll")]
        public static extern Int16 i_PCI3120_SetAnalogInputMode(IntPtr deviceHandle, byte inputMode);

        // get the analog input mode status
        [DllImport("PCI3120.dll")]
        public static extern Int16 i_PCI3120_GetAnalogInputMode(IntPtr deviceHandle, ref byte inputMode);

        /// <summary>
        /// The byte arrays are blittable, so they are pinned and passed as pointers to their first
        /// elements; channelCount is sent separately.
        /// </summary>
        [DllImport("PCI3120.dll")]
        public static extern Int16 i_PCI3120_InitAndStartAnalogInputSequence(IntPtr deviceHandle,
            UInt32 sequenceCount, UInt32 sequenceBeforeInterrupt, byte channelCount, byte[] channelArray,
            byte[] gainArray, byte[] polarityArray,
            short convertingTime, byte delayMode, UInt32 delayTime, byte extTriggerMode );

        // Stop acquisition
        [DllImport("PCI3120.dll")]
        public static extern Int16 i_PCI3120_StopAnalogAcquisition(IntPtr deviceHandle);

        /// <summary>
        /// data is a blittable UInt16 array passed as a pointer, so values the driver writes land
        /// in the managed array; size is passed alongside it.
        /// </summary>
        [DllImport("PCI3120.dll")]
        public static extern Int32 l_PCI3120_ReadSequenceData(IntPtr deviceHandle,
                                     UInt32 size, UInt16[] data);

        /// <summary>
        /// Like the sequence call, but value is the array that receives the converted samples for
        /// the channels listed in channelArray.
        /// </summary>
        [DllImport("PCI3120.dll")]
        public static extern Int16 i_PCI3120_ReadMoreAnalogInputs(IntPtr deviceHandle, byte channelCount,
            byte[] channelArray, byte[] gainArray,
            byte[] polarityArray, UInt16 convertingTime, byte interruptFlag, UInt16[] value);

        /*****************************************************************************
        //*****************************************************************************
        //	 Analog Output specific functions
        //*****************************************************************************
        //*****************************************************************************/
        [DllImport("PCI3120.dll")]
        public static extern Int16 i_PCI3120_Write1AnalogOutput(IntPtr deviceHandle, byte channelIndex, byte polarity, UInt16 value);

        /// <summary>
        /// channelNbr is passed separately from the three arrays.
        /// </summary>
        [DllImport("PCI3120.dll")]
        public static extern Int16 i_PCI3120_WriteMoreAnalogOutputs(IntPtr deviceHandle, byte channelNbr, byte[] channelArray,
            byte[] polarityArray, UInt16[] value);

        /*****************************************************************************
        //*****************************************************************************
        //	 Digital Input specific functions
        //*****************************************************************************
        //*****************************************************************************/
        [DllImport("PCI3120.dll")]
        public static extern Int16 i_PCI3120_Read4DigitalInputs(IntPtr deviceHandle, ref byte value);



        /*****************************************************************************
	   //*****************************************************************************
	   //	 Digital Output specific functions
	   //*****************************************************************************
	   //****************************************************************************/

        [DllImport("PCI3120.dll")]
        public static extern Int16 i_PCI3120_SetDigitalOutputMemoryOn(IntPtr deviceHandle);

        [DllImport("PCI3120.dll")]
        public static extern Int16 i_PCI3120_SetDigitalOutputMemoryOff(IntPtr deviceHandle);

        [DllImport("PCI3120.dll")]
        public static extern Int16 i_PCI3120_Set4DigitalOutputsOff(IntPtr deviceHandle, byte channelIndex);

        [DllImport("PCI3120.dll")]
        public static extern Int16 i_PCI3120_Set4DigitalOutputsOn(IntPtr deviceHandle, byte channelIndex);

        /// <summary>
        /// outputStatus is passed by reference and receives the current state of the four digital
        /// outputs.
        /// </summary>
        [DllImport("PCI3120.dll")]
        public static extern Int16 i_PCI3120_Get4DigitalOutputsStatus(IntPtr deviceHandle, ref byte outputStatus);

        /*****************************************************************************
        //*****************************************************************************
        //	 Timer/Watchdog specific functions
        //*****************************************************************************
        //*****************************************************************************/
        // Init and start the timer/watchdog
        [DllImport("PCI3120.dll")]
        public static extern Int16 i_PCI3120_InitAndStartTimerWatchdog(IntPtr deviceHandle,
            byte timerMode, UInt32 delayValue, byte interruptFlag);


        // Stop the timer/watchdog
        [DllImport("PCI3120.dll")]
        public static extern Int16 i_PCI3120_StopTimerWatchdog(IntPtr deviceHandle);

        // read watchdog status
        [DllImport("PCI3120.dll")]
        public static extern Int16 i_PCI3120_ReadWatchdogStatus(IntPtr deviceHandle, ref byte outputStatus);

        // Read timer value.
        [DllImport("PCI3120.dll")]
        public static extern Int16 i_PCI3120_ReadTimerValue(IntPtr deviceHandle, ref UInt32 value);

        // Write new value to timer
        [DllImport("PCI3120.dll")]
        public static extern Int16 i_PCI3120_WriteTimerValue(IntPtr deviceHandle, UInt32 value);



        // Get board information
        [DllImport("PCI3120.dll")]
        public static extern Int16 i_PCI3120_GetBoardInformation(byte index, UInt32 identifierStringSize,
            byte[] identifier, out UInt32 uiNumber,
            out UInt32 deviceNumber, out UInt32 busNumber, out UInt32 baseAddress0, out UInt32 baseAddress1, out UInt32 baseAddress2, out UInt32 FW_Version, out byte interrupt);

        /// <summary>
        /// The driver calls this with the cdecl convention. args points to argsSize 16-bit values,
        /// and InterruptFunction reads it that way. The delegate instance must stay reachable while
        /// it is registered, so PCI3120 keeps it in a field.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void InterruptFunctionEventHandler(IntPtr handle, byte overflow, byte mask, IntPtr args, UInt32 argsSize);

    }

    /// <summary>
    /// Carries the values delivered with an end-of-sequence interrupt (mask bit 0x1).
    /// </summary>
    public class EndOfSequenceEventArgs 
    {
        public EndOfSequenceEventArgs()
        {
            // The array has a fixed 16 entries and is created once, so InterruptFunction can write
            // argsSize entries; an index past 15 raises IndexOutOfRangeException inside the
            // callback.
            Args = new UInt16[16];
        }

        public byte FifoOverflow;
        public UInt32 InterruptMask;
        /// <summary>
        /// Tells how many leading entries of Args belong to the current interrupt. Entries past
        /// ArgsSize keep values from earlier interrupts.
        /// </summary>
        public UInt32 ArgsSize;
        public UInt16[] Args;
    }

	/// <summary>
	/// The constructor is private, so instances come only from OpenBoard, which returns null on
	/// failure.
	/// </summary>
	public class PCI3120
	{
		// Event handlers
        public delegate void AnalogInputEventHandler(object source, AnalogInputEventArgs args);

		/// <summary>
		/// Raised for mask bit 0x8.
		/// </summary>
		public event AnalogInputEventHandler AnalogInputEventReceived;

        public delegate void EndOfSequenceEventHandler(object source, EndOfSequenceEventArgs args);

		/// <summary>
		/// Raised for mask bit 0x1 after Args has been filled.
		/// </summary>
		public event EndOfSequenceEventHandler EndOfSequenceEventReceived;

        public delegate void PldFifoOverflowEventHandler(object source);

		/// <summary>
		/// Raised for mask bit 0x4, which takes priority over every other bit.
		/// </summary>
		public event PldFifoOverflowEventHandler PldFifoOverflowEventReceived;

        public delegate void TimerWatchdogEventHandler(object source, TimerWatchdogEventArgs args);

		/// <summary>
		/// Raised for mask bit 0x10 or 0x20.
		/// </summary>
		public event TimerWatchdogEventHandler TimerWatchdogEventReceived;

        // used to defines the total number of PCI-3120 boards
        private static int boardCount;

        // Attributes
        private int index;
        /// <summary>
        /// Stays IntPtr.Zero until OpenBoard assigns the driver handle; every wrapper method passes
        /// this value to the driver.
        /// </summary>
        private IntPtr handle;
        /// <summary>
        /// These three args objects are allocated once per board and refilled on each interrupt
        /// instead of being reallocated.
        /// </summary>
        private TimerWatchdogEventArgs timerWatchdogEventArgs;
        private AnalogInputEventArgs analogInputEventArgs;
        private EndOfSequenceEventArgs endOfSequenceEventArgs;

        // delegate used for callback
        private DllImport.InterruptFunctionEventHandler interruptFunctionHandler;

        // This function is executed once. Allow to retrieve the total number of PCI3120 boards.
        static PCI3120()
        {
            // Runs once, before the first use of the type. If the exception below is thrown, the
            // runtime rethrows it as a TypeInitializationException on every later access to
            // PCI3120.
            boardCount = GetBoardNumber();
            if (boardCount == -1)
	    {
		    // throw an exception if the number of boards could not be retrieved
		    throw new Exception("PCI3120-GetBoardNumber error:" + boardCount.ToString());
	    } 
        }

        // constructor
        private PCI3120()
        {
            // -1 and IntPtr.Zero mark a board that has not been opened; OpenBoard overwrites both
            // on success.
            index = -1;
            handle = IntPtr.Zero;
            timerWatchdogEventArgs = new TimerWatchdogEventArgs();
            analogInputEventArgs = new AnalogInputEventArgs();
            endOfSequenceEventArgs = new EndOfSequenceEventArgs();
            // Bound to this instance and kept in a field, so the same delegate object reaches the
            // driver through SetBoardIntRoutine and stays alive as long as the board object does.
            interruptFunctionHandler = new DllImport.InterruptFunctionEventHandler(InterruptFunction);
            System.GC.KeepAlive(interruptFunctionHandler);
        }

        // destructor
        ~PCI3120()
        {
            // Runs on the finalizer thread once the object is collected and closes whatever handle
            // the object holds.
            DllImport.i_PCI3120_CloseBoard(this.handle);
            index = -1;
            this.handle = IntPtr.Zero;
        }

        // Constructors
        public static PCI3120 OpenBoard(int index)
        {
            IntPtr newHandle = IntPtr.Zero;
            int errCode;

            // Board indexes are zero-based, so index == boardCount is refused too.
            if ((index < 0) || (index >= boardCount))
            {
                // index given as parameter not valid
                Console.WriteLine("index not valid");
                // Failure is reported by a console message and a null return, not an exception.
                // With boardCount 2, indexes 0 and 1 pass, while 2 and -1 return null.
                return null;
            }

            // Open board via index
            errCode = DllImport.i_PCI3120_OpenBoardViaIndex((byte)index, ref newHandle);

            // The (byte) cast above cannot truncate. boardCount came from a byte, so any index
            // that passed the range check is at most 254.
            if (errCode != 0)
            {
                Console.WriteLine("i_PCI3120_OpenBoardViaIndex failed");
                return null;
            }
            else
            {
            	// The board object is built only after a successful open. The handle and index are
            	// set here because the private constructor sets only the not-opened defaults.
            	PCI3120 board = new PCI3120();
            	board.index = index;
            	board.handle = newHandle;
                return board;
            }
        }

        // used to retrieve the number of PCI-3120 boards
        // returns -1 if the driver call fails
        public static int GetBoardNumber()
        {
            byte boardNumber = 0;
            int errCode;

            errCode = DllImport.i_PCI3120_GetNumberOfBoards(ref boardNumber);
            if (errCode != 0)
            {
                // -1 keeps a driver failure apart from zero boards. The static constructor throws
                // only on -1, so with zero boards the type loads but every OpenBoard call returns
                // null.
                return -1;
            }

            return boardNumber;
        }

        // This event is raised on overflow on PLD emplacement
        protected virtual void OnPldFifoOverflowEventReceived()
        {
            // Copying the event to a local first means a handler removed between the null check
            // and the call cannot cause a NullReferenceException.
            PldFifoOverflowEventHandler handler = PldFifoOverflowEventReceived;
            if (handler != null)
                handler(this);
        }

        // Stock the value of each interruption
        private void InterruptFunction(IntPtr handle, byte overflow, byte mask, IntPtr args, UInt32 argsSize)
        {
            // The else-if chain raises at most one event per callback, in priority order 0x4, 0x8,
            // 0x1, then 0x10 or 0x20. Mask 0x09 raises only the analog input event, and a mask
            // with none of these bits raises nothing. The handle parameter hides the field and is
            // not read.
            if ((mask & 0x4) == 0x4)
            {
                this.OnPldFifoOverflowEventReceived();
            }
            else if ((mask & 0x8) == 0x8)
            {

                // The shared args object is overwritten before the event is raised.
                this.analogInputEventArgs.InterruptMask = mask;
                this.analogInputEventArgs.FifoOverflow = overflow;
                this.analogInputEventArgs.ArgsSize = argsSize;
                this.OnAnalogInputEventReceived(this.analogInputEventArgs);
            }
            else if ((mask & 0x1) == 0x1)
            {
                int i;
                // Each value is two bytes, so argsSize 3 needs a 6-byte buffer.
                byte[] tab = new byte[(int)argsSize * 2];

                this.endOfSequenceEventArgs.InterruptMask = mask;
                this.endOfSequenceEventArgs.FifoOverflow = overflow;
                this.endOfSequenceEventArgs.ArgsSize = argsSize;
                // Copies the raw bytes out of native memory first, so the conversion loop below
                // reads only the managed buffer.
                System.Runtime.InteropServices.Marshal.Copy(args, tab, 0, (int)argsSize * 2);
                for(i = 0; i < argsSize; i++)
                {
                    // BitConverter uses the machine's byte order. On a little-endian machine,
                    // bytes 0x34 then 0x12 give 0x1234.
                    this.endOfSequenceEventArgs.Args[i] = BitConverter.ToUInt16(tab, i * 2);
                }
                this.OnEndOfSequenceEventReceived(this.endOfSequenceEventArgs);
            }
            else if (((mask & 0x10) == 0x10) || ((mask & 0x20) == 0x20))
            {
                // ArgsSize is not set and the args pointer is not read for timer/watchdog
                // interrupts.
                this.timerWatchdogEventArgs.InterruptMask = mask;
                this.timerWatchdogEventArgs.FifoOverflow = overflow;
                this.OnTimerWatchdogEventReceived(this.timerWatchdogEventArgs);
            }
        }

        // set the PLD interrupt rotine
        public int SetBoardIntRoutine()
        {
            // Passes the stored delegate so the driver calls InterruptFunction on this instance.
            // The Int16 status is returned unchecked.
            return DllImport.i_PCI3120_SetBoardIntRoutine(this.handle, this.interruptFunctionHandler);
        }

        // reset the PLD interrupt rotine
        public int ResetBoardIntRoutine()
        {
            // Unregisters the routine, so the driver no longer calls InterruptFunction.
            return DllImport.i_PCI3120_ResetBoardIntRoutine(this.handle);
        }

        protected virtual void OnAnalogInputEventReceived(AnalogInputEventArgs eventArgs)
        {
            // Uses the same copy-then-invoke pattern as the overflow event.
            AnalogInputEventHandler handler = AnalogInputEventReceived;
            if (handler != null)
                handler(this, eventArgs);
        }

        protected virtual void OnEndOfSequenceEventReceived(EndOfSequenceEventArgs eventArgs)
        {
            EndOfSequenceEventHandler handler = EndOfSequenceEventReceived;
            if (handler != null)
                handler(this, eventArgs);
        }

        // set the analog input mode
        public int SetAnalogInputMode(byte inputMode)
        {
            return DllImport.i_PCI3120_SetAnalogInputMode(this.handle, inputMode);
        }

        // get the analog input mode status
        public int GetAnalogInputMode(ref byte inputMode)
        {
            return DllImport.i_PCI3120_GetAnalogInputMode(this.handle, ref inputMode);
        }

        // initialize and start the A/D conversion
        public int InitAndStartAnalogInputSequence(uint sequenceCount,
            uint sequenceBeforeInterrupt, byte channelCount, byte[] channelArray, byte[] gainArray, 
            byte[] polarityArray, short convertingTime, byte delayMode, uint delayTime, byte extTriggerMode)
        {
            // convertingTime is a short here, while ReadMoreAnalogInputs takes an unsigned 16-bit
            // value; both go to the driver unchanged.
            return DllImport.i_PCI3120_InitAndStartAnalogInputSequence(this.handle, sequenceCount,
                sequenceBeforeInterrupt,  channelCount,  channelArray, gainArray, polarityArray, 
                convertingTime, delayMode, delayTime, extTriggerMode);
        }

        // Stop acquisition
        public int StopAnalogAcquisition()
        {
            return DllImport.i_PCI3120_StopAnalogAcquisition(this.handle);
        }

        // read the data in the buffer
        public int ReadSequenceData(uint size, ushort[] data)
        {
            // Returns the driver's 32-bit result directly, unlike the other wrappers, which widen
            // an Int16 status.
            return DllImport.l_PCI3120_ReadSequenceData(this.handle,  size, data);
        }

        // read several analog input channels
        public int ReadMoreAnalogInputs(byte channelCount, byte[] channelArray, byte[] gainArray,
                     byte[] polarityArray, ushort convertingTime, byte interruptFlag, ushort[] value)
        {
            // value is filled by the driver through the pinned array.
            return DllImport.i_PCI3120_ReadMoreAnalogInputs(this.handle, channelCount, channelArray,  gainArray,
                      polarityArray, convertingTime, interruptFlag, value);
        }

        // write one analog output channel
        public int Write1AnalogOutput(byte channelIndex, byte polarity, ushort value)
	    {
            return DllImport.i_PCI3120_Write1AnalogOutput(this.handle, channelIndex, polarity, value);
	    }

        // write several analog output channels
        public int WriteMoreAnalogOutputs(byte channelNbr, byte[] channelArray, byte[] polarityArray, ushort[] value)
        {
            // channelNbr is forwarded as the driver's count argument next to the three arrays.
            return DllImport.i_PCI3120_WriteMoreAnalogOutputs(this.handle, channelNbr, channelArray, polarityArray, value);
        }

        // Read 4-bits digital inputs
        public int Read4DigitalInputs(ref byte inputValues)
        {
            // inputValues is passed by reference, so the caller's variable receives the four input
            // bits.
            return DllImport.i_PCI3120_Read4DigitalInputs(this.handle, ref inputValues);
        }

        // Set the digital output memory on
        public int SetDigitalOutputMemoryOn()
        {
            return DllImport.i_PCI3120_SetDigitalOutputMemoryOn(this.handle);
        }

        // Set the digital output memory off
        public int SetDigitalOutputMemoryOff()
        {
            return DllImport.i_PCI3120_SetDigitalOutputMemoryOff(this.handle);
        }

        // Set 4-bits digital output on
        public int Set4DigitalOutputsOn(byte value)
        {
            // The parameter named value is passed as the driver's channelIndex argument.
            return DllImport.i_PCI3120_Set4DigitalOutputsOn(this.handle, value);
        }

        // Set 4-bits digital output off
        public int Set4DigitalOutputsOff(byte value)
        {
            // The parameter named value is passed as the driver's channelIndex argument, as in
            // Set4DigitalOutputsOn.
            return DllImport.i_PCI3120_Set4DigitalOutputsOff(this.handle, value);
        }

        // Get 4-bits digital output value
        public int Get4DigitalOutputsStatus(ref byte outputStatus)
        {
            return DllImport.i_PCI3120_Get4DigitalOutputsStatus(this.handle, ref outputStatus);
        }

        protected virtual void OnTimerWatchdogEventReceived(TimerWatchdogEventArgs eventArgs)
        {
            // Same copy-then-invoke pattern; handlers receive the shared timer/watchdog args
            // object.
            TimerWatchdogEventHandler handler = TimerWatchdogEventReceived;
            if (handler != null)
                handler(this, eventArgs);
        }

        // initialize and start the timer/watchdog operation
        public int InitAndStartTimerWatchdog(byte timerMode, uint delayValue, byte interruptFlag)
	    {
            // interruptFlag is forwarded to the driver, and timer/watchdog interrupts reach
            // InterruptFunction only after SetBoardIntRoutine has registered the callback.
            return DllImport.i_PCI3120_InitAndStartTimerWatchdog(this.handle, 
                                      timerMode, delayValue, interruptFlag);
	    }

        // Stop the timer/watchdog 
        public int StopTimerWatchdog()
	    {
            return DllImport.i_PCI3120_StopTimerWatchdog(this.handle);
	    }

        // read watchdog status
        public int ReadWatchdogStatus(ref byte outputStatus)
	    {
            // outputStatus receives the watchdog status by reference.
            return DllImport.i_PCI3120_ReadWatchdogStatus(this.handle, ref outputStatus);
	    }

        // Read timer value
        public int ReadTimerValue(ref uint value)
	    {
    		// value is passed by reference and receives the timer reading.
    		return DllImport.i_PCI3120_ReadTimerValue(this.handle, ref value);
	    }

        // Write new value to timer
        public int WriteTimerValue(uint value)
	    {
    		// The new timer value is passed by value, and the driver's status is returned as is.
    		return DllImport.i_PCI3120_WriteTimerValue(this.handle, value);
	    }
    }
}
