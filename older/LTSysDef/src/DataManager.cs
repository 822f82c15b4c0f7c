/*
 * Finds the root data folder. A path stored under a fixed HKLM registry key wins; otherwise a
 * folder under the common application data directory is used. The Windows service names are kept
 * here as constants.
 */
using System;
using System.IO;

namespace LTSysDef
{
	/// <summary>
	/// DataManager の概要の説明です。
	/// </summary>
	/* v4.0 : 用途別にファイルの保存場所を決定する基盤 */
	public static class DataManager {
		private static string regPath="SOFTWARE\\SellaVio\\ListTei V4.7";
		public const string WindowsServiceDisplayName = "List-Tei Ver4";
		public const string WindowsServiceServiceName = "ListTei4";
		public static string ReadPathFromRegistry() {
			Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey( regPath );
			// A missing key gives null, which DataRootDirectory takes as the signal to use the
			// default path.
			if ( rk == null ) { return null; }
			try {
				return (string)rk.GetValue( "path" );
			}
			finally {
				rk.Close();
			}
		}
		public static void WritePathToRegistry( string path ) {
			Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey( regPath );
			try {
				rk.SetValue( "path", path );
			}
			finally {
				rk.Close();
			}
		}
		public static string GetDefaultPath() {
			return Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData ), @"SellaVio\List-Tei V4.7" );
		}
		public static DirectoryInfo DataRootDirectory {
			get {
				// A key that has no "path" value also gives null, so it falls back to the default
				// as well.
				string path = ReadPathFromRegistry() ?? GetDefaultPath();
				return new DirectoryInfo( path );
			}
		}
	}
}
