/*
 * Drives the main window's left-side menu of four entries. Choosing an entry loads that entry's
 * view from the service provider into the main grid and restyles the menu buttons. The constructor
 * pairs each button background with its label by index and registers the exit and minimize
 * messages. It then selects the first entry, which loads the first view. Menu changes are ignored
 * while the application property "IsRunning" is true.
 */
using GalaSoft.MvvmLight.Messaging;
using SSDMigrationTool.Interfaces;
using SSDMigrationTool.LogicCore;
using SSDMigrationTool.LogicCore.Msg;
using DiskAccessLibrary;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SSDMigrationTool
{
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Field
        /// <summary>
        /// Only the cases for indexes 0 to 3 assign it, so any other index reuses the previous
        /// module name.
        /// </summary>
        string module = "";                                             // 현재모듈
        /// <summary>
        /// Position i in this list and in txtMenus is menu entry i, and UpdateOptions builds each
        /// image name from i+1, so the order of the Add calls matters.
        /// </summary>
        private List<Grid> gvImages = new List<Grid>();
        private List<TextBlock> txtMenus = new List<TextBlock>();
        #endregion

        #region Constructor
        public MainWindow()
        {
            InitializeComponent();

            gvImages.Add(bgClone);
            gvImages.Add(bgBackup);
            gvImages.Add(bgRecovery);
            gvImages.Add(bgSetting);

            txtMenus.Add(lblClone);
            txtMenus.Add(lblBackup);
            txtMenus.Add(lblRecovery);
            txtMenus.Add(lblSetting);

            // What MainViewModel's Exit and Mini commands send.
            Messenger.Default.Register<string>(this, "MainExit", msg => {
                // The application shuts down only when MsgBox.Show returns true.
                if (MsgBox.Show(msg)) Application.Current.Shutdown(); });
            Messenger.Default.Register<string>(this, "MinWindow", msg => WindowState = WindowState.Minimized);

            // Assigning the index raises SelectionChanged, which loads the first view at startup.
            ListViewMenu.SelectedIndex = 0;
        }
        #endregion

        #region Event Handler
        private async void ListViewMenu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var isRunning = Application.Current.Properties["IsRunning"];
            // The list's selection still moves, but the current view and button images are left as
            // they were.
            if (isRunning != null && (bool)isRunning) return;   // 작업중이면 메뉴 선택못하게

            GridMain.Children.Clear();

            int selectIndex = ListViewMenu.SelectedIndex;
            switch (selectIndex)
            {
                case 0: module = "CloneDlg"; break;
                case 1: module = "BackupDlg"; break;
                case 2: module = "RecoveryDlg"; break;
                case 3: module = "SettingDlg"; break;
                default: break;
            }
             
            UpdateOptions(selectIndex);

            // The work is scheduled on the current synchronization context, so GridMain is changed
            // on the UI thread.
            await Task.Factory.StartNew(() =>
            {
                IModel service = ServiceProvider.Instance.Get<IModel>(module);
                service.BindDefaultModel();
                GridMain.Children.Add((UIElement)service.GetView());
            }, System.Threading.CancellationToken.None, TaskCreationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
        }

        #endregion

        #region User Define Event Handler
        private void UpdateOptions(int selectIndex)
        {
            //메뉴 버튼 배경 이미지 변경
            for(int i = 0; i < gvImages.Count; i++)
            {
                // For example, i = 1 gives menu_left_btn_02.png, or menu_left_btn_02-b.png with
                // white text when it is the selected entry.
                string imgURL = string.Format("pack://application:,,,/Images/menu_left_btn_0{0}", i+1);

                Color foreColor = Colors.Black;

                if (i == selectIndex)
                {
                    imgURL += "-b";
                    foreColor = Colors.White;
                }

                imgURL += ".png";

                ImageBrush myBrush = new ImageBrush();
                System.Uri fileUri = new System.Uri(imgURL);
                myBrush.ImageSource = new BitmapImage(fileUri);
                gvImages[i].Background = myBrush;


                // The check skips setting a colour for any background that has no matching label.
                if(i < txtMenus.Count)  txtMenus[i].Foreground = new SolidColorBrush(foreColor);
            }
        }

         #endregion
    }
}
