/*
 * Wraps one port number for the list box, whose ToString builds its Japanese label, e.g. 8080
 * gives "TCPポート 8080番".
 */
using System.Text;

namespace LTServiceManager
{
	class DisplayItem
	{
		public readonly int PortNumber;

		public DisplayItem(int portNumber) {
			PortNumber = portNumber;
		}

		public override string ToString() {
			StringBuilder sb = new StringBuilder();
			sb.Append("TCPポート ");
			sb.Append(PortNumber.ToString());
			sb.Append("番");
			return sb.ToString();
		}
	}
}
