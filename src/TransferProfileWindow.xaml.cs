using System.Windows;

using jp.torlatix.app.tunnel.data;

namespace jp.torlatix.app.tunnel
{
    /// <summary>
    /// 転送プロファイルの編集画面。OKのときだけプロファイルに書き戻します。
    /// </summary>
    public partial class TransferProfileWindow : Window
    {
        private TransferProfile Profile;

        public TransferProfileWindow(TransferProfile profile)
        {
            InitializeComponent();
            Profile = profile;
            NameBox.Text = profile.Name;
            TunnelHostBox.Text = profile.TunnelHost;
            TunnelPortBox.Text = profile.TunnelPort.ToString();
            TunnelUserBox.Text = profile.TunnelUser;
            PasswordAuthCheck.IsChecked = profile.isPasswordAuthType;
            PublicKeyAuthCheck.IsChecked = profile.isPublicKeyAuthType;
            PrivateKeyFileBox.Text = profile.TunnelPrivateKeyFile;
            LocalPortBox.Text = profile.LocalPort.ToString();
            RemoteHostBox.Text = profile.RemoteHost;
            RemotePortBox.Text = profile.RemotePort.ToString();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            int tunnelPort, localPort, remotePort;
            if (!int.TryParse(TunnelPortBox.Text, out tunnelPort) || !int.TryParse(LocalPortBox.Text, out localPort) || !int.TryParse(RemotePortBox.Text, out remotePort))
            {
                MessageBox.Show("ポート番号は数字で入力してください。");
                return;
            }
            Profile.Name = NameBox.Text;
            Profile.TunnelHost = TunnelHostBox.Text;
            Profile.TunnelPort = tunnelPort;
            Profile.TunnelUser = TunnelUserBox.Text;
            Profile.isPasswordAuthType = PasswordAuthCheck.IsChecked == true;
            Profile.isPublicKeyAuthType = PublicKeyAuthCheck.IsChecked == true;
            Profile.TunnelPrivateKeyFile = PrivateKeyFileBox.Text;
            Profile.LocalPort = localPort;
            Profile.RemoteHost = RemoteHostBox.Text;
            Profile.RemotePort = remotePort;
            DialogResult = true;
        }
    }
}
