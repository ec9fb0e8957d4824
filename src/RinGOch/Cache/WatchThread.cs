/*
 * Runs one background thread that wakes once a minute to force a garbage collection, to append the
 * managed heap size and working set to memory.log, or both. Each is switched by a setting that is
 * read again on every pass. Start launches the loop, and Stop signals it and waits for it to end.
 */
using System;
using System.IO;
using System.Threading;

namespace RinGOch
{
	/// <summary>
	/// 定期的なメモリの掃除(MemoryCleansUpPeriodically)とメモリ使用量のログ(LoggingMemory)をする裏のスレッド
	/// </summary>
	public class WatchThread
	{
		const int Period = 60 * 1000;

		static Thread _thread;
		static ManualResetEvent _stop = new ManualResetEvent(false);

		public static void Start()
		{
			if (_thread != null) return;
			_stop.Reset();
			_thread = new Thread(new ThreadStart(Run));
			// As a background thread it does not keep the process alive.
			_thread.IsBackground = true;
			_thread.Start();
		}

		public static void Stop()
		{
			if (_thread == null) return;
			_stop.Set();
			_thread.Join();
			_thread = null;
		}

		static void Run()
		{
			// WaitOne returns true as soon as Stop sets the event, which ends the loop; otherwise
			// it times out after 60 s and one pass runs.
			while (!_stop.WaitOne(Period))
			{
				try
				{
					if (HttpServerSetting.MemoryCleansUpPeriodically)
						GC.Collect();
					if (HttpServerSetting.LoggingMemory)
						File.AppendAllText(Path.Combine(HttpServerSetting.LogFilePath, "memory.log"),
							DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "\t" + GC.GetTotalMemory(false) + "\t" + Environment.WorkingSet + "\r\n");
				}
				catch (Exception ex)
				{
					// A failed pass is only printed, and the loop keeps running.
					Console.WriteLine(ex.ToString());
				}
			}
		}
	}
}
