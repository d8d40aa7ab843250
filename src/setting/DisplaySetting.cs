using jp.torlatix.app.tunnel.data;
using jp.torlatix.setting;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Xml.Serialization;

namespace jp.torlatix.app.tunnel.setting
{
    [XmlRoot("DisplaySetting")]
    public class DisplaySetting : INotifyPropertyChanged, SettingMergable<DisplaySetting>
    {
        private ObservableCollection<TransferInformationDisplayColumn> _TransferInformationDisplayColumnList;
        /// <summary>
        /// 一覧に表示する列。空のときはすべての列を表示します。
        /// </summary>
        public ObservableCollection<TransferInformationDisplayColumn> TransferInformationDisplayColumnList
        {
            get { return _TransferInformationDisplayColumnList; }
            set
            {
                if (_TransferInformationDisplayColumnList != null)
                {
                    _TransferInformationDisplayColumnList.CollectionChanged -= columnListChanged;
                }
                _TransferInformationDisplayColumnList = value;
                _TransferInformationDisplayColumnList.CollectionChanged += columnListChanged;
                isChanged = true;
                this.RaisePropertyChanged("TransferInformationDisplayColumnList");
            }
        }

        private void columnListChanged(Object sender, NotifyCollectionChangedEventArgs e)
        {
            isChanged = true;
        }

        public bool isChanged { get; set; }

        public DisplaySetting()
        {
            //デフォルトの設定
            TransferInformationDisplayColumnList = new ObservableCollection<TransferInformationDisplayColumn>();
            isChanged = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this,
                    new PropertyChangedEventArgs(propertyName));
            }
        }

        #region SettingMergable
        public DisplaySetting copy()
        {
            var instance = new DisplaySetting();
            instance.TransferInformationDisplayColumnList = new ObservableCollection<TransferInformationDisplayColumn>(this.TransferInformationDisplayColumnList);
            return instance;
        }
        /// <summary>
        /// リストを置き換えるので、変更通知で一覧の列が作り直されます。
        /// </summary>
        public void merge(DisplaySetting settingObject)
        {
            this.TransferInformationDisplayColumnList = new ObservableCollection<TransferInformationDisplayColumn>(settingObject.TransferInformationDisplayColumnList);
        }
        #endregion
    }
}
