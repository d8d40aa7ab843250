/*
 * Reads a passphrase-protected SECSH private key file and exposes it through SharpSSH's Identity
 * interface for public-key authentication. The constructor does all the work. It checks the BEGIN
 * line, collects the possibly multi-line comment and Base64-decodes the body up to the END line.
 * It then validates the magic number and header lengths, decrypts the key block with a
 * passphrase-derived 3DES key when one is used, and parses RSA or DSA values into .NET parameter
 * structures plus a public key blob. After construction the key is already plain, so decrypt
 * simply reports success, and getSignature hashes data with SHA-1 and signs it with the stored
 * parameters.
 */
using jp.torlatix.ex;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Tamir.SharpSsh.jsch;
using System.Numerics;

namespace jp.torlatix.app.tunnel.ssh
{
    /// <summary>
    /// SharpSSHのID情報機能を使って、パスフレーズがかかったSECSHの秘密鍵を読み込めるようにしたクラス。
    /// </summary>
    public class SECSHIdentityFile : Identity
    {
        /// <summary>秘密鍵の冒頭に常にある値</summary>
        private const int MAGIC_NUMBER = 0x3F6FF9EB;

        //結局プロパティにしないで直接触る所があるので。
        /// <summary>PEM形式から変換してきたデコード後のバイト。生データです。</summary>
        private byte[] PrivateKeyBinary;

        /// <summary>終端に署名を入れたデータ全体。</summary>
        private byte[] SignatureBlob;

        /// <summary>
        /// RSAの本体。
        /// SECSH形式のデータを変換する必要があったので、作って保持しておいている。
        /// </summary>
        private RSAParameters RSAParameters;

        /// <summary>
        /// DSAの本体。
        /// SECSH形式のデータを変換する必要があったので、作って保持している。
        /// </summary>
        private DSAParameters DSAParameters;

        public String FilePath { get; private set; }
        public String SSHPublicKeyType { get; private set; }
        public String Comment { get; private set; }
        /// <summary>
        /// Starts true and is cleared only by setPassphrase; isEncrypted reports it.
        /// </summary>
        private Boolean _isEncrypted = true;

        public SECSHIdentityFile(String filePath, String passPhrase)
        {
            this.FilePath = filePath;

            byte[] fileBinary = null;

            //
            // 各行から値を抜き取っていきます。
            //
            using (StreamReader secReader = (new FileInfo(filePath)).OpenText())
            {
                //ssh.comの新しい形式、秘密鍵宣言行。
                String line = secReader.ReadLine();
                // The line must match exactly, so a file with leading spaces or a different header
                // text is rejected with the user-facing exception.
                if (line == null || line != "---- BEGIN SSH2 ENCRYPTED PRIVATE KEY ----")
                {
                    throw new PrilaNorException("SECSH（ssh.com）形式の秘密鍵ではありません。");
                }

                //リーディングコメント行を下部で加工して取得。
                line = secReader.ReadLine();
                // The Comment line is mandatory; if it is missing, or the file ends here,
                // construction throws.
                if (line == null || line.StartsWith("Comment: ") == false)
                {
                    throw new PrilaNorException("コメント行が見つかりませんでした。コメントがない場合でも行は必要です。");
                }
                var tmpStr = line.Substring("Comment: ".Length);
                StringBuilder strBuilder = new StringBuilder();
                // A trailing backslash marks a continued comment: the backslash is dropped, CRLF
                // is appended and the next line is read. For example, a comment line ending in ab\
                // followed by the line cd yields ab, CRLF, cd.
                while (tmpStr.EndsWith(@"\"))
                {
                    strBuilder.Append(tmpStr.Substring(0, tmpStr.Length - @"\".Length) + "\r\n");
                    line = secReader.ReadLine();
                    if (line == null)
                    {
                        break;
                    }
                    tmpStr = line;
                }
                // If the file ends right after a continuation, line is null and nothing more is
                // appended, so the comment ends with the CRLF that was added.
                strBuilder.Append(line == null ? null : tmpStr);
                this.Comment = strBuilder.ToString();

                //秘密鍵本体を下部で加工して取得。
                strBuilder = new StringBuilder();
                // Every line up to the END marker is joined without separators and decoded as one
                // Base64 string; FromBase64String throws FormatException on invalid input.
                while ((line = secReader.ReadLine()) != null)
                {
                    if (line == "---- END SSH2 ENCRYPTED PRIVATE KEY ----")
                    {
                        //秘密鍵本体解釈。
                        fileBinary = Convert.FromBase64String(strBuilder.ToString());
                        break;
                    }
                    else
                    {
                        strBuilder.Append(line);
                        continue;
                    }
                }
            }
            // fileBinary is set only when the END marker was reached, so a truncated file ends up
            // here.
            if (fileBinary == null)
            {
                throw new PrilaNorException("秘密鍵の終了ポイントが検出されませんでした。期待したフォーマットになっていません。");
            }

            //
            // 暗号化アルゴリズムを指定しているブロックを解析し、鍵を作る
            //
            byte[] nakedPrivKeyBin;
            using (SSHStream ssh = new SSHStream(new MemoryStream(fileBinary)))
            {
                //秘密鍵の最初の4バイトは識別番号。
                int magicNumberBin = ssh.readInt32();
                if (magicNumberBin != MAGIC_NUMBER)
                {
                    throw new PrilaNorException("ファイルのバイナリの解析に失敗しました。バイナリ最初の識別値が一致しませんでした。");
                }

                //次のデータは暗号に関する情報がいっぱい。
                int binLength = ssh.readInt32();
                String nakedPrivKeyType = ssh.readString();
                String ciphAlgo = ssh.readString();
                int nakedPrivKeyLength = ssh.readInt32();
                // The check below requires binLength to equal the key block length plus 12 + type
                // length + 4 + cipher length + 4. That matches the two leading ints and 4-byte
                // length prefixes before each name and before the block. For example, a
                // 20-character type with 3des-cbc gives 48 + nakedPrivKeyLength.
                var nakedPrivKeyTmp = ssh.readCertainly(nakedPrivKeyLength);

                //数字固定部。
                if (binLength - nakedPrivKeyLength != 12 + nakedPrivKeyType.Length + 4 + ciphAlgo.Length + 4)
                {
                    throw new PrilaNorException("エンコード箇所の長さの整合性があっていません。");
                }

                //
                // 鍵データの公開鍵情報を解釈している入口部分。
                // ssh-dssか、ssh-rsaの違い、数値の書式の違いを吸収します。
                //

                //秘密鍵タイプの取得
                if (nakedPrivKeyType.StartsWith(@"if-modn{sign{rsa-"))
                {
                    // Only the prefix is compared, so any type name beginning this way maps to
                    // ssh-rsa. The name set here selects the parsing branch below and is what
                    // getAlgName reports.
                    this.SSHPublicKeyType = "ssh-rsa";
                    //RSAの秘密鍵
                }
                else if (nakedPrivKeyType.StartsWith(@"dl-modp{sign{dsa-"))
                {
                    this.SSHPublicKeyType = "ssh-dss";
                    //DSAの秘密鍵
                }
                else
                {
                    throw new PrilaNorException(String.Format("未サポートの公開鍵タイプが指定されました。報告があればサポートできるかも？[{0}]", nakedPrivKeyType));
                }

                //読み込んだ鍵データの暗号化に使用されているもの。
                if (ciphAlgo == "none")
                {
                    // With cipher none the block is used exactly as read, and passPhrase is not
                    // consulted.
                    nakedPrivKeyBin = nakedPrivKeyTmp;
                }
                else if (ciphAlgo == "3des-cbc")
                { //3DESの暗号解除用のアルゴリズムを使って復号。引数渡してる先で鍵サイズも固定されています。
                    MD5 provMD5 = new MD5CryptoServiceProvider();
                    int outputMaxSize = provMD5.HashSize / 8;
                    int key_len = 24; //ここで使う3DESの鍵は固定長。長さで情報を管理していません。
                    byte[] crypt_key = new byte[key_len];
                    byte[] tmp = new byte[key_len + outputMaxSize];//数字固定。
                    int j = 0;
                    // passPhrase must not be null on this path, because GetBytes throws
                    // ArgumentNullException for null.
                    var pPhraseBin = Encoding.UTF8.GetBytes(passPhrase);
                    // tmp2 holds the passphrase followed by every digest produced so far, so each
                    // round hashes the passphrase plus all earlier output.
                    byte[] tmp2 = new byte[key_len + outputMaxSize + pPhraseBin.Length];
                    Buffer.BlockCopy(pPhraseBin, 0, tmp2, j, pPhraseBin.Length);
                    // MD5 yields 16 bytes per round. Round one puts MD5(passphrase) at offset 0
                    // and round two puts MD5(passphrase followed by that digest) at offset 16. j
                    // then reaches 32, which is not below 24, so the loop stops and the first 24
                    // of those 32 bytes become the key.
                    while (j < key_len)
                    {
                        provMD5.Initialize();
                        var hashedPass = provMD5.ComputeHash(tmp2, 0, pPhraseBin.Length + j);
                        Buffer.BlockCopy(hashedPass, 0, tmp, j, hashedPass.Length);
                        Buffer.BlockCopy(hashedPass, 0, tmp2, pPhraseBin.Length + j, hashedPass.Length);
                        j += outputMaxSize;
                    }
                    Buffer.BlockCopy(tmp, 0, crypt_key, 0, crypt_key.Length);
                    var tDES = new TripleDESCryptoServiceProvider();
                    tDES.Key = crypt_key;
                    tDES.Mode = CipherMode.CBC;
                    // Zeros padding neither checks nor strips padding on decryption, so a wrong
                    // passphrase produces garbage bytes here rather than an exception; the length
                    // check after decryption is what can catch it.
                    tDES.Padding = PaddingMode.Zeros;
                    tDES.IV = new byte[8];
                    //
                    // 公開鍵ファイルの後ろの方にある、秘密鍵付与情報を複合します。
                    //
                    var nakedInput = new MemoryStream(nakedPrivKeyTmp);
                    using (CryptoStream decrStream = new CryptoStream(nakedInput, tDES.CreateDecryptor(), CryptoStreamMode.Read))
                    { //中は暗号化された鍵なので、これでしこしこ読んでいって読んだ分を復号化してくれるストリームクラス。
                        // The output buffer is sized to the ciphertext, since CBC decryption with
                        // Zeros padding keeps the length unchanged.
                        nakedPrivKeyBin = new byte[nakedPrivKeyTmp.Length];
                        decrStream.Read(nakedPrivKeyBin, 0, nakedPrivKeyTmp.Length);
                    }
                }
                else
                {
                    throw new PrilaNorException(String.Format("未サポートの暗号化アルゴリズムです。報告があればサポートできるかも？[{0}]", ciphAlgo));
                }
            }
            this.PrivateKeyBinary = nakedPrivKeyBin; //秘密鍵をフィールドに格納。

            //
            // 鍵の解釈。鍵のタイプを判断し、各パラメーターを取り出す。
            //
            using (SSHStream keySSH = new SSHStream(new MemoryStream(nakedPrivKeyBin)))
            {
                // The first int gives the length of the parameter data. For example, a value of
                // 600 in a 596-byte buffer fails because 604 > 596, which is typical of a wrong
                // passphrase or a damaged file.
                int paddingCheckLen = keySSH.readInt32();
                if (4 + paddingCheckLen > nakedPrivKeyBin.Length)
                {
                    throw new PrilaNorException("鍵の各パラメーターの合計長がパディングを考慮しても長すぎます。");
                }

                byte[][] keyParameters;
                if (this.SSHPublicKeyType == "ssh-rsa")
                {
                    // The file stores the RSA values in the order e, d, n, u, q, p, which differs
                    // from the blob order built below.
                    var rsaE = keySSH.readMpintAsKeyParameter(); //指数部
                    var rsaD = keySSH.readMpintAsKeyParameter(); //指数部
                    var rsaN = keySSH.readMpintAsKeyParameter(); //公開鍵RSA
                    var rsaInverseQ = keySSH.readMpintAsKeyParameter(); //逆Q mod P
                    var rsaQ = keySSH.readMpintAsKeyParameter(); //巨大素data部（２つ）
                    var rsaP = keySSH.readMpintAsKeyParameter(); //巨大素data部（２つ）
                    // This order (type, exponent, modulus) is the ssh-rsa public key blob layout,
                    // so it must not change.
                    keyParameters = new byte[][] {
                            Encoding.UTF8.GetBytes(this.SSHPublicKeyType),
                            convertMpintPositive(rsaE.copy()),
                            convertMpintPositive(rsaN.copy())
                            //これらの順番は重要です。
                        };
                    // Exponent, Modulus, P and Q are passed as read, while D and InverseQ are
                    // left-padded to the lengths of the modulus and P. For example, a 255-byte D
                    // with a 256-byte modulus gains one leading zero byte.
                    this.RSAParameters = new RSAParameters
                    {
                        Exponent = rsaE,
                        D = padLeft(rsaD, rsaN.Length),
                        Modulus = rsaN,
                        InverseQ = padLeft(rsaInverseQ, rsaP.Length),
                        P = rsaP,
                        Q = rsaQ
                    };
                    //特別版（SSH専用なのでDP＆DQを計算しておく）
                    var d = rsaD.copy();
                    var q = rsaQ.copy();
                    var p = rsaP.copy();
                    // BigInteger reads little-endian two's complement, so each value first gains a
                    // zero byte when its top bit is set and is then reversed. For example, the
                    // single byte 0x80 becomes 00 80, then 80 00 when reversed, which reads as 128
                    // rather than -128.
                    d = convertMpintPositive(d);
                    p = convertMpintPositive(p);
                    q = convertMpintPositive(q);
                    Array.Reverse(d);
                    Array.Reverse(p);
                    Array.Reverse(q);
                    // DP is d mod (p - 1) and DQ is d mod (q - 1): the CRT exponents that
                    // RSAParameters requires but that the six values read from the file do not
                    // include.
                    this.RSAParameters.DP = (new BigInteger(d) % (new BigInteger(p) - 1)).ToByteArray();
                    this.RSAParameters.DQ = (new BigInteger(d) % (new BigInteger(q) - 1)).ToByteArray();
                    // ToByteArray returns little-endian bytes, with a sign byte when the top bit is
                    // set and no leading zeros, so each is cut or zero-filled to the length of P or Q
                    // that the CSP needs, then reversed to the big-endian order RSAParameters expects.
                    Array.Resize(ref this.RSAParameters.DP, rsaP.Length);
                    Array.Resize(ref this.RSAParameters.DQ, rsaQ.Length);
                    Array.Reverse(this.RSAParameters.DP);
                    Array.Reverse(this.RSAParameters.DQ);
                }
                else if (this.SSHPublicKeyType == "ssh-dss")
                {
                    int intZeroCheck = keySSH.readInt32(); //実験で分かってるのはここが０。たまに０以外が来ることがあって それがなにか確認したいのです。
                    if (intZeroCheck != 0)
                    {
                        throw new PrilaNorException(String.Format("DSAの鍵パラメーター読んでたらなんか、一般的じゃない？値が出てきました。なんの値か不明なので停止します。[{0}]", intZeroCheck));
                    }
                    // The DSA values are read in the order p, g, q, y, x, while the public blob
                    // below lists p, q, g, y.
                    var dsaP = keySSH.readMpintAsKeyParameter();
                    var dsaG = keySSH.readMpintAsKeyParameter();
                    var dsaQ = keySSH.readMpintAsKeyParameter();
                    var dsaY = keySSH.readMpintAsKeyParameter();
                    var dsaX = keySSH.readMpintAsKeyParameter(); //秘密鍵
                    keyParameters = new byte[][] {
                            Encoding.UTF8.GetBytes(this.SSHPublicKeyType),
                            convertMpintPositive(dsaP.copy()),
                            convertMpintPositive(dsaQ.copy()),
                            convertMpintPositive(dsaG.copy()),
                            convertMpintPositive(dsaY.copy())
                            //これらの順番は重要です。
                        };
                    // G and Y take the length of P and X takes the length of Q; for example, a
                    // 19-byte X with a 20-byte Q gains one leading zero byte.
                    this.DSAParameters = new DSAParameters
                    {
                        P = dsaP,
                        G = padLeft(dsaG, dsaP.Length),
                        Q = dsaQ,
                        Y = padLeft(dsaY, dsaP.Length),
                        X = padLeft(dsaX, dsaQ.Length)
                    };
                }
                else
                {
                    throw new PrilaNorException(String.Format("未サポートの秘密鍵アルゴリズムです。報告があればサポートできるかも？[{0}]", this.SSHPublicKeyType));
                }
                // getPublicKeyBlob returns this value, so the type name and public values above,
                // in their listed order, are what SharpSSH sees as the public key.
                this.SignatureBlob = SSHStream.generateSSHFragment(keyParameters); //ここで出来てるやつらを実際にパース場所に格納。
            }

        }
        private static byte[] convertMpintPositive(byte[] bytes)
        {
            // Prepends a zero byte when the first byte's top bit is set, so 80 01 becomes 00 80 01
            // and reads as positive; otherwise the same array is returned. An empty array throws
            // IndexOutOfRangeException.
            if ((bytes[0] & 0x80) == 0x80)
            { //マスクビットが立ってたら増やして、０で開始したことにして突っ込む。
                byte[] newBytes = new byte[bytes.Length + 1];
                Buffer.BlockCopy(bytes, 0, newBytes, 1, bytes.Length);
                bytes = newBytes;
            }
            return bytes;
        }
        /// <summary>
        /// The file keeps each value without leading zero bytes, but the CSP wants the key's fixed
        /// lengths, so the value is zero-filled on the left to the given length.
        /// </summary>
        private static byte[] padLeft(byte[] bytes, int length)
        {
            // If bytes is longer than length, the destination offset is negative and BlockCopy
            // throws; when the lengths are equal the bytes are copied unchanged.
            var padded = new byte[length];
            Buffer.BlockCopy(bytes, 0, padded, length - bytes.Length, bytes.Length);
            return padded;
        }

        /// <summary>
        /// 復号する。読み込み時に復号済みなので常に成功。
        /// </summary>
        /// <returns>処理成功</returns>
        public Boolean decrypt()
        {
            return true;
        }

        /// <summary>
        /// ssh-rsa等のアルゴリズム形式を取得する。
        /// </summary>
        /// <returns></returns>
        public String getAlgName()
        {
            return this.SSHPublicKeyType;
        }

        /// <summary>
        /// ファイルの場所を取得する。
        /// </summary>
        /// <returns></returns>
        public String getName()
        {
            return this.FilePath;
        }

        /// <summary>
        /// フィンガープリント生成に使用される公開鍵情報を取得する。ここでは署名データ（生データ）。
        /// </summary>
        /// <returns></returns>
        public byte[] getPublicKeyBlob()
        {
            return this.SignatureBlob;
        }

        /// <summary>
        /// 生メッセージ、署名付き。
        /// </summary>
        /// <param name="session"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public byte[] getSignature(Session session, byte[] data)
        {
            byte[] sig;
            if (this.SSHPublicKeyType == "ssh-rsa")
            {
                //データのハッシュを計算。
                SHA1CryptoServiceProvider sha1Pro = new SHA1CryptoServiceProvider();
                // Writing data through a CryptoStream into Stream.Null feeds it to the SHA-1
                // provider, and disposing the stream finalizes the hash so the formatter can take
                // it from the provider.
                using (CryptoStream cs = new CryptoStream(Stream.Null, sha1Pro, CryptoStreamMode.Write))
                {
                    cs.Write(data, 0, data.Length);
                }

                //鍵を読み込む。
                RSACryptoServiceProvider provider = new RSACryptoServiceProvider();
                // The import needs complete, length-consistent CRT values, which is why the
                // constructor computed DP and DQ and padded D and InverseQ.
                provider.ImportParameters(this.RSAParameters);
                RSAPKCS1SignatureFormatter sf = new RSAPKCS1SignatureFormatter(provider);
                sf.SetHashAlgorithm("SHA-1");

                //署名データにしてやる。
                sig = sf.CreateSignature(sha1Pro);
            }
            else if (this.SSHPublicKeyType == "ssh-dss")
            {
                //データのハッシュを計算。
                SHA1CryptoServiceProvider sha1Pro = new SHA1CryptoServiceProvider();
                using (CryptoStream cs = new CryptoStream(Stream.Null, sha1Pro, CryptoStreamMode.Write))
                {
                    cs.Write(data, 0, data.Length);
                }

                //鍵を読み込む。
                DSACryptoServiceProvider provider = new DSACryptoServiceProvider();
                provider.ImportParameters(this.DSAParameters);
                // The DSA formatter returns r and s concatenated, 40 bytes with SHA-1.
                DSASignatureFormatter dsf = new DSASignatureFormatter(provider);
                dsf.SetHashAlgorithm("SHA1");
                //署名データにしてやる。
                sig = dsf.CreateSignature(sha1Pro);
            }
            else
            {
                throw new PrilaNorException("未サポートの公開鍵タイプです。");
            }
            // The returned value wraps the algorithm name together with the raw signature, for
            // example ssh-rsa followed by the PKCS#1 signature bytes.
            byte[][] keys = new byte[][] { Encoding.UTF8.GetBytes(this.SSHPublicKeyType), sig };
            return SSHStream.generateSSHFragment(keys);
        }

        /// <summary>
        /// SECSHでパスワードはひとまとまりで保存されているので、setPassphraseが呼ばれるまではtrue。
        /// </summary>
        /// <returns></returns>
        public Boolean isEncrypted()
        {
            return this._isEncrypted;
        }

        /// <summary>
        /// 暗号化されていない扱いにする。
        /// </summary>
        /// <param name="passphrase"></param>
        /// <returns></returns>
        public Boolean setPassphrase(String passphrase)
        {
            // The argument is ignored because the key was already decrypted with the constructor's
            // passphrase; the call only makes isEncrypted report false.
            this._isEncrypted = false;
            return true;
        }
    }
}
