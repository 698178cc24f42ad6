/*
 * Field-only data types describing a release: version, notes, protocol number, a full package, a
 * patch keyed by its fromVersion, and each file's path, SHA-256 hash and size.
 */
namespace LabScavsLauncher
{
    public sealed class ReleaseFile { public string path; public string sha256; public long size; }
    public sealed class Package { public string url; public string sha256; public string root; public long size; }
    public sealed class Patch { public string fromVersion; public Package package; }

    public sealed class Release {
        public string version; public string notes; public string compatibility;
        public int protocol; public Package full; public Patch patch; public ReleaseFile[] files;
    }

    public sealed class Installed {
        public string folder; public string envelope;
    }
}
