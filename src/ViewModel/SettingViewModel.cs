/*
 * Reads the language code from the [UI] Lang entry of Config.ini when built, lets the page pick
 * from a fixed list of culture names, and on Save writes the pick back to that same entry and
 * shows a notice.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using SSDMigrationTool.Helpers;
using SSDMigrationTool.LogicCore.Msg;
using SSDMigrationTool.Properties.Languages;
using System;
using System.Collections.Generic;

namespace SSDMigrationTool.ViewModel
{
    /// <summary>
    /// Chooses the UI language kept in Config.ini [UI] Lang.
    /// </summary>
    public class SettingViewModel : ViewModelBase
    {
        #region Field
        // The same file App and MainViewModel read.
        private readonly IniFile iniFile = new IniFile(AppDomain.CurrentDomain.BaseDirectory + "Config.ini");
        private RelayCommand saveCommand;
        #endregion

        #region Constructor
        public SettingViewModel()
        {
            // The file is read only here, so a change made to the entry after this page is built
            // does not show on it.
            SelectedLanguage = iniFile.IniReadValue("UI", "Lang");
        }
        #endregion

        #region Properties
        public RelayCommand SaveCommand => saveCommand ?? (saveCommand = new RelayCommand(() => {
            // Writes whatever SelectedLanguage holds, even a code read from the file that is not
            // in Languages; this command only stores the code and shows Lang.SettingSaved.
            iniFile.IniWriteValue("UI", "Lang", SelectedLanguage);
            MsgBox.Show(Lang.SettingSaved, true); }));

        public List<string> Languages { get; } = new List<string> { "en-US", "zh-CHT", "zh-CHS", "ja-JP", "ko-KR", "ru-RU" };

        public string SelectedLanguage { get; set; }
        #endregion
    }
}
