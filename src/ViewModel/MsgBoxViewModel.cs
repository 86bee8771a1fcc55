/*
 * Holds the state a message box view binds to: an icon, a color and the message text as strings,
 * and a Visibility for its buttons. Each setter stores the value and raises PropertyChanged under
 * the property's own name, so the view updates whenever a caller assigns a new value.
 */
using GalaSoft.MvvmLight;
using System.Windows;

namespace SSDMigrationTool.ViewModel
{
    public class MsgBoxViewModel: ViewModelBase
    {
        private string icon;
        /// <summary>
        /// 圖示
        /// </summary>
        public string Icon
        {
            get { 
                return icon; }
            set { 
                icon = value;
                RaisePropertyChanged("Icon"); }
        }

        private string color;

        public string Color
        {
            get {
                return color;
            }
            set { 
                color = value;
                RaisePropertyChanged("Color");
            }
        }

        private string msg;
        public string Msg 
        { 
            get
            {
                return msg;
            }
            set
            {
                msg = value;
                RaisePropertyChanged("Msg");
            }
        }

        private Visibility visibility;

        /// <summary>
        /// BtnHide is backed by the field named visibility. Until a caller sets it, it stays at the
        /// enum default, Visible.
        /// </summary>
        public Visibility BtnHide
        {
            get
            {
                return visibility;
            }
            set
            {
                visibility = value;
                RaisePropertyChanged("BtnHide");
            }
        }

    }
}
