namespace LabScavsLauncher {
    /// <summary>
    /// The tests' release key, compiled in place of src/ReleaseKey.cs: its private half is
    /// release-key.xml beside this file, so the tests can sign the releases they publish.
    /// </summary>
    public static class ReleaseKey {
        public const string Id="98152548e81f6563";
        public const string Modulus="k2g/S71pifb4uopomlAaVIkQTbk6Y3TomiLAfWm1NXqjsv+O4WzcYVrwB56oNmKH4uyH4mZ+/pvRtxbdYxpljvFMn86GUF+B2cCGwmYtmLzKtt+j5jyleE5i0xdFRm47Wr/1Smsjd9inHZh95fKitIMabZOEDiPG3ruGW1OAobSJuBgn1xytV5eKjbjbHxBy7gCmp+VXhWAZSGC+dT4+nwxsPRf/a5MkLFFjXDN6ZKr2yXJr5ipcC4ELNB/5CTZujKbopohfrNhpWM3UQyhCKyS+sq4yN5fUXOmkrvE13+WvTwdT3on9wKY6vhKwpT20FlgOLUoC7qJrk4X0agaNXw==";
        public const string Exponent="AQAB";}
}
