/*
 * Holds the name, download size and compression flag read from one package element of the bundle
 * data file, used to total download sizes.
 */
using System;
using System.Xml.Linq;

namespace InstallerUI.Model
{
    public class BundlePackage
    {

        public string Name { get; set; }

        public long PackageSize { get; set; }

        public bool Compressed { get; set; }

        private XElement element;

        public BundlePackage(XElement element)
        {
            this.element = element;
            Name = element.Attribute("Package").Value;
            PackageSize = long.Parse(element.Attribute("DownloadSize").Value);
            // Only the exact value "yes" counts as compressed.
            Compressed = element.Attribute("Compressed").Value == "yes";
        }
    }
}
