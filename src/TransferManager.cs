using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Tamir.SharpSsh.jsch;

using jp.torlatix.app.tunnel.data;
using jp.torlatix.app.tunnel.setting;
using jp.torlatix.app.tunnel.ssh;

namespace jp.torlatix.app.tunnel
{
    /// <summary>
    /// 転送プロファイルの一覧と、その追加・編集・削除・接続・切断を扱います。
    /// </summary>
    public class TransferManager
    {
        /// <summary>ウィンドウに表示する一覧。プロファイル1つにつき1つです。</summary>
        public ObservableCollection<TransferInformation> TransferInformationList { get; private set; }

        /// <summary>接続に失敗したとき。メッセージはライブラリのものです。</summary>
        public event Action<TransferInformation, string> ConnectionFailed;
        /// <summary>利用者が入力をキャンセルして操作が止まったとき。</summary>
        public event Action<TransferInformation, string> OperationStopped;

        /// <summary>
        /// 設定画面のmergeでコレクションが置き換わるので、毎回設定から取り出します。
        /// </summary>
        private ObservableCollection<TransferProfile> TransferProfileList
        {
            get { return PrilaNorSettingManager.Instance.TransferProfileSetting.TransferProfileList; }
        }

        public TransferManager()
        {
            TransferInformationList = new ObservableCollection<TransferInformation>(TransferProfileList.Select(profile => new TransferInformation(profile)));
        }

        public void add()
        {
            var profile = new TransferProfile();
            if (showProfileWindow(profile))
            {
                TransferProfileList.Add(profile);
                TransferInformationList.Add(new TransferInformation(profile));
            }
        }

        public void edit(TransferInformation ti)
        {
            if (ti.State.isLocked())
            {
                throw new PrilaNorException(string.Format("{0}は{1}なので編集できません。", ti.Name, ti.State));
            }
            var state = ti.State;
            ti.State = State.編集中;
            try
            {
                showProfileWindow(ti.Profile);
            }
            finally
            {
                ti.State = state;
            }
        }

        /// <summary>
        /// プロファイル画面を開きます。WPFを使うのはここだけなので、他の操作はWPFなしで動きます。
        /// </summary>
        private static bool showProfileWindow(TransferProfile profile)
        {
            var window = new TransferProfileWindow(profile);
            window.Owner = App.Current.MainWindow;
            return window.ShowDialog() == true;
        }

        public void remove(TransferInformation ti)
        {
            TransferProfileList.Remove(ti.Profile);
            TransferInformationList.Remove(ti);
        }

        /// <summary>
        /// 接続中にして、別スレッドで接続します。入力ダイアログはUIスレッドで開かれます。
        /// </summary>
        public void connect(TransferInformation ti)
        {
            if (!ti.State.isConnectable())
            {
                throw new PrilaNorException(string.Format("{0}は{1}なので接続できません。", ti.Name, ti.State));
            }
            ti.State = State.接続中;
            new Thread(() => connectSession(ti)) { IsBackground = true }.Start();
        }

        private void connectSession(TransferInformation ti)
        {
            var profile = ti.Profile;
            Session session = null;
            try
            {
                var userInfo = new TorlatixUserInfo(profile);
                var jsch = new JSch();
                if (profile.isPublicKeyAuthType)
                {
                    if (!userInfo.promptPassphrase("Passphrase for " + profile.TunnelPrivateKeyFile))
                    {
                        throw new JSchAuthCancelException("パスフレーズの入力がキャンセルされました。");
                    }
                    jsch.addIdentity(new SECSHIdentityFile(profile.TunnelPrivateKeyFile, userInfo.getPassphrase()));
                }
                session = jsch.getSession(profile.TunnelUser, profile.TunnelHost, profile.TunnelPort);
                session.setUserInfo(userInfo);
                session.connect();
                session.setPortForwardingL(profile.LocalPort, profile.RemoteHost, profile.RemotePort);
                ti.Session = session;
                ti.State = State.接続済み;
            }
            catch (JSchAuthCancelException ex)
            {
                ti.State = State.未接続;
                if (OperationStopped != null)
                {
                    OperationStopped(ti, ex.Message);
                }
            }
            catch (Exception ex)
            {
                if (session != null)
                {
                    session.disconnect();
                }
                ti.State = State.接続失敗;
                if (ConnectionFailed != null)
                {
                    ConnectionFailed(ti, ex.Message);
                }
            }
        }

        public void disconnect(TransferInformation ti)
        {
            if (!ti.State.isConnected())
            {
                throw new PrilaNorException(string.Format("{0}は接続されていません。", ti.Name));
            }
            ti.State = State.切断中;
            try
            {
                ti.Session.disconnect();
            }
            finally
            {
                ti.Session = null;
                ti.State = State.未接続;
            }
        }

        public void disconnectAll()
        {
            foreach (var ti in TransferInformationList.Where(item => item.State.isConnected()).ToList())
            {
                disconnect(ti);
            }
        }

        /// <summary>
        /// 接続中に保存されたホスト証明書やパスワードも含めて書き込みます。
        /// </summary>
        public void save()
        {
            PrilaNorSettingManager.Instance.saveTransferProfileSetting();
        }
    }
}
