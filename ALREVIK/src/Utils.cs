/*
 * Holds shared helpers: a float π and WriteLog, which appends a time-stamped line to log.txt in
 * the working directory.
 */
using System;
using System.IO;

namespace ALREVIK {
    /// <summary>
    /// ユーティリティクラスです。
    /// </summary>
    public static class Utils {
        /// <summary>
        /// πです。
        /// </summary>
        public const float PI = (float)System.Math.PI;

        /// <summary>
        /// ログファイルにメッセージを書き出します。
        /// </summary>
        /// <param name="message">書き出すメッセージです。</param>
        public static void WriteLog(string message) {
            // Opens, appends and closes on each call, so every message reaches the file at once.
            StreamWriter sw = File.AppendText("log.txt");
            sw.WriteLine("[{0}] {1}", DateTime.Now.ToLongTimeString(), message);
            sw.Close();

        }

    }


}
