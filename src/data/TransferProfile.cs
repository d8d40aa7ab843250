using jp.torlatix.ex;
using System.ComponentModel;
using System.Xml.Serialization;

namespace jp.torlatix.app.tunnel.data
{
    /// <summary>
    /// 接続状態を表します。
    /// </summary>
    public enum State
    {
        /// <summary>未接続</summary>
        [Description("未接続")]
        未接続,

        /// <summary>接続済み</summary>
        [Description("接続済み")]
        接続済み,

        /// <summary>接続中</summary>
        [Description("接続中")]
        接続中,

        /// <summary>切断中</summary>
        [Description("切断中")]
        切断中,

        /// <summary>接続失敗</summary>
        [Description("接続失敗")]
        接続失敗,

        /// <summary>編集中</summary>
        [Description("編集中")]
        編集中
    }

    /// <summary>
    /// Stateの拡張。
    /// </summary>
    public static class StateExtensionMethods
    {
        /// <summary>
        /// Stateが接続出来る状態かどうかを判断します。
        /// 未接続か接続失敗状態かどうかです。
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        public static bool isConnectable(this State state)
        {
            return state == State.未接続 || state == State.接続失敗;
        }
        /// <summary>
        /// Stateが編集してはいけない状態かを判断します。
        /// 接続中・編集中・切断中かどうかです。
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        public static bool isLocked(this State state)
        {
            switch (state)
            {
                case State.接続中:
                case State.編集中:
                case State.切断中:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Stateが接続済み状態かどうかを判断します。
        /// 接続済みかどうかです。
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        public static bool isConnected(this State state)
        {
            return state == State.接続済み;
        }
    }

}
