/*
 * Registers this engine's implementations of the version, mailing-list-admin and super-admin API
 * interfaces with APIUtility; the version object reports 4.54.0 and a name taken from
 * MagicNumbers.
 */
using ListTeiAPI;
using ListTeiPublicDatatypes;

namespace LTEngine {
	public class InitializeAPI {
		public static void Initialize() {
			APIUtility.Initialize(new ImplementAPIVersion(), new ImplementAPIMLAdmin(), new ImplementAPISuperAdmin());
		}
	}

	public class ImplementAPIVersion : IVersion {
		public VersionInfo GetVersion() {
			return new VersionInfo{ MajorVersion = 4, MinorVersion = 54, SubVersion = 0};
		}

		public string GetVersionString() {
			return MagicNumbers.MyName;
		}
	}
}
