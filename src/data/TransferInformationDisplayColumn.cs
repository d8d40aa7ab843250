namespace jp.torlatix.app.tunnel.data
{
    /// <summary>
    /// 一覧に表示できる列です。各値にはApp.xamlの「値の名前＋GridViewColumn」のリソースが必要です。
    /// </summary>
    public enum TransferInformationDisplayColumn
    {
        Name,
        State,
        TunnelHost,
        LocalPort,
        RemoteHost,
        RemotePort
    }
}
