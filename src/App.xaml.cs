/*
 * Gates application startup on a set of checks and on the user accepting an agreement, whose state
 * is kept as values under one per-user registry key. Application_Startup first runs CheckVaild,
 * then GetIsAgree, which reads the key through CheckRegistryKey into RegistryKeys. It compares the
 * stored agreement version with the configured one to choose between the agreement dialog, the
 * change dialog or going straight to WaittingWindow. Accepting calls SetIsAgree to rewrite the
 * key, and SetNotAgree records a refusal. The task log runs between startup and exit.
 */
using DriverDownloader.bean;
using DriverDownloader.utils;
using DriverDownloader.window;
using Microsoft.Win32;
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

namespace DriverDownloader
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Lets the process restrict where Windows searches for DLLs it loads.
        /// </summary>
        [DllImport("Kernel32.dll")]
        private static extern int SetDefaultDllDirectories(uint DirectoryFlags);

        void Application_Startup(object sender, StartupEventArgs e)
        {
            // Called before any check runs so the DLL search restriction already applies when
            // later code loads DLLs.
            SetDefaultDllDirectories(0x00000800);
            // A failed check has already shown its own message, so startup only needs to shut down
            // here.
            if (CheckVaild() == false)
            {
                Shutdown();
                return;
            }
            // Started only after CheckVaild passes; Application_Exit stops it.
            TaskLog.Start();
            int agreeFlag = GetIsAgree();
            switch (agreeFlag)
            {
                case 0:
                    // ShowDialog returns a nullable bool, and only an explicit true counts as
                    // acceptance; false or null shuts the application down.
                    bool? openAgreeFlag = new UserAgreeWindow().ShowDialog();
                    if (openAgreeFlag == true)
                    {
                        SetIsAgree();
                        new WaittingWindow().Show();
                    }
                    else
                    {
                        Shutdown();
                    }
                    break;
                case 1:
                    new WaittingWindow().Show();
                    break;
                case 2:
                    // Reached when the user agreed earlier but the stored agreement version
                    // differs from the configured one; acceptance refreshes the stored version.
                    openAgreeFlag = new ChangeWindow().ShowDialog();
                    if (openAgreeFlag == true)
                    {
                        SetIsAgree();
                        new WaittingWindow().Show();
                    }
                    else
                    {
                        Shutdown();
                    }
                    break;
                // GetIsAgree only returns 0, 1 or 2, so this branch guards against any other
                // value.
                default:
                    LogUtil.Error("illegal agreement value.");
                    Shutdown();
                    break;
            }
        }

        void Application_Exit(object sender, ExitEventArgs e)
        {
            TaskLog.Stop();
        }

        /// <summary>
        /// 检查注册表
        /// </summary>
        /// <returns></returns>
        private static bool CheckRegistryKey()
        {
            // Declared outside the try so the finally block can close it on every return.
            RegistryKey rkSub = null;
            try
            {
                RegistryKey rk = Registry.CurrentUser;
                // All four values must exist for the method to return true; the first missing one
                // returns false, leaving the fields read before it already set in RegistryKeys.
                rkSub = rk.OpenSubKey(@"Software\Galvorio\DriverTools\sign", true);
                if (rkSub == null)
                {
                    return false;
                }
                else
                {
                    string[] names = rkSub.GetValueNames();
                    if (!names.Contains("appversion"))
                    {
                        return false;
                    }
                    else
                    {
                        RegistryKeys.AppVersion = rkSub.GetValue("appversion").ToString();
                    }

                    if (!names.Contains("time"))
                    {
                        return false;
                    }
                    else
                    {
                        RegistryKeys.Time = rkSub.GetValue("time").ToString();
                    }

                    if (!names.Contains("useragree"))
                    {
                        return false;
                    }
                    else
                    {
                        // A value that is not stored as a 32-bit integer makes this cast throw,
                        // which lands in the catch and shuts the application down.
                        RegistryKeys.UserAgree = (int)rkSub.GetValue("useragree");
                    }

                    if (!names.Contains("agreeversion"))
                    {
                        return false;
                    }
                    else
                    {
                        RegistryKeys.AgreeVersion = rkSub.GetValue("agreeversion").ToString();
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception while reading, including a failed cast, is treated as an unusable
                // registry: the user is told, shutdown is requested and false is still returned.
                LogUtil.Error("The registry is occupied!");
                UIUtil.ShowNoWarpTipsFormCenterScreen(DriverDownloader.Resources.Strings.VersionSetFail);
                Application.Current.Shutdown();
                return false;
            }
            finally
            {
                // Closed on every return, a missing value's included.
                rkSub?.Close();
            }
            return true;
        }

        /// <summary>
        /// 获取用户是否同意
        /// </summary>
        /// <returns>
        /// 0：未同意或者第一次使用未作提示，弹出提示窗口
        /// 1：同意并且已经提示，继续执行
        /// 2：同意但协议版本已变更，弹出变更提示窗口
        /// </returns>
        private static int GetIsAgree()
        {
            // A missing key or missing value is treated as never agreed, so the agreement dialog
            // is shown.
            if (!CheckRegistryKey())
            {
                return 0;
            }
            // Example: a stored useragree of 1 with a matching version gives 1; the same with a
            // different version gives 2; a stored 0 gives 0 whatever the version.
            if (RegistryKeys.AgreeVersion == AppConfig.sgConfig.gAgreeVersion)
            {
                if (RegistryKeys.UserAgree == 0)
                {
                    return 0;
                }
                else
                {
                    return 1;
                }
            }
            else
            {
                if (RegistryKeys.UserAgree == 0)
                {
                    return 0;
                }
                else
                {
                    return 2;
                }
            }
        }

        /// <summary>
        /// 记录软件是否同意
        /// </summary>
        private static void SetIsAgree()
        {
            try
            {
                RegistryKey rk = Registry.CurrentUser;
                RegistryKey rkSub = rk.OpenSubKey(@"Software\Galvorio\DriverTools\sign", true);
                if (rkSub == null)
                {
                    // Creates the key on first use, so a fresh machine can still record agreement.
                    rkSub = rk.CreateSubKey(@"Software\Galvorio\DriverTools\sign", true);
                }
                // Writes all four values CheckRegistryKey requires, so the next start reads a
                // complete key.
                rkSub.SetValue("appversion", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                rkSub.SetValue("useragree", 1);
                rkSub.SetValue("agreeversion", AppConfig.sgConfig.gAgreeVersion);
                // The quoted separators make '-' and ':' literal, so the stored text does not
                // change with the culture's date and time separators.
                rkSub.SetValue("time", DateTime.Now.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss"));
                rkSub.Close();
            }
            catch (Exception e)
            {
                LogUtil.Error("The registry is occupied!");
                UIUtil.ShowNoWarpTipsFormCenterScreen(DriverDownloader.Resources.Strings.VersionSetFail);
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// 记录用户不同意
        /// </summary>
        public static void SetNotAgree(Window owner)
        {
            try
            {
                RegistryKey rk = Registry.CurrentUser;
                RegistryKey rkSub = rk.OpenSubKey(@"Software\Galvorio\DriverTools\sign", true);
                if (rkSub == null)
                {
                    rkSub = rk.CreateSubKey(@"Software\Galvorio\DriverTools\sign", true);
                }
                rkSub.SetValue("appversion", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                rkSub.SetValue("useragree", 0);
                rkSub.SetValue("agreeversion", AppConfig.sgConfig.gAgreeVersion);
                // Time is written as an empty string rather than removed, so the value still
                // exists and CheckRegistryKey finds all four names.
                rkSub.SetValue("time", "");
                rkSub.Close();
            }
            catch (Exception e)
            {
                LogUtil.Error("The registry is occupied!");
                // Centred on the given owner window instead of the screen, since refusal is
                // recorded from an open window.
                UIUtil.ShowNoWarpTipsFromOwnerCenter(DriverDownloader.Resources.Strings.VersionSetFail, owner);
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Runs the checks in order and stops at the first failure with its own message: single
        /// instance, DLL files, loaded driver types, configuration, then working directory.
        /// </summary>
        private static bool CheckVaild()
        {
            //程序是否已经启动
            if (App.RunningInstance() != null)
            {
                UIUtil.ShowNoWarpTipsFormCenterScreen(DriverDownloader.Resources.Strings.ToolAlreadyExist);
                return false;
            }

            //Grs dll文件是否完整
            if (!GrsUtil.IsGrsDllComplete())
            {
                UIUtil.ShowNoWarpTipsFormCenterScreen(DriverDownloader.Resources.Strings.ProfileLack);
                return false;
            }
            //程序启动时加载驱动信息
            if (ReptileUtil.drTypes == null)
            {
                UIUtil.ShowNoWarpTipsFormCenterScreen(DriverDownloader.Resources.Strings.LoadSequenceException);
                return false;
            }
            // A loaded but empty driver type list gets a different message from a list that failed
            // to load.
            if (ReptileUtil.drTypes.Count == 0)
            {
                UIUtil.ShowNoWarpTipsFormCenterScreen(DriverDownloader.Resources.Strings.NotConfigureScheme);
                return false;
            }
            //初始化配置文件
            if (!AppConfig.sgConfig.Load())
            {
                UIUtil.ShowNoWarpTipsFormCenterScreen(DriverDownloader.Resources.Strings.LoadConfigFail);
                return false;
            }
            //创建工作目录
            string errInfo;
            // On failure the directory name is replaced with a random 32-character hex name from a
            // new GUID and creation is tried once more; only a second failure stops startup.
            if (!IOUtil.CreateDirectory(AppConfig.sgTemp.gDirPath, out errInfo, true))
            {
                AppConfig.sgTemp.gDirName = Guid.NewGuid().ToString("N");
                if (!IOUtil.CreateDirectory(AppConfig.sgTemp.gDirPath, out errInfo, true))
                {
                    UIUtil.ShowNoWarpTipsFormCenterScreen(DriverDownloader.Resources.Strings.CreateTempDirFail);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 获取程序是否存在实例
        /// </summary>
        /// <returns></returns>
        private static System.Diagnostics.Process RunningInstance()
        {
            // Returns the first other process with the same name, compared case-insensitively, and
            // the same executable path; the Id check skips the current process itself.
            System.Diagnostics.Process current = System.Diagnostics.Process.GetCurrentProcess();
            System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcesses();
            foreach (System.Diagnostics.Process process in processes)
            {
                if (process.ProcessName.Equals(current.ProcessName, StringComparison.OrdinalIgnoreCase)
                    && process.Id != current.Id
                    && process.MainModule.FileName.Equals(current.MainModule.FileName, StringComparison.OrdinalIgnoreCase))
                {
                    return process;
                }
            }
            return null;
        }
    }
}
