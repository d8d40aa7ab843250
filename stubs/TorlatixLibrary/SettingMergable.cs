// Replacement for the maker's TorlatixLibrary (jp.torlatix.setting), which can't be had.
namespace jp.torlatix.setting
{
    /// <summary>
    /// 複製して編集し、元の設定に反映できる設定オブジェクトです。
    /// </summary>
    public interface SettingMergable<T>
    {
        T copy();
        void merge(T settingObject);
    }
}
