/*
 * Holds the list of transfer profiles together with one isChanged flag that becomes true on any
 * edit. An edit is replacing the list, any collection change on it, or a property change on a
 * profile in it. The list setter moves the collection subscription and the per-profile
 * subscriptions from the old list to the new one. The collection handler does the same for items
 * as they enter and leave the list. The settings manager saves when isChanged is set and then
 * clears it. copy and merge wrap the same profile objects in a fresh collection.
 */
using jp.torlatix.app.tunnel.data;
using jp.torlatix.setting;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Xml.Serialization;

namespace jp.torlatix.app.tunnel.setting
{
    [XmlRoot("TransferProfileSetting")]
    public class TransferProfileSetting : INotifyPropertyChanged, SettingMergable<TransferProfileSetting>
    {
        private ObservableCollection<TransferProfile> _TransferProfileList;
        public ObservableCollection<TransferProfile> TransferProfileList
        {
            get { return _TransferProfileList; }
            // value must not be null, because the subscription below dereferences it.
            set
            {
                if (_TransferProfileList != null)
                {
                    _TransferProfileList.CollectionChanged -= profileListChanged;
                    foreach (var profile in _TransferProfileList)
                    { //開放
                        profile.PropertyChanged -= profileChanged;
                    }
                }
                _TransferProfileList = value;
                _TransferProfileList.CollectionChanged += profileListChanged;
                foreach (var profile in _TransferProfileList)
                { //追加されたプロパティについても変更通知を受け取るようにする。
                    profile.PropertyChanged += profileChanged;
                }
                // This also fires when the constructor installs the initial empty list, which is
                // why the constructor clears the flag afterwards.
                isChanged = true;
                this.RaisePropertyChanged("TransferProfileList");
            }
        }

        /// <summary>
        /// Move is not in the switch: the items stay in the list, so their subscriptions are left
        /// alone, but the flag below is still set.
        /// </summary>
        private void profileListChanged(Object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Reset:
                    // OldItems and NewItems are null for actions that carry none (Add has no
                    // OldItems, for example), so each is checked before it is iterated.
                    if (e.OldItems != null)
                    {
                        foreach (TransferProfile profile in e.OldItems)
                        { //開放
                            profile.PropertyChanged -= profileChanged;
                        }
                    }
                    if (e.NewItems != null)
                    {
                        foreach (TransferProfile profile in e.NewItems)
                        { //追加されたプロパティについても変更通知を受け取るようにする。
                            profile.PropertyChanged += profileChanged;
                        }
                    }
                    break;
            }
            isChanged = true;
        }

        private void profileChanged(Object sender, PropertyChangedEventArgs e)
        {
            isChanged = true;
        }

        public bool isChanged { get; set; }

        public TransferProfileSetting()
        {
            //デフォルトの設定
            TransferProfileList = new ObservableCollection<TransferProfile>();
            // Cleared after the list setter so that a freshly constructed setting starts out
            // unchanged.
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
        /// <summary>
        /// The new collection holds the same TransferProfile objects as this one. Editing a profile
        /// through the copy therefore changes it here too and marks both settings changed; only
        /// list membership is independent.
        /// </summary>
        public TransferProfileSetting copy()
        {
            var instance = new TransferProfileSetting();
            //一時コレクションからプロパティにぶっこむと、プロパティが持つコレクションが変わって通知できる感じかと。
            instance.TransferProfileList = new ObservableCollection<TransferProfile>(this.TransferProfileList);
            return instance;
        }
        /// <summary>
        /// 現在が反映されているところに手を触れずにデータコピーする。
        /// </summary>
        /// <param name="settingObject"></param>
        public void merge(TransferProfileSetting settingObject)
        {
            //自動変更通知適用
            this.TransferProfileList = new ObservableCollection<TransferProfile>(settingObject.TransferProfileList);
        }
        #endregion
    }
}
