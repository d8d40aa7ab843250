using System.ComponentModel;
using Tamir.SharpSsh.jsch;

namespace jp.torlatix.app.tunnel.data
{
    /// <summary>
    /// 一覧の1行。転送プロファイルと、その接続状態・接続中のセッションです。
    /// </summary>
    public class TransferInformation : INotifyPropertyChanged
    {
        public TransferProfile Profile { get; private set; }

        public string Name
        {
            get { return Profile.Name; }
        }

        private State _State = State.未接続;
        public State State
        {
            get { return _State; }
            set
            {
                _State = value;
                this.RaisePropertyChanged("State");
            }
        }

        /// <summary>接続中のセッション。未接続ならnullです。</summary>
        public Session Session { get; set; }

        public TransferInformation(TransferProfile profile)
        {
            Profile = profile;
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
    }
}
