/*
 * Measures elapsed time with the Windows high-resolution performance counter via P/Invoke. Start
 * and Stop each store a raw counter reading, and Duration divides their difference by the counter
 * frequency read once in the constructor.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace EVDANO
{
	/// <summary>
	/// This class simulate the use of the HPTimer functions contained in kernel32.dll
	/// </summary>
	/// <example>
	/// HiPerfTimer pt = new HiPerfTimer();
	/// pt.Start(); 
	///	swap(a, b); 
	///	pt.Stop(); 
	///	Console.WriteLine("{0: F5} usecs", pt.Duration); 
	///	</example>

	public class HiPerfTimer
	{
		private long startTime, stopTime;
		private long freq;

		// Constructor
		public HiPerfTimer()
		{       
            startTime = 0;
            stopTime  = 0;
			
            freq = 0;

			// Construction fails with a Win32Exception when the frequency cannot be read, so an
			// instance always has a queried frequency.
			if (QueryPerformanceFrequency(out freq) == false)
			{
				// throw exception if failed
				throw new Win32Exception();
			}
		}

		/// <summary>
		/// starts the performance measure 
		/// </summary>
		public long Start()
		{
			QueryPerformanceCounter(out startTime);
			return startTime;
		}
		
		/// <summary>
		/// stops the performance measure 
		/// </summary>
		public long Stop()
		{
			QueryPerformanceCounter(out stopTime);
			return stopTime;
		}

		/// <summary>
		/// gets the complete runtime between start and stop
		/// </summary>
		public double Duration
		{
			get 
			{
				// Result in seconds; for example, 3,000,000 counts at 10,000,000 per second give
				// 0.3. Before Start and Stop have both run, one of the readings is still 0.
				return (double) ( stopTime - startTime) / (double) freq;
			}
		}

		public long Frequency
		{
			get
			{
				// Reads the frequency again and overwrites the stored value.
				QueryPerformanceFrequency(out freq);
				return freq;
			}
		}

		// provide access to QueryPerformanceCounter() on kernel32.dll

		[DllImport("Kernel32.dll")]
		private static extern bool QueryPerformanceCounter(
			out long lpPerformanceCount);

		// provide access to QueryPerformanceFrequency() on kernel32.dll
		[DllImport("Kernel32.dll")]
		private static extern bool QueryPerformanceFrequency(
			out long lpFrequency);
	}
}
