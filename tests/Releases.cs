/*
 * Builds release manifests for tests: it zips files into the folder named by STUB_DOWNLOADS,
 * describes each file by its lower-case SHA-256 and size, and wraps the serialized manifest in a
 * signed envelope. Make derives the notes text and the full package name from the version, so
 * form-1.0 uploads /downloads/releases/form-1.0-full.zip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace LabScavsLauncher.Tests
{
    /// <summary>
    /// Publishes releases into the stand-in server's folder (STUB_DOWNLOADS, set by stubs/serve) and
    /// signs them with the test key. Every release is named by its version, so tests that use
    /// their own versions never touch each other's files.
    /// </summary>
    static class Releases
    {
        public static readonly string Folder = Environment.GetEnvironmentVariable("STUB_DOWNLOADS");
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public static Release Make(string version, Dictionary<string, byte[]> files) =>
            new Release { version = version, notes = "发布说明 " + version, files = List(files), full = Upload(version + "-full", files) };

        /// <summary>
        /// Sizes and hashes are taken from the raw file bytes, not from their zipped form.
        /// </summary>
        public static ReleaseFile[] List(Dictionary<string, byte[]> files) =>
            files.Select(f => new ReleaseFile { path = f.Key, sha256 = Hash(f.Value), size = f.Value.Length }).ToArray();

        /// <summary>Zips the files under the root "game/" into /downloads/releases/name.zip.</summary>
        public static Package Upload(string name, Dictionary<string, byte[]> files)
        {
            var body = new MemoryStream();
            // leaveOpen keeps body usable after the archive is disposed, which is when the zip's
            // central directory is written, so ToArray must come after this block.
            using (var zip = new ZipArchive(body, ZipArchiveMode.Create, true))
                foreach (var f in files) using (var entry = zip.CreateEntry("game/" + f.Key).Open()) entry.Write(f.Value, 0, f.Value.Length);
            var route = "/downloads/releases/" + name + ".zip";
            var bytes = body.ToArray();
            // Folder is joined by plain concatenation, so it must not end in a separator, because
            // the route already starts with one.
            File.WriteAllBytes(Folder + route, bytes);
            return new Package { url = route, sha256 = Hash(bytes), root = "game/", size = bytes.Length };
        }

        public static string Sign(Release release, string keyId = ReleaseKey.Id)
        {
            // The signature covers exactly these UTF-8 bytes, which travel base64-encoded as
            // payload, so a verifier can check them without serializing the manifest again.
            var payload = Encoding.UTF8.GetBytes(json.Serialize(release));
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "release-key.xml")));
                return json.Serialize(new Dictionary<string, string> { { "algorithm", "RSA-SHA256" }, { "keyId", keyId },
                    { "payload", Convert.ToBase64String(payload) }, { "signature", Convert.ToBase64String(rsa.SignData(payload, "SHA256")) } });
            }
        }

        /// <summary>
        /// BitConverter gives pairs such as AB-CD; removing the dashes and lowering the case yields
        /// the 64 hex characters that the manifest compares against.
        /// </summary>
        static string Hash(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
    }
}
