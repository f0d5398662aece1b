/*
 * Measures elapsed time in seconds, using QueryPerformanceCounter on Windows and DateTime.UtcNow
 * ticks elsewhere. Start and Stop store counter readings; Duration gives the time between them,
 * and InstantCounter the time from Start to now, both minus a call overhead. The frequency and
 * overhead are static and are measured by the first instance, so all instances share them.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using ALBELOR.Sys;

/*
 * A High resolution precision timer class
 * 
 * ====================================================================================
 * Imports:
 * [System.Runtime.InteropServices] 
 * 
 * Usage:
 * SystemTimer _timer = new SystemTimer();
 * _timer.Start();
 * ........
 * ........ do your work here 
 * ........
 * _timer.Stop();
 * 
 * double wors = _timer.Duration;
 * ====================================================================================
 */
namespace ALBELOR.AV;

public class SystemTimer
{
    #region Windows Imports

    [DllImport("Kernel32.dll")]
    private static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

    [DllImport("Kernel32.dll")]
    private static extern bool QueryPerformanceFrequency(out long lpFrequency);

    #endregion

    /// <summary>
    /// Only an instance that finds the frequency still 0 reads it and times an empty Start/Stop
    /// pair as the overhead; the readings are then zeroed.
    /// </summary>
    public SystemTimer()
    {
        if(_Frequency == 0) 
        {
            _Frequency = Frequency;

            // just to get the JIT involved
            Start();
            Stop();
            _Overhead = _Stop - _Start;
        }
        _Start = (long)0;
        _Temp = (long)0;
        _Stop = (long)0;
    }
    private long _Start, _Stop;

    /// <summary>
    /// The first is counter units per second; the second is the counter units spent by a Start
    /// followed by a Stop.
    /// </summary>
    static private long _Frequency, _Overhead;

    private long _Temp;

    public void Start() 
    {
        // Gives up the rest of the current time slice before the start reading is taken.
        Thread.Sleep(0);

        if (!CoreEnvironment.IsWindows)
        {
            _Start = DateTime.UtcNow.Ticks;
        }
        else
        {
            QueryPerformanceCounter(out _Start);
        }
    }

    public void Stop() 
    {
        if (!CoreEnvironment.IsWindows)
        {
            _Stop = DateTime.UtcNow.Ticks;
        }
        else
        {
            QueryPerformanceCounter(out _Stop);
        }
    }
    /// <summary>
    /// returns the duration of the timer (in seconds)
    /// </summary>
    public double InstantCounter 
    {
        get 
        {
            if (!CoreEnvironment.IsWindows)
            {
                _Temp = DateTime.UtcNow.Ticks;
            }
            else
            {
                QueryPerformanceCounter(out _Temp);
            }

            // Divides counter units by the frequency: a raw span of 25,000,000 with a frequency of
            // 10,000,000 and no overhead gives 2.5 s.
            return ((double)(_Temp - _Start - _Overhead) / (double)_Frequency);
        }
    }

    /// <summary>
    /// Refreshes the shared static value on every read. DateTime ticks are 100 ns each, which gives
    /// the non-Windows rate of 10,000,000 per second.
    /// </summary>
    public long Frequency
    {
        get
        {
            if (!CoreEnvironment.IsWindows)
            {
                _Frequency = 10000000;
            }
            else
            {
                if (!QueryPerformanceFrequency(out _Frequency))
                {
                    // A Win32Exception built without arguments takes the last Win32 error code.
                    throw (new Win32Exception()); // Use GetLastError to determine cause
                }
            }

            return _Frequency;
        }
    }


    /// <summary>
    /// returns the duration of the timer (in seconds)
    /// </summary>
    public double Duration 
    {
        // Uses only the stored Start and Stop readings, so it changes only when one of them is
        // taken again.
        get 
        {
            return ((double)(_Stop - _Start- _Overhead) / (double) _Frequency);
        }
    }
}
