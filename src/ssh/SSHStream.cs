using System;
using System.IO;
using System.Text;

namespace jp.torlatix.app.tunnel.ssh
{
    /// <summary>
    /// SSHのバイナリ形式（ビッグエンディアンの長さ＋データ）を読み書きするストリームです。
    /// </summary>
    public class SSHStream : IDisposable
    {
        private Stream BaseStream;

        public SSHStream(Stream stream)
        {
            this.BaseStream = stream;
        }

        /// <summary>
        /// ビッグエンディアンの32ビット整数を読み込みます。
        /// </summary>
        public int readInt32()
        {
            var bytes = readCertainly(4);
            return (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3];
        }

        /// <summary>
        /// 32ビットの長さと、その長さの文字列を読み込みます。
        /// </summary>
        public String readString()
        {
            return Encoding.UTF8.GetString(readCertainly(readInt32()));
        }

        /// <summary>
        /// ちょうどlengthバイトを読み込みます。足りなければ例外です。
        /// </summary>
        public byte[] readCertainly(int length)
        {
            var bytes = new byte[length];
            int offset = 0;
            while (offset < length)
            {
                int read = this.BaseStream.Read(bytes, offset, length - offset);
                if (read <= 0)
                {
                    throw new PrilaNorException(String.Format("データが途中で終わっています。{0}バイト必要ですが{1}バイトしかありません。", length, offset));
                }
                offset += read;
            }
            return bytes;
        }

        /// <summary>
        /// ssh.com形式の鍵の整数（32ビットのビット数と、(ビット数+7)/8バイトのビッグエンディアン）を読み込み、そのバイトを返します。
        /// </summary>
        public byte[] readMpintAsKeyParameter()
        {
            int bits = readInt32();
            return readCertainly((bits + 7) / 8);
        }

        /// <summary>
        /// 各部分を32ビットの長さ＋データにして連結します。SSHの公開鍵・署名のブロブの形式です。
        /// </summary>
        public static byte[] generateSSHFragment(byte[][] fragments)
        {
            using (var stream = new MemoryStream())
            {
                foreach (var fragment in fragments)
                {
                    int length = fragment.Length;
                    stream.Write(new byte[] { (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length }, 0, 4);
                    stream.Write(fragment, 0, length);
                }
                return stream.ToArray();
            }
        }

        public void Dispose()
        {
            this.BaseStream.Dispose();
        }
    }
}
