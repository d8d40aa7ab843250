using System.Windows;

namespace jp.torlatix.app.tunnel
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
    }
}
