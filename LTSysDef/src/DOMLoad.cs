/*
 * Loads an XML document from a file, opened with retries when its sharing fails, and closes the
 * stream; external resources are not resolved.
 */
using System.IO;
using System.Xml;

namespace LTSysDef
{
    public class DOMLoad
    {
        public static XmlDocument FromFile(string filename)
        {
            XmlDocument d = new XmlDocument();
            d.XmlResolver = null;
            using (Stream s = new FileStreamWithWait(filename, FileMode.Open, FileAccess.Read, FileShare.Read).BaseStream)
            {
                d.Load(s);
            }
            return d;
        }
    }
}
