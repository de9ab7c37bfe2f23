/*
 * Runs one driver download task on a background thread. The task gathers driver entries from the
 * reptile types, then downloads each package with retries and an optional backup address, and
 * checks its SHA-256. It then extracts the package's executable, writes a hardware-id XML list,
 * and zips the temp root into the output folder. Stop moves the static status from Running to
 * Stoping, and each step polls StopDownload and returns false, so the worker unwinds through its
 * finally block. DriverTip holds the progress counters the window reads.
 */
using DriverDownloader.utils;
using DriverDownloader.Resources;
using System;
using System.IO;
using System.Windows;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using System.IO.Compression;
using System.Xml;
using DriverDownloader.Config;

namespace DriverDownloader
{
	/// <summary>
	/// Progress counters for one run, in the same units as DriverInformation.gSize; the mutators
	/// and Copy hold gLocker so a snapshot never mixes fields from two updates.
	/// </summary>
	public class DriverTip
	{
		public int gTotalCount=0;
		public double gTotalRemainSize=0;
		double gTotalRemainSizeTemp=0;
		public double gTotalSize=0;
		public int gCurIdx=0;
		public double gCurTotalSize=0;
		public double gCurSaveSize=0;

		/// <summary>
		/// Starts progress for driver idx and saves the remaining total so that ResetCurrent can
		/// undo a failed attempt.
		/// </summary>
		public void InitCurrent(int idx, double totalSize, string tip)
		{
			lock (gLocker)
			{
				gTotalRemainSizeTemp = gTotalRemainSize;

				gCurIdx = idx;
				gCurTotalSize = totalSize;

				gCurTip = tip;
				gCurSaveSize = 0;

				gLastRefreshTime = DateTime.Now;
			}
		}

		/// <summary>
		/// Restores the total saved by InitCurrent and zeros the current count. Example: remain is
		/// 100 when a driver of 40 begins, and an attempt reads 25 (remain 75, current 25); this
		/// call brings remain back to 100 and current to 0.
		/// </summary>
		public void ResetCurrent(string tip)
		{
			lock (gLocker)
			{
				gTotalRemainSize = gTotalRemainSizeTemp;
				gCurTip = tip;
				gCurSaveSize = 0;
				gLastRefreshTime = DateTime.Now;
			}
		}

		/// <summary>
		/// Zero or negative reads only touch the timestamp, so the counters never move backward
		/// here.
		/// </summary>
		public void Refresh(double readSize)
		{
			lock (gLocker)
			{
				if (readSize > 0)
				{
					gTotalRemainSize -= readSize;
					gCurSaveSize += readSize;
				}
				gLastRefreshTime = DateTime.Now;
			}
		}

		/// <summary>
		/// Snapshot for a reader on another thread, taken under the lock so all its fields belong
		/// to one moment.
		/// </summary>
		public DriverTip Copy()
		{
			lock (gLocker)
			{
				return new DriverTip()
				{
					gLastRefreshTime = gLastRefreshTime,

					gTotalCount = gTotalCount,
					gTotalRemainSize = gTotalRemainSize,

					gCurIdx = gCurIdx,
					gCurTotalSize = gCurTotalSize,

					gCurTip = gCurTip,
					gCurSaveSize = gCurSaveSize,

					gTotalSize = gTotalSize,
				};
			}
		}

		private readonly object gLocker = new object();
		public string gCurTip = "";
		public DateTime gLastRefreshTime = DateTime.Now;
	}

	public static class TaskDownload
	{
		/// <summary>
		/// Idle becomes Running in Start, Running becomes Stoping in Stop, and any state becomes
		/// Idle when the worker ends.
		/// </summary>
		static ETaskStatus gTaskStatus = ETaskStatus.Idle;
		static DownloadWindow gView;
		// Stop's check and change, and the worker's return to Idle, are one step each.
		static readonly object gLocker = new object();

		/// <summary>
		/// Blocks the caller, polling every 100 ms, until any earlier task is Idle. It shows the
		/// window before the thread starts, so the worker finds gView set.
		/// </summary>
		public static void Start(DownloadCompletedDelegate completed, Window owner)
		{
			while (gTaskStatus != ETaskStatus.Idle)
			{
				LogUtil.Info("waiting for stop");
				Thread.Sleep(100);
			}

			gTaskStatus = ETaskStatus.Running;
			gView = DownloadWindow.ShowInstance(owner);
			new Thread(() =>
			{
				bool succeed = false;
				try
				{
					if (StopDownload())
					{
						return;
					}

					// Null means a stop or an error already shown to the user, so no further
					// message is given.
					List<DriverInformation> driverInfosTemp = GetDriverInfos(gView);
					if (driverInfosTemp == null)
					{
						return;
					}
					if (driverInfosTemp.Count == 0)
					{
						LogUtil.Info("no driver to download");
						UIUtil.ShowNoWarpTipsFromOwnerCenter(Strings.NoNeedDownloading, owner);
						return;
					}
					LogUtil.Info(string.Format("completed to load drivers: {0}", driverInfosTemp.Count));

					if (StopDownload())
					{
						return;
					}
					// Any exception while summing sizes or starting the view refresh is reported
					// as an oversize package and ends the task.
					try
					{
						if (StopDownload())
						{
							return;
						}
						double totalSize = driverInfosTemp.Sum(v => v.gSize);
						DriverTip driverTip = new DriverTip()
						{
							gTotalRemainSize = totalSize,
							gTotalSize = totalSize,
							gTotalCount = driverInfosTemp.Count,
						};
						gView.StartRefreshView(driverTip);
					}
					catch
					{
						LogUtil.Error("drive package size exceeds the limit");
						UIUtil.ShowNoWarpTipsFromOwnerCenter(Strings.PackageSizeTooLarge, owner);
						return;
					}

					if (!Downloading(driverInfosTemp, gView))
					{
						return;
					}

					succeed = true;
				}
				finally
				{
					// This finally block runs on every path, early returns included, so completed
					// gets succeed false unless the whole pipeline finished.
					gView.CloseView();
					// This task's view: a new Start may replace gView once the status is Idle.
					DownloadWindow view = gView;
					lock (gLocker)
					{
						gTaskStatus = ETaskStatus.Idle;
					}
					// Called after the status is Idle, so a handler may call Start again without
					// waiting.
					completed?.Invoke(succeed, view);
				}
			})
			{ IsBackground = true }.Start();
		}

		/// <summary>
		/// Only a running task is flagged; the worker notices at its next StopDownload check, not
		/// at once.
		/// </summary>
		public static void Stop()
		{
			lock (gLocker)
			{
				if (gTaskStatus == ETaskStatus.Running)
				{
					gTaskStatus = ETaskStatus.Stoping;
					LogUtil.Info("cancel downloading");
				}
			}
		}

		/// <summary>
		/// Merges every reptile type's list into one list keyed by component id, so a later type in
		/// drTypes replaces an earlier entry with the same id. Null means stop or failure; an empty
		/// list means nothing to download.
		/// </summary>
		static List<DriverInformation> GetDriverInfos(Window owner)
		{
			Dictionary<int, DriverInformation> dicDrivers = new Dictionary<int, DriverInformation>();

			foreach (Type drType in ReptileUtil.drTypes)
			{
				if (StopDownload())
				{
					return null;
				}

				List<DriverInformation> drTemp = (Activator.CreateInstance(drType) as DriverReptile).GetDriverInfos();
				// A null list during a stop is a cancel, not a failure, so no error is shown.
				if (drTemp == null && StopDownload())
				{
					return null;
				}
				if (drTemp == null)
				{
					LogUtil.Error("failed to load drivers");
					UIUtil.ShowNoWarpTipsFromOwnerCenter(Strings.QueryDriverInfoFail, owner);
					return null;
				}

				if (StopDownload())
				{
					return null;
				}

				foreach (DriverInformation v in drTemp)
				{
					if (StopDownload())
					{
						return null;
					}
					dicDrivers[v.gComponentID] = v;
				}
			}

			return dicDrivers.Values.ToList();
		}

		public static bool StopDownload()
		{
			return gTaskStatus == ETaskStatus.Stoping;
		}

		/// <summary>
		/// The stages run in order because the XML list uses the executable names found during
		/// extraction.
		/// </summary>
		static bool Downloading(List<DriverInformation> driverInfoList, Window owner)
		{
			if (StopDownload())
			{
				return false;
			}

			if (!DoDownloading(driverInfoList, owner))
			{
				return false;
			}
			LogUtil.Info("completed to download all drivers");
			gView?.InitTip(0, -1, Resources.Strings.Packaging);

			if (StopDownload())
			{
				return false;
			}

			if (!GenerateHwidXml(driverInfoList))
			{
				LogUtil.Error("stop downloading: failed to generate hwid xml");
				UIUtil.ShowNoWarpTipsFromOwnerCenter(Strings.GenerateListFail, owner);
				return false;
			}

			if (StopDownload())
			{
				return false;
			}

			if (Compress())
			{
				LogUtil.Info("succeed to compress drivers");
				return true;
			}

			LogUtil.Error("stop downloading: failed to compress drivers");
			UIUtil.ShowNoWarpTipsFromOwnerCenter(Strings.PackageFail, owner);
			return false;
		}

		/// <summary>
		/// For each driver in turn the steps are up to three download attempts, then extraction,
		/// then the optional certificate check. Any failure shows a message and ends the whole run.
		/// </summary>
		static bool DoDownloading(List<DriverInformation> driverInfoList, Window owner)
		{

			for (int idx = 0; idx < driverInfoList.Count; idx++)
			{
				DriverInformation di = driverInfoList[idx];
				bool downloadDriverSucceed = false;
				for (int i = 1; i <= 3; ++i)
				{
					if (StopDownload())
					{
						return false;
					}

					// The first attempt announces driver idx+1 (1-based) with its size; retries
					// only reset the tip for the same driver.
					if (i == 1)
					{
						gView?.InitTip(idx + 1, di.gSize, Strings.Downloading + di.gAppName);
					}
					else
					{
						gView?.ResetTip(Strings.Downloading + di.gAppName);
					}

					downloadDriverSucceed = Downloading(di);
					if (downloadDriverSucceed)
					{
						break;
					}
				}
				if (!downloadDriverSucceed)
				{
					LogUtil.Error("stop downloading: failed to download " + di.gAppName);
					UIUtil.ShowNoWarpTipsFromOwnerCenter(string.Format(Strings.DownloadFail, di.gAppName), owner);
					return false;
				}

				if (StopDownload())
				{
					return false;
				}

				gView?.InitTip(idx + 1, 0, Strings.Unzipping + di.gAppName);
				if (!Uncompress(di))
				{
					LogUtil.Error("stop downloading: failed to uncompress " + di.gAppName);
					UIUtil.ShowNoWarpTipsFromOwnerCenter(string.Format(Strings.UnzipFail, di.gAppName), owner);
					return false;
				}

				if (StopDownload())
				{
					return false;
				}

				if (!CheckDigtitalSignature(di))
				{
					LogUtil.Error("stop downloading: failed to check " + di.gAppName);
					UIUtil.ShowNoWarpTipsFromOwnerCenter(string.Format(Strings.CheckFail, di.gAppName), owner);
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Both addresses write the same temp zip, named after gAppName, which Uncompress opens
		/// later. The primary file must match gSha256. After a failed download or a mismatch, the
		/// backup is tried only if gSupportBackup is set, and it must match gSha256Backup.
		/// </summary>
		static bool Downloading(DriverInformation di)
		{
			string filePath = AppConfig.sgTemp.gDirPath + "\\" + di.gAppName + ".zip";

			HttpResult hr = HttpUtil.Download(di.gUrl, filePath, RefreshTip, StopDownload);
			if (!hr.isSuccess)
			{
				LogUtil.Error($"failed to download {di.gAppName} with url: {hr.errMsg}");
			}
			else
			{
				LogUtil.Info($"succeed to download {di.gAppName} with url");
				if (ValidateUtil.VerifyFileSha256(filePath, di.gSha256))
				{
					LogUtil.Info($"succeed to check {di.gAppName} with url");
					return true;
				}
				else
				{
					LogUtil.Error($"failed to check {di.gAppName} with url");
				}
			}

			if (!di.gSupportBackup)
			{
				LogUtil.Info($"stop downloading: {di.gAppName} does not support backUrl");
				return false;
			}

			hr = HttpUtil.Download(di.gUrlBackup, filePath, RefreshTip, StopDownload);
			if (!hr.isSuccess)
			{
				LogUtil.Error($"failed to download {di.gAppName} with backUrl: {hr.errMsg}");
			}
			else
			{
				LogUtil.Info($"succeed to downlado {di.gAppName} with backUrl");
				if (ValidateUtil.VerifyFileSha256(filePath, di.gSha256Backup))
				{
					LogUtil.Info($"succeed to check {di.gAppName} with backUrl");
					return true;
				}
				else
				{
					LogUtil.Error($"failed to check {di.gAppName} with backUrl");
				}
			}

			return false;
		}

		/// <summary>
		/// Extracts the first entry ending in .exe (any case), overwriting a file of that name, and
		/// stores its name in gFilename for the certificate check and the XML. entry.Name has no
		/// folder part, so a nested exe lands flat; a failed delete of the zip is only logged.
		/// </summary>
		static bool Uncompress(DriverInformation di)
		{
			string errMsg;
			if (!IOUtil.CreateDirectory(AppConfig.sgTemp.gDriversDirPath, out errMsg))
			{
				LogUtil.Error($"failed to create driver directory: {errMsg}");
				return false;
			}

			bool found = false;
			string packagePath = AppConfig.sgTemp.gDirPath + "\\" + di.gAppName + ".zip";
			using (ZipArchive archive = ZipFile.OpenRead(packagePath))
			{
				foreach (ZipArchiveEntry entry in archive.Entries)
				{
					if (entry.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
					{
						di.gFilename = entry.Name;
						try
						{
							entry.ExtractToFile(AppConfig.sgTemp.gDriversDirPath + "\\" + di.gFilename, true);
							found = true;
							break;
						}
						catch
						{
							LogUtil.Error($"failed to uncompress the driver[{di.gFilename}] of {di.gAppName}");
							return false;
						}
					}
				}
			}
			if (found)
			{
				LogUtil.Info($"succeed to uncompress the driver[{di.gFilename}] of {di.gAppName}");
			}
			else
			{
				LogUtil.Error($"failed to find exe in {di.gAppName} package");
				return false;
			}

			if (IOUtil.DeleteFile(packagePath, out errMsg))
			{
				LogUtil.Info($"succeed to delete {di.gAppName} package");
			}
			else
			{
				LogUtil.Error($"failed to delete {di.gAppName} package: {errMsg}");
			}

			return true;
		}

		/// <summary>
		/// Drivers without the flag pass unchecked.
		/// </summary>
		static bool CheckDigtitalSignature(DriverInformation di)
		{
			if (!di.gCheckDigtitalSignature)
			{
				LogUtil.Info($"{di.gAppName} need not to check certificate");
				return true;
			}

			string errMsg;
			if (ValidateUtil.VerifyDriverCert(AppConfig.sgTemp.gDriversDirPath + "\\" + di.gFilename, out errMsg))
			{
				LogUtil.Info($"succeed to check the certificate of {di.gAppName}");
				return true;
			}
			else
			{
				LogUtil.Error($"failed to check the certificate of {di.gAppName}: {errMsg}");
				return false;
			}
		}

		/// <summary>
		/// For each configured hwid entry whose component was downloaded, it writes groupID and
		/// filename from the driver, and hwid and packagetype from the entry. Entries without a
		/// match are skipped, and several entries may share one driver.
		/// </summary>
		static bool GenerateHwidXml(List<DriverInformation> list)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.AppendChild(xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null));

			string type = AppConfig.sgCFG.GetTypeFromHwid();
			if (type.IsNullOrEmptyEx())
			{
				return false;
			}
			XmlElement systemNode = xmlDoc.CreateElement(type);

			foreach (DriverInformation info in AppConfig.sgCFG.GetDriverListFromHwid())
			{
				DriverInformation real = list.FirstOrDefault(v => v.gComponentID == info.gComponentID);
				if (real == null)
				{
					continue;
				}

				XmlElement driverNode = xmlDoc.CreateElement("driver");

				XmlElement groupIDNode = xmlDoc.CreateElement("groupID");
				groupIDNode.InnerText = real.gGroupID.ToString();
				driverNode.AppendChild(groupIDNode);

				XmlElement hwidNode = xmlDoc.CreateElement("hwid");
				hwidNode.InnerText = info.gHwid;
				driverNode.AppendChild(hwidNode);

				XmlElement packagetypeNode = xmlDoc.CreateElement("packagetype");
				packagetypeNode.InnerText = info.gPackageType;
				driverNode.AppendChild(packagetypeNode);

				XmlElement filenameNode = xmlDoc.CreateElement("filename");
				filenameNode.InnerText = real.gFilename;
				driverNode.AppendChild(filenameNode);

				systemNode.AppendChild(driverNode);
			}
			xmlDoc.AppendChild(systemNode);

			// Escaped ampersands are written back as a bare '&'.
			string xmlText = xmlDoc.OuterXml.Replace("&amp;", "&");
			string xmlPath = AppConfig.sgTemp.gConfigDirPath + "\\" + AppConfig.sgCFG.gCurHwidFileName;
			string errMsg;
			if (!IOUtil.CreatFile(xmlPath, out errMsg, true) || !IOUtil.WriteContent(xmlPath, xmlText, out errMsg, false))
			{
				LogUtil.Error($"failed to generate {AppConfig.sgCFG.gCurHwidFileName}: {errMsg}");
				return false;
			}

			LogUtil.Info($"succeed to generate {AppConfig.sgCFG.gCurHwidFileName}");
			return true;
		}

		/// <summary>
		/// Copies the installer and the machine type list into the temp tree, then zips the temp
		/// root. The zip step gets five tries one second apart, and only the last error is logged.
		/// </summary>
		static bool Compress()
		{
			string errMsg;
			if (IOUtil.CopyTo(AppConfig.sgInstallerFilePath, AppConfig.sgTemp.gRootDirPath + "\\" + AppConfig.sgInstallerFileName, out errMsg))
			{
				LogUtil.Info($"succeed to copy {AppConfig.sgInstallerFileName}");
			}
			else
			{
				LogUtil.Error($"failed to copy {AppConfig.sgInstallerFileName}");
				return false;
			}

			if (IOUtil.CopyTo(AppConfig.sgCFG.gMachineTypeListFilePath, AppConfig.sgTemp.gConfigDirPath + "\\" + AppConfig.sgCFG.gMachineTypeListFileName, out errMsg)) 
			{
				LogUtil.Info($"succeed to copy {AppConfig.sgCFG.gMachineTypeListFileName}");
			} 
			else
			{
				LogUtil.Error($"failed to copy {AppConfig.sgCFG.gMachineTypeListFileName}");
				return false;
			}

			for (int i = 0; i < 5; ++i)
			{
				if (IOUtil.Compress(AppConfig.sgTemp.gRootDirPath, AppConfig.sgConfig.gZipPath + "\\" + AppConfig.sgCFG.gCurTypeDirName + ".zip", out errMsg))
				{
					LogUtil.Info($"succeed to compress {AppConfig.sgCFG.gCurTypeDirName}.zip");
					return true;
				}
				Thread.Sleep(1000);
			}
			LogUtil.Error($"failed to compress {AppConfig.sgCFG.gCurTypeDirName}.zip: {errMsg}");
			return false;
		}

		/// <summary>
		/// Progress callback passed to HttpUtil.Download.
		/// </summary>
		static void RefreshTip(long readLength)
		{
			gView?.RefreshTip(readLength);
		}
	}
}
