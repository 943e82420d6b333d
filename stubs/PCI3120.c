// Stand-in for the PCI3120 board's driver (PCI3120.dll): the board is a device that can't be had
// here. It models one board in memory, wired for testing: the 4 digital inputs read the 4 digital
// outputs, and analog input n reads the last value written to analog output n. Every answer is
// computed from the calls; on a machine with the real board, the real driver is used instead.
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <time.h>
#include <unistd.h>

#define REFUSED -1
#define MAX_HANDLES 256
#define FIFO_SIZE 1024

typedef void (*interrupt_function)(void *handle, uint8_t overflow, uint8_t mask, uint16_t *args, uint32_t argsSize);

// One open handle of the board; id 0 marks a free slot.
struct handle_slot
{
    uintptr_t id;
    interrupt_function routine;
};

static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static struct handle_slot handles[MAX_HANDLES];
static uintptr_t lastId;

// The board's state, shared by all its handles.
static uint8_t inputMode;
static uint16_t analogOutputs[8];
static uint8_t digitalOutputs;
static uint8_t outputMemory;
static uint16_t fifo[FIFO_SIZE];
static uint32_t fifoStart, fifoCount;

// The timer/watchdog: owner is the handle that started it, 0 when it is stopped.
static struct handle_slot *timerOwner;
static uint8_t timerMode, timerInterrupt, watchdogStatus, timerThreadRunning;
static uint32_t timerDelay;
static long long timerDeadline;

static long long now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (long long)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

static struct handle_slot *find_handle(void *handle)
{
    int i;
    for (i = 0; handle != NULL && i < MAX_HANDLES; i++)
        if (handles[i].id == (uintptr_t)handle)
            return &handles[i];
    return NULL;
}

// Called with the lock held, so no interrupt can reach a handle that is being closed.
static void raise_interrupt(struct handle_slot *h, uint8_t overflow, uint8_t mask, uint16_t *args, uint32_t argsSize)
{
    if (h->routine != NULL)
        h->routine((void *)h->id, overflow, mask, args, argsSize);
}

// Takes the lock and the handle's slot, or returns REFUSED for an unknown handle.
#define ENTER(handle) \
    struct handle_slot *h; \
    pthread_mutex_lock(&lock); \
    h = find_handle(handle); \
    if (h == NULL) { pthread_mutex_unlock(&lock); return REFUSED; }
#define LEAVE(result) do { pthread_mutex_unlock(&lock); return (result); } while (0)

static int channels_refused(uint8_t channelCount, uint8_t *channelArray)
{
    int i;
    if (channelCount == 0 || channelCount > 16)
        return 1;
    for (i = 0; i < channelCount; i++)
        if (channelArray[i] > 15)
            return 1;
    return 0;
}

static uint16_t read_analog_input(uint8_t channel)
{
    return channel < 8 ? analogOutputs[channel] : 0;
}

int16_t i_PCI3120_GetNumberOfBoards(uint8_t *boardNumber)
{
    *boardNumber = 1;
    return 0;
}

int16_t i_PCI3120_OpenBoardViaIndex(uint8_t index, void **deviceHandle)
{
    int i;
    if (index != 0)
        return REFUSED;
    pthread_mutex_lock(&lock);
    for (i = 0; i < MAX_HANDLES; i++)
        if (handles[i].id == 0)
        {
            handles[i].id = ++lastId;
            handles[i].routine = NULL;
            *deviceHandle = (void *)handles[i].id;
            LEAVE(0);
        }
    LEAVE(REFUSED);
}

int16_t i_PCI3120_CloseBoard(void *deviceHandle)
{
    ENTER(deviceHandle);
    if (timerOwner == h)
        timerOwner = NULL;
    h->id = 0;
    h->routine = NULL;
    LEAVE(0);
}

int16_t i_PCI3120_SetBoardIntRoutine(void *deviceHandle, interrupt_function interruptFunction)
{
    ENTER(deviceHandle);
    h->routine = interruptFunction;
    LEAVE(0);
}

int16_t i_PCI3120_ResetBoardIntRoutine(void *deviceHandle)
{
    ENTER(deviceHandle);
    h->routine = NULL;
    LEAVE(0);
}

int16_t i_PCI3120_GetBoardInformation(uint8_t index, uint32_t identifierStringSize, char *identifier,
    uint32_t *uiNumber, uint32_t *deviceNumber, uint32_t *busNumber, uint32_t *baseAddress0,
    uint32_t *baseAddress1, uint32_t *baseAddress2, uint32_t *FW_Version, uint8_t *interrupt)
{
    if (index != 0)
        return REFUSED;
    if (identifierStringSize > 0)
        snprintf(identifier, identifierStringSize, "PCI3120 stand-in");
    *uiNumber = index;
    *deviceNumber = 0x3120;
    *busNumber = 0;
    *baseAddress0 = 0;
    *baseAddress1 = 0;
    *baseAddress2 = 0;
    *FW_Version = 0;
    *interrupt = 0;
    return 0;
}

int16_t i_PCI3120_SetAnalogInputMode(void *deviceHandle, uint8_t mode)
{
    ENTER(deviceHandle);
    inputMode = mode;
    LEAVE(0);
}

int16_t i_PCI3120_GetAnalogInputMode(void *deviceHandle, uint8_t *mode)
{
    ENTER(deviceHandle);
    *mode = inputMode;
    LEAVE(0);
}

// Converts every sequence at once into the FIFO; gain, polarity, timing and trigger are ignored.
int16_t i_PCI3120_InitAndStartAnalogInputSequence(void *deviceHandle, uint32_t sequenceCount,
    uint32_t sequenceBeforeInterrupt, uint8_t channelCount, uint8_t *channelArray, uint8_t *gainArray,
    uint8_t *polarityArray, int16_t convertingTime, uint8_t delayMode, uint32_t delayTime, uint8_t extTriggerMode)
{
    uint16_t values[16];
    uint32_t s;
    int i;
    ENTER(deviceHandle);
    if (sequenceCount == 0 || channels_refused(channelCount, channelArray))
        LEAVE(REFUSED);
    for (s = 1; s <= sequenceCount; s++)
    {
        for (i = 0; i < channelCount; i++)
        {
            if (fifoCount == FIFO_SIZE)
            {
                raise_interrupt(h, 1, 0x4, NULL, 0);
                LEAVE(0);
            }
            values[i] = read_analog_input(channelArray[i]);
            fifo[(fifoStart + fifoCount++) % FIFO_SIZE] = values[i];
        }
        if (sequenceBeforeInterrupt > 0 && s % sequenceBeforeInterrupt == 0)
            raise_interrupt(h, 0, 0x1, values, channelCount);
    }
    LEAVE(0);
}

int16_t i_PCI3120_StopAnalogAcquisition(void *deviceHandle)
{
    ENTER(deviceHandle);
    fifoStart = 0;
    fifoCount = 0;
    LEAVE(0);
}

int32_t l_PCI3120_ReadSequenceData(void *deviceHandle, uint32_t size, uint16_t *data)
{
    int32_t taken = 0;
    ENTER(deviceHandle);
    for (; size > 0 && fifoCount > 0; size--, fifoCount--)
    {
        data[taken++] = fifo[fifoStart];
        fifoStart = (fifoStart + 1) % FIFO_SIZE;
    }
    LEAVE(taken);
}

int16_t i_PCI3120_ReadMoreAnalogInputs(void *deviceHandle, uint8_t channelCount, uint8_t *channelArray,
    uint8_t *gainArray, uint8_t *polarityArray, uint16_t convertingTime, uint8_t interruptFlag, uint16_t *value)
{
    int i;
    ENTER(deviceHandle);
    if (channels_refused(channelCount, channelArray))
        LEAVE(REFUSED);
    for (i = 0; i < channelCount; i++)
        value[i] = read_analog_input(channelArray[i]);
    if (interruptFlag)
        raise_interrupt(h, 0, 0x8, value, channelCount);
    LEAVE(0);
}

int16_t i_PCI3120_Write1AnalogOutput(void *deviceHandle, uint8_t channelIndex, uint8_t polarity, uint16_t value)
{
    ENTER(deviceHandle);
    if (channelIndex > 7)
        LEAVE(REFUSED);
    analogOutputs[channelIndex] = value;
    LEAVE(0);
}

int16_t i_PCI3120_WriteMoreAnalogOutputs(void *deviceHandle, uint8_t channelNbr, uint8_t *channelArray,
    uint8_t *polarityArray, uint16_t *value)
{
    int i;
    ENTER(deviceHandle);
    for (i = 0; i < channelNbr; i++)
        if (channelArray[i] > 7)
            LEAVE(REFUSED);
    for (i = 0; i < channelNbr; i++)
        analogOutputs[channelArray[i]] = value[i];
    LEAVE(0);
}

int16_t i_PCI3120_Read4DigitalInputs(void *deviceHandle, uint8_t *value)
{
    ENTER(deviceHandle);
    *value = digitalOutputs;
    LEAVE(0);
}

int16_t i_PCI3120_SetDigitalOutputMemoryOn(void *deviceHandle)
{
    ENTER(deviceHandle);
    outputMemory = 1;
    LEAVE(0);
}

int16_t i_PCI3120_SetDigitalOutputMemoryOff(void *deviceHandle)
{
    ENTER(deviceHandle);
    outputMemory = 0;
    LEAVE(0);
}

int16_t i_PCI3120_Set4DigitalOutputsOff(void *deviceHandle, uint8_t value)
{
    ENTER(deviceHandle);
    if (value > 0xF)
        LEAVE(REFUSED);
    digitalOutputs &= ~value;
    LEAVE(0);
}

int16_t i_PCI3120_Set4DigitalOutputsOn(void *deviceHandle, uint8_t value)
{
    ENTER(deviceHandle);
    if (value > 0xF)
        LEAVE(REFUSED);
    digitalOutputs = outputMemory ? (digitalOutputs | value) : value;
    LEAVE(0);
}

int16_t i_PCI3120_Get4DigitalOutputsStatus(void *deviceHandle, uint8_t *outputStatus)
{
    ENTER(deviceHandle);
    *outputStatus = digitalOutputs;
    LEAVE(0);
}

// Runs while the timer/watchdog runs, and raises its interrupts from this thread.
static void *timer_thread(void *unused)
{
    pthread_mutex_lock(&lock);
    while (timerOwner != NULL)
    {
        if (now_ms() >= timerDeadline)
        {
            struct handle_slot *owner = timerOwner;
            if (timerMode == 0)
                timerDeadline += timerDelay;
            else
            {
                watchdogStatus = 1;
                timerOwner = NULL;
            }
            if (timerInterrupt)
                raise_interrupt(owner, 0, timerMode == 0 ? 0x10 : 0x20, NULL, 0);
        }
        pthread_mutex_unlock(&lock);
        usleep(1000);
        pthread_mutex_lock(&lock);
    }
    timerThreadRunning = 0;
    pthread_mutex_unlock(&lock);
    return NULL;
}

// In the stand-in, delayValue counts milliseconds.
int16_t i_PCI3120_InitAndStartTimerWatchdog(void *deviceHandle, uint8_t mode, uint32_t delayValue, uint8_t interruptFlag)
{
    pthread_t thread;
    ENTER(deviceHandle);
    if (mode > 1)
        LEAVE(REFUSED);
    timerOwner = h;
    timerMode = mode;
    timerDelay = delayValue;
    timerInterrupt = interruptFlag;
    timerDeadline = now_ms() + delayValue;
    watchdogStatus = 0;
    if (!timerThreadRunning)
    {
        pthread_create(&thread, NULL, timer_thread, NULL);
        pthread_detach(thread);
        timerThreadRunning = 1;
    }
    LEAVE(0);
}

int16_t i_PCI3120_StopTimerWatchdog(void *deviceHandle)
{
    ENTER(deviceHandle);
    timerOwner = NULL;
    LEAVE(0);
}

int16_t i_PCI3120_ReadWatchdogStatus(void *deviceHandle, uint8_t *outputStatus)
{
    ENTER(deviceHandle);
    *outputStatus = watchdogStatus;
    LEAVE(0);
}

int16_t i_PCI3120_ReadTimerValue(void *deviceHandle, uint32_t *value)
{
    long long left;
    ENTER(deviceHandle);
    left = timerDeadline - now_ms();
    *value = (timerOwner != NULL && left > 0) ? (uint32_t)left : 0;
    LEAVE(0);
}

// Reloads the timer/watchdog: it runs out value ms from now.
int16_t i_PCI3120_WriteTimerValue(void *deviceHandle, uint32_t value)
{
    ENTER(deviceHandle);
    timerDelay = value;
    timerDeadline = now_ms() + value;
    LEAVE(0);
}
