/*
 * Exposes the main window's exit, minimize, about and help actions as commands, plus four bindable
 * tooltip strings. Exit and minimize do not touch the window themselves. They broadcast a
 * token-tagged message through the default MvvmLight messenger, so the window must have registered
 * for "MainExit" and "MinWindow" for anything to happen. Help reads the UI language from
 * Config.ini and opens a matching user guide address, with English for any other language.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

using GalaSoft.MvvmLight.Messaging;
using SSDMigrationTool.Helpers;
using SSDMigrationTool.LogicCore.Msg;
using System;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Text;

namespace SSDMigrationTool.ViewModel
{
    public class MainViewModel :ViewModelBase
    {

        private RelayCommand exitCommand;
        private RelayCommand miniCommand;
        private RelayCommand aboutCommand;
        private RelayCommand helpCommand;
        /// <summary>
        /// Each command is created on first read and cached in its backing field, so repeated reads
        /// of the property share one instance.
        /// </summary>
        public RelayCommand ExitCommand => exitCommand ?? (exitCommand = new RelayCommand(() => {
            Exit(); } ));
 
        public RelayCommand MiniCommand => miniCommand ?? (miniCommand = new RelayCommand(() => {
            Mini(); } ));
      
        public RelayCommand AboutCommand  => aboutCommand ?? (aboutCommand = new RelayCommand(() => {
            About(); } ));
       
        public RelayCommand HelpCommand => helpCommand ?? (helpCommand = new RelayCommand(() =>{
            Help();  }));


        private string _cloneTooltip;

        /// <summary>
        /// The name passed to RaisePropertyChanged must match the property name exactly, including
        /// the lowercase recoveryTooltip and settingTooltip, or bound views will not refresh.
        /// </summary>
        public string CloneTooltip
        {
            get { 
                return _cloneTooltip;
             }
            set { 
                _cloneTooltip = value;
                RaisePropertyChanged("CloneTooltip");
            }
        }

        private string _backupTooltip;

        public string BackupTooltip
        {
            get {
                return _backupTooltip;
             }
            set {
                _backupTooltip = value;
                RaisePropertyChanged("BackupTooltip");
            }
        }

        private string _recoveryTooltip;

        public string recoveryTooltip
        {
            get { 
                return _recoveryTooltip; 
            }
            set {
                _recoveryTooltip = value;
                RaisePropertyChanged("recoveryTooltip");
            }
        }

        private string _settingTooltip;

        public string settingTooltip
        {
            get { 
                return _settingTooltip;
             }
            set {
                _settingTooltip = value;
                RaisePropertyChanged("settingTooltip");
            }
        }

        private void Exit()
        {
            // The localized "Exit" text is the message body, and only receivers registered for the
            // "MainExit" token get it.
            string exitText = new System.Resources.ResourceManager(typeof(Properties.Languages.Lang)).GetString("Exit");
            Messenger.Default.Send(exitText, "MainExit");
        }
        private void Mini()
        { 
            // The empty string carries no data; only the "MinWindow" token routes the message.
            Messenger.Default.Send("", "MinWindow");
        }

        /// <summary>
        /// Being async void lets the parameterless command action start it, and the command returns
        /// before ReleaseNote finishes.
        /// </summary>
        private async void About() 
        {
            await AboutInfo.ReleaseNote();
        }

        private void Help()
        {
            try
            {
                // The Config.ini beside the executable, as App reads it.
                var iniFile = new IniFile(AppDomain.CurrentDomain.BaseDirectory + "Config.ini");
                // Lang holds a culture name such as "ja-JP". Any value not listed below, including
                // an empty one, selects the English guide.
                string lang =iniFile.IniReadValue("UI", "Lang");
                string url = "";
                switch (lang)
                {
                    case "zh-CHT":
                        url = "https://docs.example/upload/downloadfile/SSD-MigrationTool_User_Guide_TW.pdf";
                        break;
                    case "zh-CHS":
                        url = "https://docs.example/upload/downloadfile/SSD-MigrationTool_User_Guide_CN.pdf";
                        break;
                    case "ja-JP":
                        url = "https://docs.example/upload/downloadfile/SSD-MigrationTool_User_Guide_JP.pdf";
                        break;
                    case "ko-KR":
                        url = "https://docs.example/upload/downloadfile/SSD-MigrationTool_User_Guide_KR.pdf";
                        break;
                    case "ru-RU":
                        url = "https://docs.example/upload/downloadfile/SSD-MigrationTool_User_Guide_RU.pdf";
                        break;
                    default:
                        url = "https://docs.example/upload/downloadfile/SSD-MigrationTool_User_Guide_EN.pdf";
                        break;
                }
                // Disposing the Process only releases this handle; whatever program it launched
                // keeps running.
                using (Process proc = new Process())
                {
                    // Hyperlink 物件的目地檔
                    Uri uri = new Uri(url, UriKind.Absolute);

                    // 填入啟動檔案名稱，即為目標網址
                    proc.StartInfo.FileName = uri.AbsoluteUri;

                    // 開啟目標連結
                    proc.Start();
                }
            }
            catch (Exception ex)
            {
                // A malformed address or a launch error is only written to the console after the
                // localized "ErrorMsg" prefix, so the user sees nothing.
                Console.WriteLine(new System.Resources.ResourceManager(typeof(Properties.Languages.Lang)).GetString("ErrorMsg")+ex.Message );
            }
        }
    }
}
