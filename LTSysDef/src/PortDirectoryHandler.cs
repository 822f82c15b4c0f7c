/*
 * Converts port numbers to names of the form LTPort[n] and back. It also works on such directories
 * under DataManager's data root: it lists their ports, checks whether a port exists, and moves a
 * port's directory into a numbered backup under "deleted".
 */
using System;
using System.IO;
using System.Collections;

namespace LTSysDef
{
    public class PortDirectoryHandler
    {
        private const string header = "LTPort";
        private const string numberOpen = "[";
        private const string numberClose = "]";

        /// <summary>
        /// "LTPort[***]" から "***"の数値を取り出す。
        /// "LTPort[***]"が指定されていない場合は -1 を返す
        /// </summary>
        /// <param name="name">"LTPort[***]"の文字列</param>
        /// <returns>取り出した数値</returns>
        public static Int32 GetPortNumberFromListTeiServiceName(String name)
        {
            //"["から"]"までの文字列を返す
            Int32 indexOpen = name.IndexOf(numberOpen);
            // Both searches find the first bracket. For "LTPort[80]", open is 6 and close is 9, so
            // Substring(7, 2) gives "80".
            Int32 indexClose = name.IndexOf(numberClose);
            if (indexOpen < 0)
            {
                return -1;
            }
            if (indexClose < 0)
            {
                return -1;
            }
            // Adjacent brackets such as "LTPort[]", or a "]" before the "[", give -1.
            if ((indexClose - indexOpen) <= 1)
            {
                return -1;
            }
            // A non-number, or one beyond Int32 range, gives -1 as well.
            try
            {
                // Parse accepts a sign and surrounding spaces, so "LTPort[-5]" gives -5.
                return Int32.Parse(name.Substring(indexOpen + 1, indexClose - indexOpen - 1));
            }
            catch (FormatException)
            {
                return -1;
            }
            catch (OverflowException)
            {
                return -1;
            }
        }

        public static bool IsListTeiServiceName(String name)
        {
            //エラー判定
            if (name.StartsWith(PortDirectoryHandler.header) == false)
            {
                return false;
            }
            // A failed parse (-1), zero and negative numbers are all rejected. Any text after "]"
            // is not checked, so "LTPort[80]x" passes.
            if (PortDirectoryHandler.GetPortNumberFromListTeiServiceName(name) <= 0)
            {
                return false;
            }
            return true;
        }

        public static String CreateListTeiServiceName(Int32 portNumber)
        {
            return header + numberOpen + Convert.ToString(portNumber) + numberClose;
        }

        public static bool IsCreatedPortNumber(Int32 portNumber)
        {
            DataManager dm = new DataManager();

            // The wildcard only narrows the listing, and each name is still validated. The method
            // returns on the first match.
            System.IO.DirectoryInfo[] dis = dm.DataRootDirectory.GetDirectories("LTPort*");
            foreach (System.IO.DirectoryInfo di in dis)
            {
                if (IsListTeiServiceName(di.Name))
                {
                    if (portNumber == GetPortNumberFromListTeiServiceName(di.Name))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public static Int32[] GetPorts()
        {
            ArrayList values = new ArrayList();

            DataManager dm = new DataManager();
            // Every subdirectory is checked. The same port can appear twice, for example from
            // "LTPort[80]" and "LTPort[080]".
            string[] dirs = System.IO.Directory.GetDirectories(dm.DataRootDirectory.FullName);
            foreach (string dir in dirs)
            {
                string name = Path.GetFileName(dir);

                if(IsListTeiServiceName(name))
                {
                    values.Add(GetPortNumberFromListTeiServiceName(name));
                }
            }

            return (Int32[])values.ToArray(typeof(Int32));
        }

        public static void BackupPortFiles(Int32 portNumber)
        {
            DataManager dm = new DataManager();

            string name = CreateListTeiServiceName(portNumber);
            string current = Path.Combine(dm.DataRootDirectory.FullName, name);

            //"deleted" ディレクトリにバックアップを作成
            string deleted = Path.Combine(dm.DataRootDirectory.FullName, "deleted");
            if (System.IO.Directory.Exists(deleted) == false)
            {
                System.IO.Directory.CreateDirectory(deleted);
            }

            // Tries _backup_0, _backup_1, and so on, and takes the first free name, so existing
            // backups are never overwritten. If the port directory does not exist, Move throws.
            for (int i = 0; true; i++)
            {
                string backup = Path.Combine(deleted, name + "_backup_" + Convert.ToString(i));
                if (System.IO.Directory.Exists(backup) == false)
                {
                    System.IO.Directory.Move(current, backup);
                    break;
                }
            }
        }

    }
}
