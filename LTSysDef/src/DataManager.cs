using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;

namespace LTSysDef
{
    public class DataManager
    {
        /// <summary>
        /// サービスブラウザで表示されているサービス名に使われるもの
        /// </summary>
        public const string WindowsServiceDisplayName = "List-Tei Ver4";

        /// <summary>
        /// システム上で処理されているサービス名
        /// </summary>
        public const string WindowsServiceServiceName = "ListTei4";

        /// <summary>
        /// A service starts with a working directory other than the install folder, so the
        /// executable's own path is used instead.
        /// </summary>
        private static String getProcessDirectory()
        {
            //サービスから起動されるとCurrnetDirectoryがサービスのインストール場所ではないので、こんなことをする。
            // Under Mono the process is the runtime itself, so the folder of this assembly, which the
            // build puts beside the executables, is used.
            return System.IO.Path.GetDirectoryName(typeof(DataManager).Assembly.Location);
        }

        /// <summary>
        /// ルートディレクトリ
        /// </summary>
        public DirectoryInfo DataRootDirectory
        {
            get
            {
                // Builds a new DirectoryInfo each call; the data root is always the folder holding
                // the running executable.
                return new DirectoryInfo(getProcessDirectory());
            }
        }

    }
}
