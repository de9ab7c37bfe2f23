/*
 * Flushes the log from a background thread about every three seconds. When a flush fails, it shows
 * a message and shuts the application down. Stop ends that thread and waits for it, then does a
 * last flush.
 */
using DriverDownloader.utils;
using System;
using System.Threading;

namespace DriverDownloader
{
	public static class TaskLog
	{
		static string sgTaskGuid = Guid.NewGuid().ToString();
		static DateTime sgLastCheckTime = new DateTime(1970, 1, 1);

		const int WAITTING_MILLISECONDS = 200;
		const int MAX_WAITTING_MILLISECONDS = 3000;
		const int CHECK_ROUNDS = 15;
		/// <summary>
		/// The loop stamps sgLastCheckTime every 200 ms and resets it to 1970 on exit, so this is
		/// true while the thread runs and false once it ends.
		/// </summary>
		static bool SgIsRunning
		{
			get
			{
				return (DateTime.Now.Subtract(sgLastCheckTime).TotalMilliseconds < MAX_WAITTING_MILLISECONDS);
			}
		}

		public static void Start()
		{
			LogUtil.Info($"start log recording");

			// The thread keeps the guid of its own Start, however late it begins.
			string taskGuid = sgTaskGuid = Guid.NewGuid().ToString();
			sgLastCheckTime = DateTime.Now;
			new Thread(() =>
			{
				while (taskGuid == sgTaskGuid)
				{
					Thread.Sleep(50);
					string errMsg;
					if (!LogUtil.Flush(out errMsg))
					{
						UIUtil.ShowNoWarpTipsFormCenterScreen(Resources.Strings.WriteLogFail);
						// Shutdown belongs to the UI thread; this logger ends here.
						System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => System.Windows.Application.Current.Shutdown()));
						break;
					}

					for (int i = 0; i < CHECK_ROUNDS; ++i)
					{
						Thread.Sleep(WAITTING_MILLISECONDS);
						if (taskGuid != sgTaskGuid)
						{
							break;
						}
						sgLastCheckTime = DateTime.Now;
					}
				}
				sgLastCheckTime = new DateTime(1970, 1, 1);
			}) 
			{ IsBackground = true }.Start();
		}

		public static void Stop()
		{
			// A new guid ends the loop at its next 200 ms check.
			sgTaskGuid = Guid.NewGuid().ToString();
			while (SgIsRunning)
			{
				Thread.Sleep(WAITTING_MILLISECONDS);
			}
			string errMsg;
			if (!LogUtil.Flush(out errMsg))
			{
				UIUtil.ShowNoWarpTipsFormCenterScreen(Resources.Strings.WriteLogFail);
			}
		}
	}
}
