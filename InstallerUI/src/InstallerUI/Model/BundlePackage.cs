using System;
using System.Xml.Linq;

namespace InstallerUI.Model
{
    public class BundlePackage
    {

        public string Name { get; set; }

        public long PackageSize { get; set; }

        public bool Compressed { get; set; }

        private XElement x;

        public BundlePackage(XElement x)
        {
            this.x = x;
            // Each of these attributes must be present; otherwise Value throws a
            // NullReferenceException.
            Name = x.Attribute("Package").Value;
            // The size is parsed in the current culture; a non-numeric value throws a
            // FormatException.
            PackageSize = long.Parse(x.Attribute("DownloadSize").Value);
            Compressed = x.Attribute("Compressed").Value == "yes";
        }
    }
}
