using System.IO;
using System.Text;
using System.Xml;

namespace XMLFormatCheck.Editor.UI.Forms
{
    /// <summary>
    /// XmlTextWriter that closes every element with a full end tag, so empty values stay &lt;a&gt;&lt;/a&gt;
    /// </summary>
    internal class XmlTextWriterEE : XmlTextWriter
    {
        public XmlTextWriterEE(Stream w, Encoding encoding) : base(w, encoding) { }
        public XmlTextWriterEE(string filename, Encoding encoding) : base(filename, encoding) { }

        public override void WriteEndElement()
        {
            WriteFullEndElement();
        }
    }
}
