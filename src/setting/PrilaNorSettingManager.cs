/*
 * Provides one shared settings object for the application. The constructor derives a title, a
 * version and a per-user settings folder from the executing assembly's file version info. The
 * display and transfer-profile settings are loaded lazily from XML files in that folder the first
 * time each property is read. Each lazy getter combines a loaded flag with a one-slot semaphore so
 * that only one thread loads. The loaded object is published through the property setter, which
 * raises PropertyChanged. The save methods write a file only when its setting reports isChanged.
 * copy builds an editable duplicate, and merge folds one back in and saves it.
 */
using jp.torlatix.ex;
using jp.torlatix.setting;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;

namespace jp.torlatix.app.tunnel.setting
{
    public class PrilaNorSettingManager : INotifyPropertyChanged, SettingMergable<PrilaNorSettingManager>
    {
        /// <summary>
        /// Created during type initialization; the constructor only computes paths, so no file is
        /// read until a setting property is first read.
        /// </summary>
        public static readonly PrilaNorSettingManager Instance = new PrilaNorSettingManager();

        public string Title { get; private set; }
        public string Version { get; private set; }
        /// <summary>
        /// Ends with a directory separator, so file names are appended directly in the constructor.
        /// </summary>
        public string SettingFileDirectory { get; private set; }


        private FileInfo DisplaySettingFile;
        private DisplaySetting _DisplaySetting;
        public DisplaySetting DisplaySetting
        {
            get
            {
                // The outer check skips the semaphore once loading is done. The inner check stops
                // a thread that waited while another thread loaded from loading a second time.
                if (!isDisplaySettingLoaded)
                {
                    DisplaySettingLock.WaitOne();
                    try
                    {
                        if (!isDisplaySettingLoaded)
                        {
                            //読み込くor作ってからプロパティを呼び出して、呼ばせる
                            var loadObj = (DisplaySetting)EXMLSerializer.loadXML(DisplaySettingFile, typeof(DisplaySetting));
                            // When loadXML returns null, a default-constructed setting is used
                            // instead, so the first load never publishes null.
                            if (loadObj == null)
                            {
                                loadObj = new DisplaySetting();
                            }
                            // Goes through the setter rather than the field so listeners receive
                            // PropertyChanged for the newly loaded object.
                            this.DisplaySetting = loadObj;
                        }
                        // The flag is only ever turned on, never reset, so a file changed on disk
                        // after the first read is not read again.
                        isDisplaySettingLoaded = true;
                    }
                    finally
                    {
                        // Released in finally so that a load that throws does not leave the
                        // semaphore at zero and block every later read.
                        DisplaySettingLock.Release();
                    }
                }
                return _DisplaySetting;
            }
            set
            {
                _DisplaySetting = value;
                this.RaisePropertyChanged("DisplaySetting");
            }
        }
        public void saveDisplaySetting()
        {
            // The outer isChanged check avoids locking when nothing changed. The lock on the
            // setting object plus the recheck inside it make two concurrent callers write the file
            // only once.
            if (this.DisplaySetting.isChanged)
            {
                lock (this.DisplaySetting)
                {
                    if (this.DisplaySetting.isChanged)
                    {
                        // The flag is cleared before writing, so an edit made while the file is
                        // being saved sets it again and is written by the next call.
                        this.DisplaySetting.isChanged = false;
                        EXMLSerializer.saveXML(DisplaySettingFile, this.DisplaySetting);
                    }
                }
            }
        }
        private bool isDisplaySettingLoaded = false;
        private Semaphore DisplaySettingLock = new Semaphore(1, 1);
        //入手した注意点
        //オブジェクトを保持するプロパティだと最適化できないとも見える（結局オブジェクトの中を操作するのでオブジェクト自体の変更が検出できない）
        //だからオブジェクトプロパティだと別クラスのプロパティとして実装しなおさないといけないのかもしれない。
        //とりあえずすげー面倒だから、ブール値を利用してロードされたらセットするみたいな感じでどうでしょう。
        //こうすると再読み込みの汎用性が低くて使い捨てですが楽ちんです。

        private FileInfo TransferProfileSettingFile;
        private TransferProfileSetting _TransferProfileSetting;
        public TransferProfileSetting TransferProfileSetting
        {
            get
            {
                // Uses the same double-checked lazy load as DisplaySetting, but with its own flag
                // and semaphore, so the two files load independently.
                if (!isTransferProfileSettingLoaded)
                {
                    TransferProfileSettingLock.WaitOne();
                    try
                    {
                        if (!isTransferProfileSettingLoaded)
                        {
                            //読み込くor作ってからプロパティを呼び出して、呼ばせる
                            var loadObj = (TransferProfileSetting)EXMLSerializer.loadXML(TransferProfileSettingFile, typeof(TransferProfileSetting));
                            if (loadObj == null)
                            {
                                loadObj = new TransferProfileSetting();
                            }
                            this.TransferProfileSetting = loadObj;
                        }
                        isTransferProfileSettingLoaded = true;
                    }
                    finally
                    {
                        TransferProfileSettingLock.Release();
                    }
                }
                return _TransferProfileSetting;
            }
            set
            {
                _TransferProfileSetting = value;
                this.RaisePropertyChanged("TransferProfileSetting");
            }
        }
        public void saveTransferProfileSetting()
        {
            // Uses the same guarded save as saveDisplaySetting; TransferProfileSetting raises the
            // flag whenever its list, or any profile in it, changes.
            if (this.TransferProfileSetting.isChanged)
            {
                lock (this.TransferProfileSetting)
                {
                    if (this.TransferProfileSetting.isChanged)
                    {
                        this.TransferProfileSetting.isChanged = false;
                        EXMLSerializer.saveXML(TransferProfileSettingFile, this.TransferProfileSetting);
                    }
                }
            }
        }
        private bool isTransferProfileSettingLoaded = false;
        private Semaphore TransferProfileSettingLock = new Semaphore(1, 1);

        public PrilaNorSettingManager()
        {
            var asm = Assembly.GetExecutingAssembly();
            var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(asm.Location);
            this.Title = fvi.ProductName;
            this.Version = fvi.FileVersion;

            // With company C and product P taken from the file version info, the folder is
            // LocalApplicationData, then C, then P, each followed by a separator; both XML files
            // sit directly inside it.
            this.SettingFileDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar
                + fvi.CompanyName + Path.DirectorySeparatorChar + fvi.ProductName + Path.DirectorySeparatorChar;
            this.DisplaySettingFile = new FileInfo(this.SettingFileDirectory + "DisplaySetting.xml");
            this.TransferProfileSettingFile = new FileInfo(this.SettingFileDirectory + "TransferProfileSetting.xml");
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
        /// The duplicate gets copies made by each setting's own copy method, which loads this
        /// instance's settings first if needed. Its loaded flags are then set, so its getters
        /// return those copies instead of reading the files.
        /// </summary>
        public PrilaNorSettingManager copy()
        {
            var instance = new PrilaNorSettingManager();
            instance.DisplaySetting = this.DisplaySetting.copy();
            instance.TransferProfileSetting = this.TransferProfileSetting.copy();
            instance.isDisplaySettingLoaded = instance.isTransferProfileSettingLoaded = true;
            return instance;
        }
        /// <summary>
        /// 現在が反映されているところに手を触れずにデータコピーする。
        /// </summary>
        /// <param name="settingObject"></param>
        public void merge(PrilaNorSettingManager settingObject)
        {
            //自動変更通知適用
            this.DisplaySetting.merge(settingObject.DisplaySetting);
            // TransferProfileSetting.merge installs a new list through its setter, which sets
            // isChanged, so the save below writes the profiles file.
            this.TransferProfileSetting.merge(settingObject.TransferProfileSetting);

            //保存もやる。
            this.saveDisplaySetting();
            // Each save is skipped when its setting reports no change since the last write.
            this.saveTransferProfileSetting();
        }
        #endregion

    }
}
