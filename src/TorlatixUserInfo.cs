/*
 * Supplies SSH credentials and host-key decisions to the SharpSsh JSch library by implementing its
 * UserInfo interface. The password and passphrase prompts first check the profile's authentication
 * type. They then use the secret saved on the TransferProfile, or ask for it in a
 * SimpleInputWindow on the UI dispatcher. The answer is kept in a private field that the matching
 * getter returns later. promptYesNo parses the library's host-key message and compares it with the
 * key type and fingerprint recorded on the profile. It asks the user only when the key is new or
 * has changed.
 */
using System;
using System.Text.RegularExpressions;
using Tamir.SharpSsh.jsch;
using jp.torlatix.app.tunnel.data;
using jp.torlatix.ui;
using System.Windows;

namespace jp.torlatix.app.tunnel
{
    public class TorlatixUserInfo : UserInfo
    {
        /// <summary>
        /// The prompt methods read Profile directly, so this object must be built with the
        /// profile-taking constructor before any prompt is called.
        /// </summary>
        private TransferProfile Profile = null;
        private string Passphrase = null;
        private string Password = null;

        public TorlatixUserInfo()
        {
        }

        public TorlatixUserInfo(TransferProfile tp)
        {
            Profile = tp;
        }

        public string getPassphrase()
        {
            // This stays null until promptPassphrase has succeeded.
            return Passphrase;
        }

        public string getPassword()
        {
            return Password;
        }

		public bool promptPassphrase(string message)
		{
			// When the profile does not use public-key authentication, the method declines and
			// Passphrase is left unset.
			if (!Profile.isPublicKeyAuthType)
			{
				return false;
			}

			if (Profile.TunnelPassphrase == null)
			{
				Func<bool> r = () =>
				{
					var window = new SimpleInputWindow();
					window.Title = "パスフレーズ入力";
					window.Message = "パスフレーズを入力してください。";
					window.isUseText = true;
					window.isUseCheck = true;
					window.CheckMessage = "パスフレーズを保存する";
					window.Owner = App.Current.MainWindow;
					window.ShowDialog();
					if (window.isDecided)
					{
						Passphrase = window.Text;
						// Only a checked box stores the passphrase on the profile, so later
						// connections skip the dialog; otherwise it lives only in this object.
						if (window.isChecked)
						{
							Profile.TunnelPassphrase = window.Text;
						}
						return true;
					}
					else
					{
						return false;
					}
				};
				// The window is created inside the lambda so that it is built on the UI thread
				// that the dispatcher runs it on.
				return invokeDialog(r);
			}
			else
			{
				Passphrase = Profile.TunnelPassphrase;
				return true;
			}
		}

		public bool promptPassword(string message)
        {
			if (!Profile.isPasswordAuthType)
			{
				return false;
			}

			if (Profile.TunnelPassword == null)
			{
				Func<bool> r = () =>
				{
					var window = new SimpleInputWindow();
					window.Title = "パスワード入力";
					window.Message = "パスワードを入力してください。";
					window.isUseText = true;
					window.isUseCheck = true;
					window.CheckMessage = "パスワードを保存する";
					window.Owner = App.Current.MainWindow;
					window.ShowDialog();
					if (window.isDecided)
					{
						Password = window.Text;
						if (window.isChecked)
						{
							Profile.TunnelPassword = window.Text;
						}
						return true;
					}
					else
					{
						return false;
					}
				};
				return invokeDialog(r);
			}
			else
			{
				Password = Profile.TunnelPassword;
				return true;
			}
		}

		public bool promptYesNo(string message)
        {
			string host;
			string keyType;
			string fingerPrint;
			string urgeMessage;

			// The message text alone decides whether this is a first-time host or a changed key.
			if (message.EndsWith("Are you sure you want to continue connecting?"))
			{
				//初回のトンネル接続のみ
				string pat = @"^The authenticity of host '(.*)' can't be established\.\n(.+) key fingerprint is (.*)\.\nAre you sure you want to continue connecting\?$";
				// The groups give the host, key type and fingerprint. For example, "The
				// authenticity of host 'h' can't be established.\nRSA key fingerprint is
				// aa:bb.\n..." yields "h", "RSA" and "aa:bb".
				var m = Regex.Match(message, pat, RegexOptions.Multiline);
				host = m.Groups[1].Value;
				keyType = m.Groups[2].Value;
				fingerPrint = m.Groups[3].Value;
			}
			else if (message.EndsWith("Do you want to delete the old key and insert the new key?"))
			{
				string pat = @"^WARNING: REMOTE HOST IDENTIFICATION HAS CHANGED!\nIT IS POSSIBLE THAT SOMEONE IS DOING SOMETHING NASTY!\nSomeone could be eavesdropping on you right now \(man-in-the-middle attack\)!\nIt is also possible that the (.*) host key has just been changed\.\nThe fingerprint for the (.*) key sent by the remote host is\n(.*)\.\nPlease contact your system administrator\.\nAdd correct host key in (.*) to get rid of this message\.\nDo you want to delete the old key and insert the new key\?$";
				var m = Regex.Match(message, pat, RegexOptions.Multiline);
				host = null;
				keyType = m.Groups[2].Value;
				fingerPrint = m.Groups[3].Value;
				throw new PrilaNorException("この分岐に入ることはありません。→SSHサーバーの証明書変更検出");
			}
			else
			{
				//ここに入ることは無いはず
				return false;
			}

			// Both values being null means no key has ever been accepted for this profile.
			if (Profile.JSchHostKeyType == null && Profile.JSchHostKeyFingerPrint == null)
			{
				//初回の接続
				urgeMessage = string.Format("プロファイル「{0}」は、ホスト「{1}」に接続しようとしています。\r正しいサーバーへの接続かどうか証明書タイプと拇印を確認してください。\r証明書タイプ「{2}」\r拇印「{3}」", Profile.Name, Profile.TunnelHost, keyType, fingerPrint);
			}
			else if(Profile.JSchHostKeyType == keyType && Profile.JSchHostKeyFingerPrint == fingerPrint)
			{
				//前回記録した証明書タイプ／拇印と同じなので確認は求めない
				return true;
			}
			else
			{
				//前回記録した証明書タイプ／拇印と違うので確認を求める
				urgeMessage = string.Format("プロファイル「{0}」は、ホスト「{1}」に接続しようとしています。\rサーバーの証明書が前回の証明書タイプ／拇印と変わっているようです。問題ないか確認してください。\r証明書タイプ「{2}」\r拇印「{3}」", Profile.Name, Profile.TunnelHost, keyType, fingerPrint);
			}

			Func<bool> r = () =>
			{
				var window = new SimpleInputWindow();
				window.Title = "トンネル接続先の証明書確認";
				window.Message = urgeMessage;
				window.Owner = App.Current.MainWindow;
				window.ShowDialog();
				// Accepting records the host, key type and fingerprint on the profile, so the same
				// key is accepted silently next time; closing without deciding returns false.
				if (window.isDecided)
				{
					if (host != null)
					{
						Profile.JSchHost = host;
					}
					else
					{
						throw new PrilaNorException("この分岐に入ることはありません。→JSchで検出されたホスト名がnull");
					}
					Profile.JSchHostKeyType = keyType;
					Profile.JSchHostKeyFingerPrint = fingerPrint;
					return true;
				}
				else
				{
					return false;
				}
			};
			return invokeDialog(r);
        }

        /// <summary>
        /// Shows a dialog on the UI dispatcher. Kept apart so that a saved answer never needs WPF loaded.
        /// </summary>
        private static bool invokeDialog(Func<bool> r)
        {
            // Dispatcher.Invoke runs the dialog synchronously on the UI thread and blocks the
            // calling thread until it returns the lambda's result.
            return App.Current.Dispatcher.Invoke(r);
        }

        public void showMessage(string message)
        {
        }
    }
}
