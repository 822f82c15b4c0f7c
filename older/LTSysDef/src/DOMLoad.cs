/*
 * Loads an XML document from a file, opening it through FileStreamWithWait so a locked file is
 * retried first.
 */
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Xml.Schema;
using System.Security.Cryptography;


namespace LTSysDef
{
	/// <summary>
	/// Loadクラスの概要の説明です。
	/// </summary>
	public class DOMLoad
	{

		public static XmlDocument FromFile( string filename )
		{
			XmlDocument xmlDoc = new XmlDocument();

			// Other readers may share the file; the using block closes the stream after Load reads
			// it.
			using( FileStream fs = new FileStreamWithWait( filename, FileMode.Open, FileAccess.Read, FileShare.Read ).BaseStream )
			{
				xmlDoc.Load( fs );
			}
			return xmlDoc;
		}
	}
}
