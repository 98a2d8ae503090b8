using System.Collections.Generic;

namespace PrineLix.Clasess
{
    public class CertificatesInfo
    {
        public string ArchiveUrl { get; set; }

        public List<CertItem> Certificates { get; set; }
    }

    public class CertItem
    {
        public string SerialNumber { get; set; }
        /// <summary>
        /// Stored as int rather than as a store enumeration.
        /// </summary>
        public int StoreName { get; set; }
        public string Name { get; set; }
    }
}
