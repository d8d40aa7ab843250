// Replacement for the maker's TorlatixLibrary (jp.torlatix.ui), which can't be had.
using System.Windows;

namespace jp.torlatix.ui
{
    /// <summary>
    /// アプリケーションのウィンドウの基底クラスです。
    /// </summary>
    public class EWindow : Window
    {
    }
}
