// Replacement for the maker's TorlatixLibrary (jp.torlatix.ex), which can't be had:
// only the members PrilaNor calls.
using System;
using System.IO;
using System.Xml.Serialization;

namespace jp.torlatix.ex
{
    /// <summary>
    /// 設定オブジェクトをXMLファイルに読み書きします。
    /// </summary>
    public static class EXMLSerializer
    {
        /// <summary>
        /// ファイルからtypeのオブジェクトを読み込みます。ファイルがなければnullです。
        /// </summary>
        public static object loadXML(FileInfo file, Type type)
        {
            file.Refresh();
            if (!file.Exists)
            {
                return null;
            }
            using (var stream = file.OpenRead())
            {
                return new XmlSerializer(type).Deserialize(stream);
            }
        }

        /// <summary>
        /// オブジェクトをXMLで書き込みます。フォルダーがなければ作ります。
        /// </summary>
        public static void saveXML(FileInfo file, object obj)
        {
            file.Directory.Create();
            using (var stream = file.Create())
            {
                new XmlSerializer(obj.GetType()).Serialize(stream, obj);
            }
        }
    }

    public static class ByteArrayExtensionMethods
    {
        /// <summary>
        /// 同じバイトを持つ新しい配列を返します。
        /// </summary>
        public static byte[] copy(this byte[] bytes)
        {
            return (byte[])bytes.Clone();
        }
    }
}
