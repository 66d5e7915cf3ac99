/*
 * Declares the content kinds a package can have, the response compression choices, and a package
 * whose type is fixed and whose group name is settable.
 */
using System;

namespace Fenlano.Mscd {
    public enum PackageType {
        None,
        Script,
        Style,
    }
    public enum ResponseCompressionType {
        None,
        GZip,
        Deflate
    }
    public class Package {
        public Package(PackageType type) {
            Type = type;
        }

        public PackageType Type { get; private set; }
        public string GroupName { get; set; }
    }
}
