/*
 * Code-behind for the main window, which prepares and starts a driver package download for a
 * chosen machine model. On initialization it picks a download folder from config or from fallback
 * drive locations, then fills the model combo box from subfolders of the configured type
 * directory. Outside country code "CN", only models listed with an "en-US" entry are offered.
 * Mouse handlers swap images or brushes for hover and pressed looks, and the real actions run on
 * left-button release. The download handler checks the selection, the model folder, the HWID
 * lookups and the save path, then hides the window and starts TaskDownload with ShowView as the
 * completion callback.
 */
using DriverDownloader.utils;
using DriverDownloader.window;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using TextBlock = System.Windows.Controls.TextBlock;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace DriverDownloader
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Filled only by LoadTypeDirInfos, one entry per model subfolder. InitOverseaMachineList
        /// and InitTypeList both iterate it, so it must be loaded before either of them runs.
        /// </summary>
        private List<DirectoryInfo> gTypeDirInfos = new List<DirectoryInfo>();  // 型号文件夹的所有路径
        /// <summary>
        /// The key is the display name after GetTypeNameByLanguage, the same string added to
        /// cbTypes. The download handler looks up the selected item here, so both must be filled
        /// together in InitTypeList.
        /// </summary>
        private Dictionary<string, DirectoryInfo> gTypeDirInfoMap = new Dictionary<string, DirectoryInfo>();
        /// <summary>
        /// Holds folder names whose machine-list entry has an "en-US" key. When the country code is
        /// not "CN", only these names reach the combo box.
        /// </summary>
        private HashSet<string> gOverseaMachineTypeList = new HashSet<string>();    // 国外型号集合
        public MainWindow()
        {
            // Must run first, because the named elements used below are only assigned by
            // InitializeComponent.
            InitializeComponent();
            //添加菜单按钮的鼠标事件处理程序
            MenuButton.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(MenuButton_MouseLeftButtonDown), true);
            MenuButton.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(MenuButton_MouseLeftButtonUp), true);
            //添加帮助按钮的鼠标事件处理程序
            HelpButton.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(HelpButton_MouseLeftButtonDown), true);
            HelpButton.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(HelpButton_MouseLeftButtonUp), true);
            //添加关于按钮的鼠标事件处理程序
            AboutButton.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(AboutButton_MouseLeftButtonDown), true);
            AboutButton.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(AboutButton_MouseLeftButtonUp), true);
            // 窗口按钮
            MinButton.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(MinButton_MouseLeftButtonDown), true);
            MinButton.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(MinButton_MouseLeftButtonUp), true);
            CloseButton.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(CloseButton_MouseLeftButtonDown), true);
            CloseButton.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(CloseButton_MouseLeftButtonUp), true);
            // 下载按钮的鼠标事件处理程序
            DownloadButton.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(DownloadButton_MouseLeftButtonDown), true);
            DownloadButton.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(DownloadButton_MouseLeftButtonUp), true);
            // 保存路径的按钮鼠标事件处理程序
            SaveButton.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(Button_MouseLeftButtonDown), true);
            SaveButton.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(Button_MouseLeftButtonUp), true); 
        }

        /// <summary>
        /// The save path is filled before the model list, and Topmost is set here and cleared again
        /// in MainWindows_Loaded, so the window starts above other windows but is not kept there.
        /// </summary>
        private void MainWindows_Initialized(object sender, EventArgs e)
        {   
            InitSavePath(); // 接受config保存的路径，失败则使用默认路径
            InitTypeList(); // 初始化型号列表
            Topmost = true; // 置顶
        }

        /// <summary>
        /// Tries up to three folder sources in order, and the first existing directory wins as its
        /// normalized FullName. If none exists, the placeholder text is shown, which
        /// UpdateButtonEnabled treats as no path.
        /// </summary>
        private void InitSavePath()
        {
            // TestSavePath stores a successfully checked path through SaveZipPath.
            string path = AppConfig.sgConfig.gZipPath;
            // (1)config加载成功则设置 
            if (IOUtil.GetDirectoryInfo(path, out var directoryInfo, out _) && directoryInfo.Exists)
            {
                DownloadPath.Text = StringExtension.FormatPathEx(directoryInfo.FullName);
                return;
            }

            // (2)config不存在则设置为原来的路径（系统盘下找到的驱动）
            path = AppConfig.sgConfig.gRootDir;
            if (!path.EndsWith(":\\"))
            {
                path += ":\\";
            }
            // Only a bare drive letter survives to here. For example, "D" becomes "D:\" (length 3)
            // and then "D:\galvorio\driverPKG", while "D:" becomes "D::\" (length 4) and is
            // skipped.
            if (path.Length == 3)
            {
                // With gRootDir "D", this gives "D:\galvorio\driverPKG".
                path += "galvorio\\driverPKG";
                if (IOUtil.GetDirectoryInfo(path, out directoryInfo, out _) && directoryInfo.Exists)
                {
                    DownloadPath.Text = StringExtension.FormatPathEx(directoryInfo.FullName);
                    return;
                }
            }

            // （3）如存在程序所在盘则设置该盘的program file下的文件夹
            path = Path.GetPathRoot(AppConfig.sgBaseDirPath);   // 程序所在盘
            if (!path.EndsWith(":\\"))
            {
                path += ":\\";
            }
            if (path.Length == 3)
            {
                path += "Program Files\\Galvorio\\driverPKG";
                if (IOUtil.GetDirectoryInfo(path, out directoryInfo, out _) && directoryInfo.Exists)
                {
                    DownloadPath.Text = StringExtension.FormatPathEx(directoryInfo.FullName);
                    return;
                }
            }

            // (4)默认路径
            DownloadPath.Text = DriverDownloader.Resources.Strings.PleaseSelectDefaultPath;
        }

        /// <summary>
        /// 判断型号是否是国外型号
        /// </summary>
        /// <param name="typeName"></param>
        /// <returns></returns>
        private bool IsOverseaMachineType(string typeName)
        {
            // HashSet with the default string comparer, so the name must match a folder name
            // exactly, including case.
            return gOverseaMachineTypeList.Contains(typeName);
        }

        /// <summary>
        /// 初始化海外型号列表
        /// </summary>
        private void InitOverseaMachineList()
        {
            // Cleared first so that a reload after the model folders change drops names that no
            // longer exist.
            gOverseaMachineTypeList.Clear();
            JsonObject machineList = AppConfig.sgConfig.GetMachineList();
            // A missing machine list leaves the set empty, which InitTypeList treats as a fatal
            // configuration error.
            if (machineList == null)
            {
                return;
            }

            // Only models that exist as folders are considered, so the set is a subset of
            // gTypeDirInfos names.
            foreach (var item in gTypeDirInfos) //(1)礼盒中的海外型号添加到列表中
            {
                string typeName = item.Name;
                // The machine list is keyed by folder name, and a model counts as overseas only if
                // its entry has an "en-US" key.
                if (machineList.ContainsKey(typeName) && machineList[typeName].ContainsKey("en-US"))
                {
                    gOverseaMachineTypeList.Add(typeName);
                }
            }
        }


        /// <summary>
        /// 初始化型号列表(CN和国外型号一样处理即不区分CN和海外型号)
        /// </summary>
        private void InitTypeList()
        {
            // Order matters: folders first, then the overseas set that is built from them, and the
            // map is cleared before being refilled below.
            LoadTypeDirInfos();
            gTypeDirInfoMap.Clear();
            InitOverseaMachineList();
            // The check applies for every country code, including "CN", where the set is otherwise
            // not used for filtering. Shutdown requests exit, but the loop below still runs during
            // this call.
            if (gOverseaMachineTypeList.Count == 0)     // (0)configs-机型中的国外型号和礼盒都不存在，则程序停止
            {
                UIUtil.ShowNoWarpTipsFormCenterScreen(DriverDownloader.Resources.Strings.LoadConfigFail);
                System.Windows.Application.Current.Shutdown();
            }

            this.cbTypes.Items.Clear();   // 清空当前型号
            // An empty string means the model could not be read; otherwise it is compared with the
            // text inside the parentheses of each display name.
            var cur = BiosUtil.GetModel();
            foreach (var item in gTypeDirInfos)   // (2)添加型号到界面
            {
                string typeName = item.Name;
                // With "CN", every folder is listed. With any other code, folders without an
                // "en-US" machine entry are skipped.
                if ("CN" != CountryCodeUtil.gCountryCode && !IsOverseaMachineType(typeName)) // 国内是不要求型号在config列表中的
                {
                    continue;
                }

                // The display name from here on is both the combo box item and the map key.
                typeName = CountryCodeUtil.GetTypeNameByLanguage(typeName);
                // Dictionary.Add throws if two folders map to the same display name; the map was
                // cleared at the start so repeated loads don't collide.
                gTypeDirInfoMap.Add(typeName, item);
                this.cbTypes.Items.Add(typeName); // 每个型号的名称是文件夹名型号(型号中文名)

                // 选中当前型号
                if (cur == "")  // 获取不到型号则不选中
                {
                    continue;
                }

                // Uses the first "(" and first ")". For "X1(ABC-W09)", left is 2 and right is 10,
                // so Substring(3, 7) gives "ABC-W09". If several items match, the last one stays
                // selected.
                var left = typeName.IndexOf("(");
                var right = typeName.IndexOf(")");
                // "(" 和 ")" 必须存在且位置正确，且可以找到进去的子字符串才设置当前项
                if (left != -1 && right != -1 && right >= left && typeName.Substring(left + 1, right - left - 1).Equals(cur)) 
                {
                    this.cbTypes.SelectedItem = typeName;
                }
            }
        }

        /// <summary>
        /// 加载型号列表
        /// </summary>
        private void LoadTypeDirInfos()
        {
            // Any failure below leaves the list empty, which in turn makes InitTypeList stop the
            // application.
            gTypeDirInfos.Clear();
            if (!IOUtil.GetDirectoryInfo(AppConfig.sgCFG.gTypeDirPath, out var parentDir, out var error))
            {
                return;
            }

            if (!parentDir.Exists)
            {
                return;
            }

            // Only direct subfolders count as models; files and deeper folders are ignored.
            foreach (var item in parentDir.GetDirectories())
            {
                gTypeDirInfos.Add(item);
            }
        }

        /// <summary>
        /// 通过文件对话框设置文件夹
        /// </summary>
        private void SetSaveDirPath()
        {
            // The WinForms dialog is disposed by the using block whether or not a folder is
            // chosen.
            using (var dialog = new FolderBrowserDialog())
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                var path = StringExtension.FormatPathEx(dialog.SelectedPath);
                // If the formatted selection is "E:\Backup", the result is "E:\Backup\driverPKG";
                // a path already ending in "\DriverPkg" is kept as is, since the comparison
                // ignores case.
                if (!path.EndsWith("\\driverPKG", StringComparison.OrdinalIgnoreCase))
                {
                    path += "\\driverPKG";
                }

                // Only the text is set; the folder is neither created nor checked until
                // TestSavePath runs at download time.
                DownloadPath.Text = path;
            }
        }

        /// <summary>
        /// 检验下载驱动压缩包的路径是否能正常进行
        /// </summary>
        private bool TestSavePath(string typeDirName)
        {
            // 0、初始化temp目录
            if (!IOUtil.DeleteDirectory(AppConfig.sgTemp.gDirPath, out var error))
            {
                // The temp directory is emptied before every download, and ShowView removes it
                // again afterwards; if it can't be cleared, the download is not started.
                LogUtil.Error(AppConfig.sgTemp.gDirPath + " initialization failed: " + error);
                UIUtil.ShowNoWarpTipsFromOwnerCenter(DriverDownloader.Resources.Strings.InitializeCacheDirFail, this);
                return false;
            }

            // The checks run from harmless to side-effecting: a valid file name, the overwrite
            // prompt, a real create and delete probe, and only then saving the path to config. Any
            // false return leaves the window visible and nothing downloaded.
            var path = DownloadPath.Text;

            // 1、压缩文件名是否能在输入的路径下通过指定型号创建文件
            if (!IOUtil.GetFileInfo(path + "\\" + typeDirName + ".zip", out var fileInfo, out error))
            {
                // Builds, for example, "D:\galvorio\driverPKG\ABC.zip" from the path and folder
                // name; an invalid path such as the placeholder text fails here.
                UIUtil.ShowNoWarpTipsFromOwnerCenter(DriverDownloader.Resources.Strings.NotSelectDefaultDir, this);
                return false;
            }

            // 2、判断名字的压缩包是否存在，提醒是否覆盖下载到已有的同名文件
            if (fileInfo.Exists)
            {
                // Modal prompt; a dialog result of null or false cancels the download.
                var result = new ReplaceTips(string.Format(DriverDownloader.Resources.Strings.OverwriteDownload, fileInfo.Name), this).ShowDialog();
                if (!result.HasValue || result == false)
                {
                    return false;
                }
            }

            // 3、判断压缩包能否创建文件和删除（避免压缩包已被下载且没有写入权限的情况）
            if (!IOUtil.CreatFile(fileInfo.FullName, out error) || !IOUtil.DeleteFile(fileInfo.FullName, out error))
            {
                // When both calls succeed and the zip already existed, the probe has deleted the
                // old file, so the overwrite choice takes effect here.
                UIUtil.ShowWarpTipsFromOwnerCenter(string.Format(DriverDownloader.Resources.Strings.SelectAnotherPath, fileInfo.Name), this);
                return false;
            }

            // 4、保存路径到config中
            AppConfig.sgConfig.SaveZipPath(path);
            LogUtil.Info("successfully checked the download path");
            return true;
        }

        /// <summary>
        /// 显示界面和弹出驱动下载路径(如下载成功则弹出下载驱动文件的目录)
        /// </summary>
        private void ShowView(bool downloadSucceeded, Window download)
        {
            // The result of the cleanup is ignored. Dispatcher.Invoke runs the UI work on the
            // window's thread, whether this callback arrives from a worker thread or the UI
            // thread.
            IOUtil.DeleteDirectory(AppConfig.sgTemp.gDirPath, out var error); 
            Dispatcher.Invoke(() =>  // dispatcher作用：线程中创建的变量无法被主线程使用，使用dispatcher_invoke方法就能指定线程去使用这个变量
             {
                 // The window is made visible again in the position mode of the download window
                 // passed to the callback.
                 this.WindowStartupLocation = download.WindowStartupLocation;   // 控制出现的位置
                 this.Visibility = Visibility.Visible;
             });

            if (downloadSucceeded) // 是否成功下载则弹出已下载的文件哦
            {
                string path = string.Empty;
                // Invoke is synchronous, so path holds the text box value before Process.Start
                // below uses it.
                Dispatcher.Invoke(() =>
                {
                    path = DownloadPath.Text;
                    path = StringExtension.FormatPathEx(path);
                });
                // Explorer opens the download folder, not the zip itself.
                Process.Start("explorer.exe", path);
            }
        }

        /// <summary>
        /// 菜单按钮鼠标进入时
        /// </summary>
        private void MenuButton_MouseEnter(object sender, MouseEventArgs e)
        {
            // FindResource throws if the key is missing, and the as cast yields null if the
            // resource is not an ImageSource.
            MenuButtonImage.Source = FindResource("menu_hover") as ImageSource;
        }

        /// <summary>
        /// 菜单按钮鼠标离开时
        /// </summary>
        private void MenuButton_MouseLeave(object sender, MouseEventArgs e)
        {
            MenuButtonImage.Source = FindResource("menu_normal") as ImageSource;
        }

        /// <summary>
        /// 菜单按钮鼠标按下
        /// </summary>
        private void MenuButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MenuButtonImage.Source = FindResource("menu_pressed") as ImageSource;
        }

        /// <summary>
        /// 菜单按钮鼠标抬起时
        /// </summary>
        private void MenuButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The release handler both restores the normal image and toggles the menu between
            // Hidden and Visible.
            MenuButtonImage.Source = FindResource("menu_normal") as ImageSource;
            if (Menu.Visibility == Visibility.Hidden)
            {
                Menu.Visibility = Visibility.Visible;
            }
            else
            {
                Menu.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// 帮助按钮鼠标进入时
        /// </summary>
        private void HelpButton_MouseEnter(object sender, MouseEventArgs e)
        {
            // ARGB hex colours: hover is black at alpha 0x0C (about 5%), pressed is alpha 0x19
            // (about 10%), and #00000000 is fully transparent.
            HelpButtonBorder.Background = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#0C000000"));
        }

        /// <summary>
        /// 帮助按钮鼠标离开时
        /// </summary>
        private void HelpButton_MouseLeave(object sender, MouseEventArgs e)
        {
            HelpButtonBorder.Background = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#00000000"));
        }

        /// <summary>
        /// 帮助按钮鼠标按下时
        /// </summary>
        private void HelpButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            HelpButtonBorder.Background = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#19000000"));
        }

        /// <summary>
        /// 帮助按钮鼠标抬起时
        /// </summary>
        private void HelpButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only hides the menu and restores the hover shade; opening the file is left to
            // HelpButton_Click.
            Menu.Visibility = Visibility.Hidden;
            HelpButtonBorder.Background = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#0C000000"));
        }

        /// <summary>
        /// 打开帮助文档(文件不存在则提示文件损坏)
        /// </summary>
        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            HelpButtonBorder.Background = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#0C000000"));
            // A missing instructions file shows a modal notice instead of handing a bad path to
            // Process.Start.
            if (!File.Exists(AppConfig.sgInstructionsFilePath))
            {
                new NoWarpTips(DriverDownloader.Resources.Strings.FileBroken).ShowDialog();
                return;
            }

            Process.Start(AppConfig.sgInstructionsFilePath);
        }

        /// <summary>
        /// 关于按钮鼠标进入时
        /// </summary>
        private void AboutButton_MouseEnter(object sender, MouseEventArgs e)
        {
            AboutButtonBorder.Background = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#0C000000"));
        }

        /// <summary>
        /// 关于按钮鼠标离开时
        /// </summary>
        private void AboutButton_MouseLeave(object sender, MouseEventArgs e)
        {
            AboutButtonBorder.Background = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#00000000"));
        }

        /// <summary>
        /// 关于按钮鼠标按下
        /// </summary>
        private void AboutButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            AboutButtonBorder.Background = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#19000000"));
        }

        /// <summary>
        /// 关于按钮鼠标抬起时
        /// </summary>
        private void AboutButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Menu.Visibility = Visibility.Hidden;
            AboutButtonBorder.Background = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#0C000000"));
            // Show followed by Activate brings the About window forward if it is already shown.
            var aboutWindow = AboutWindow.GetInstance();
            aboutWindow.Show();
            aboutWindow.Activate();
        }

        /// <summary>
        /// 最小化按钮鼠标进入时
        /// </summary>
        private void MinButton_MouseEnter(object sender, MouseEventArgs e)
        {
            Min.Source = FindResource("min_hover") as ImageSource;
        }

        /// <summary>
        /// 最小化按钮鼠标离开时
        /// </summary>
        private void MinButton_MouseLeave(object sender, MouseEventArgs e)
        {
            Min.Source = FindResource("min_normal") as ImageSource;
        }

        /// <summary>
        /// 最小化按钮鼠标按下
        /// </summary>
        private void MinButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Min.Source = FindResource("min_pressed") as ImageSource;
        }

        /// <summary>
        /// 最小化按钮鼠标抬起时
        /// </summary>
        private void MinButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Menu.Visibility = Visibility.Hidden;
            Min.Source = FindResource("min_normal") as ImageSource;
            // The normal image is restored before minimizing so the button does not keep its
            // pressed look.
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// 关闭按钮鼠标进入时
        /// </summary>
        private void CloseButton_MouseEnter(object sender, MouseEventArgs e)
        {
            CloseImage.Source = FindResource("close_hover") as ImageSource;
        }

        /// <summary>
        /// 关闭按钮鼠标离开时
        /// </summary>
        private void CloseButton_MouseLeave(object sender, MouseEventArgs e)
        {
            CloseImage.Source = FindResource("close_normal") as ImageSource;
        }

        /// <summary>
        /// 关闭按钮鼠标按下
        /// </summary>
        private void CloseButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CloseImage.Source = FindResource("close_pressed") as ImageSource;
        }

        /// <summary>
        /// 关闭按钮鼠标抬起时
        /// </summary>
        private void CloseButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Menu.Visibility = Visibility.Hidden;
            CloseImage.Source = FindResource("close_normal") as ImageSource;
            this.Close();
        }

        /// <summary>
        /// 下载按钮鼠标进入时
        /// </summary>
        private void DownloadButton_MouseEnter(object sender, MouseEventArgs e)
        {
            // Colours change only while enabled; the disabled look comes from the 0.4 opacity set
            // in UpdateButtonEnabled.
            if (this.DownloadButton.IsEnabled)
            {
                DownloadButtonBorder.Background = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF0954EA"));
            }
        }

        /// <summary>
        /// 下载按钮鼠标左键离开
        /// </summary>
        private void DownloadButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (this.DownloadButton.IsEnabled)
            {
                DownloadButtonBorder.Background = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF0A59F7"));
            }
        }

        /// <summary>
        /// 下载按钮鼠标按下
        /// </summary>
        private void DownloadButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.DownloadButton.IsEnabled)
            {
                DownloadButtonBorder.Background = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF0950DF"));
            }
        }

        /// <summary>
        /// 下载按钮鼠标抬起(点击下载时才进行驱动下载)
        /// </summary>
        private void DownloadButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Menu.Visibility = Visibility.Hidden;
            // Because the handler was added with handledEventsToo, this guard is what stops a
            // release on the disabled button from starting a download.
            if (!this.DownloadButton.IsEnabled)   // 当型号或者文件夹没选择时立即返回
            {
                return;
            }

            // 1、下载按钮UI处理
            DownloadButtonBorder.Background = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF0954EA"));

            // 2、路径相关操作
            if (cbTypes.SelectedIndex < 0)
            {
                UIUtil.ShowNoWarpTipsFromOwnerCenter(DriverDownloader.Resources.Strings.SelectModel, this);    // 必须选择型号
                return;
            }

            // SelectedItem is the display name, which InitTypeList added to the map and to cbTypes
            // together.
            var typeDirInfo = gTypeDirInfoMap[this.cbTypes.SelectedItem as string];
            // (1)是否被手动修改
            if (!Directory.Exists(typeDirInfo.FullName))
            {
                // The folder existed at startup but is gone now. The list is reloaded only if the
                // user agrees, and either way no download starts.
                if (UIUtil.ShowChoiceFromOwnerCenter(DriverDownloader.Resources.Strings.ModelModified, this))
                {
                    InitTypeList();    // 如果有被手动修改则重新读取型号列表并提示用户
                }
                
                return;
            }
            // Set before the HWID lookups below run, and it stays set even if a later check stops
            // the download.
            AppConfig.sgCFG.gCurTypeDirName = typeDirInfo.Name;   //设置当前型号为型号文件夹名

            // (2)是否能正常加载型号列表
            if (StringExtension.IsNullOrEmptyEx(AppConfig.sgCFG.GetTypeFromHwid()))
            {
                UIUtil.ShowWarpTipsFromOwnerCenter(DriverDownloader.Resources.Strings.LoadTypeFail, this);
                return;
            }

            // (3)是否有匹配驱动
            var infoList = AppConfig.sgCFG.GetDriverListFromHwid();
            // A null list reports a loading failure, while an empty list reports that no driver
            // matched.
            if (infoList == null)
            {
                UIUtil.ShowNoWarpTipsFromOwnerCenter(DriverDownloader.Resources.Strings.LoadTypeFail, this);
                return;
            }

            // Reached only with a non-null list, so an empty list here means the lookup worked but
            // found no driver.
            if (infoList.Count == 0)
            {
                UIUtil.ShowNoWarpTipsFromOwnerCenter(DriverDownloader.Resources.Strings.NoMatchingDriver, this);
                return;
            }

            // (4)检查下载路径是否可行
            if (!TestSavePath(typeDirInfo.Name))
            {
                return;
            }

            // 3、开始下载
            Visibility = Visibility.Hidden;
            TaskDownload.Start(new DownloadCompletedDelegate(ShowView), this); // 准备开始异步下载任务，传入下载时失效界面和下载完成后创建一个新界面的回调函数
        }

        private void MainWindows_Loaded(object sender, RoutedEventArgs e)
        {
            // Clears the Topmost set during initialization once the window has loaded.
            Topmost = false;      
        }

        /// <summary>
        /// 选择文件下载文件夹的按钮是否进行相应
        /// </summary>
        private void Button_MouseEnter(object sender, MouseEventArgs e)
        {
            // Light grey on hover, white at rest and a darker grey while pressed, for the folder
            // picker border.
            FolderBorder.Background = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFF2F2F2"));
        }

        private void Button_MouseLeave(object sender, MouseEventArgs e)
        {
            FolderBorder.Background = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFFFFFFF"));
        }

        /// <summary>
        /// 选择文件下载文件夹的按钮鼠标左键处理
        /// </summary>
        private void Button_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FolderBorder.Background = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFE6E6E6"));
        }

        private void Button_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Menu.Visibility = Visibility.Hidden;
            FolderBorder.Background = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFF2F2F2"));
            // UpdateButtonEnabled runs even when the dialog was cancelled, so the button state
            // always reflects the current text.
            SetSaveDirPath();
            UpdateButtonEnabled();
        }

        private void UpdateButtonEnabled()
        {
            // The button is enabled only when a model is selected and the path is neither empty
            // nor the placeholder. For example, if startup fell through to the placeholder, the
            // button stays disabled until a folder is chosen.
            if (this.cbTypes.SelectedIndex >= 0 && DriverDownloader.Resources.Strings.PleaseSelectDefaultPath != DownloadPath.Text && !String.IsNullOrEmpty(DownloadPath.Text))
            {
                this.DownloadButtonBorder.Opacity = 1;
                this.DownloadButton.IsEnabled = true;
                return;
            }

            this.DownloadButtonBorder.Opacity = 0.4;
            this.DownloadButton.IsEnabled = false;
        }

        /// <summary>
        /// 型号切换时更新下载按钮状态
        /// </summary>
        private void CbTypes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing and refilling cbTypes in InitTypeList also changes the selection, and
            // UpdateButtonEnabled re-evaluates each time.
            UpdateButtonEnabled();
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check before calling it.
            Menu.Visibility = Visibility.Hidden;
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Shared handler that hides the popup menu whenever another part of the window is used.
        /// </summary>
        private void Hide_Menu(object sender, RoutedEventArgs e)
        {
            Menu.Visibility = Visibility.Hidden;
        }

        private void MainWindows_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Ends the whole application, so other open windows such as the About window do not
            // keep the process alive.
            System.Windows.Application.Current.Shutdown();
        }
    }
}
