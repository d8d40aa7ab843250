/*
 * Defines a six-value connection state with three predicates that sort states into connectable,
 * locked and connected groups. It also defines a transfer profile: a plain holder for SSH host,
 * user, authentication and forwarding values. Every property setter on the profile goes through
 * one helper that stores the value and raises PropertyChanged with the property's name. A
 * containing setting can therefore subscribe once per profile and learn of any edit to any field.
 */
using jp.torlatix.ex;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace jp.torlatix.app.tunnel.data
{
    /// <summary>
    /// 接続状態を表します。
    /// </summary>
    public enum State
    {
        /// <summary>未接続</summary>
        [Description("未接続")]
        未接続,

        /// <summary>接続済み</summary>
        [Description("接続済み")]
        接続済み,

        /// <summary>接続中</summary>
        [Description("接続中")]
        接続中,

        /// <summary>切断中</summary>
        [Description("切断中")]
        切断中,

        /// <summary>接続失敗</summary>
        [Description("接続失敗")]
        接続失敗,

        /// <summary>編集中</summary>
        [Description("編集中")]
        編集中
    }

    /// <summary>
    /// Stateの拡張。
    /// </summary>
    public static class StateExtensionMethods
    {
        /// <summary>
        /// Stateが接続出来る状態かどうかを判断します。
        /// 未接続か接続失敗状態かどうかです。
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        public static bool isConnectable(this State state)
        {
            // 接続済み, 接続中, 切断中 and 編集中 all return false, so a profile that is connected or in
            // transition cannot start a new connection.
            return state == State.未接続 || state == State.接続失敗;
        }
        /// <summary>
        /// Stateが編集してはいけない状態かを判断します。
        /// 接続中・編集中・切断中かどうかです。
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        public static bool isLocked(this State state)
        {
            // 未接続, 接続済み and 接続失敗 fall to the default branch, so a connected profile is not locked,
            // even though it is also not connectable.
            switch (state)
            {
                case State.接続中:
                case State.編集中:
                case State.切断中:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Stateが接続済み状態かどうかを判断します。
        /// 接続済みかどうかです。
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        public static bool isConnected(this State state)
        {
            return state == State.接続済み;
        }
    }

    /// <summary>
    /// 転送プロファイル。SSHの接続先と認証、ローカルポートフォワードの設定です。
    /// パスワード・パスフレーズ・ホスト証明書がnullのときは保存されていません。
    /// </summary>
    public class TransferProfile : INotifyPropertyChanged
    {
        private string _Name;
        public string Name { get { return _Name; } set { setProperty(ref _Name, value); } }

        private string _TunnelHost;
        public string TunnelHost { get { return _TunnelHost; } set { setProperty(ref _TunnelHost, value); } }

        /// <summary>
        /// Defaults to 22, the standard SSH port, for profiles built without an explicit value,
        /// including ones deserialized without this element.
        /// </summary>
        private int _TunnelPort = 22;
        public int TunnelPort { get { return _TunnelPort; } set { setProperty(ref _TunnelPort, value); } }

        private string _TunnelUser;
        public string TunnelUser { get { return _TunnelUser; } set { setProperty(ref _TunnelUser, value); } }

        /// <summary>
        /// isPasswordAuthType and isPublicKeyAuthType are independent flags; nothing in this class
        /// forces exactly one of them to be true.
        /// </summary>
        private bool _isPasswordAuthType;
        public bool isPasswordAuthType { get { return _isPasswordAuthType; } set { setProperty(ref _isPasswordAuthType, value); } }

        private string _TunnelPassword;
        public string TunnelPassword { get { return _TunnelPassword; } set { setProperty(ref _TunnelPassword, value); } }

        private bool _isPublicKeyAuthType;
        public bool isPublicKeyAuthType { get { return _isPublicKeyAuthType; } set { setProperty(ref _isPublicKeyAuthType, value); } }

        /// <summary>SECSH（ssh.com）形式の秘密鍵ファイルのパス</summary>
        private string _TunnelPrivateKeyFile;
        public string TunnelPrivateKeyFile { get { return _TunnelPrivateKeyFile; } set { setProperty(ref _TunnelPrivateKeyFile, value); } }

        private string _TunnelPassphrase;
        public string TunnelPassphrase { get { return _TunnelPassphrase; } set { setProperty(ref _TunnelPassphrase, value); } }

        private int _LocalPort;
        public int LocalPort { get { return _LocalPort; } set { setProperty(ref _LocalPort, value); } }

        private string _RemoteHost;
        public string RemoteHost { get { return _RemoteHost; } set { setProperty(ref _RemoteHost, value); } }

        private int _RemotePort;
        public int RemotePort { get { return _RemotePort; } set { setProperty(ref _RemotePort, value); } }

        private string _JSchHost;
        public string JSchHost { get { return _JSchHost; } set { setProperty(ref _JSchHost, value); } }

        private string _JSchHostKeyType;
        public string JSchHostKeyType { get { return _JSchHostKeyType; } set { setProperty(ref _JSchHostKeyType, value); } }

        private string _JSchHostKeyFingerPrint;
        public string JSchHostKeyFingerPrint { get { return _JSchHostKeyFingerPrint; } set { setProperty(ref _JSchHostKeyFingerPrint, value); } }

        /// <summary>
        /// Raised by every property setter; TransferProfileSetting subscribes to it on each profile
        /// in its list to set its isChanged flag.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Assigns and notifies unconditionally, even when the new value equals the old one, so
        /// assigning Name its current value still raises PropertyChanged and still marks the owning
        /// setting changed. CallerMemberName fills propertyName with the calling property, for
        /// example "TunnelPort" when called from that setter.
        /// </summary>
        private void setProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this,
                    new PropertyChangedEventArgs(propertyName));
            }
        }
    }

}
