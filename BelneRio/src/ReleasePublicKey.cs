/// <summary>
/// The release signing key, as an RSA public key in .NET's RSAKeyValue XML form.
/// </summary>
internal static class ReleasePublicKey
{
    /// <summary>
    /// Holds only a modulus and an exponent. Replacing it changes which signatures match, so it
    /// must pair with the release signing key.
    /// </summary>
    internal const string Xml = "<RSAKeyValue><Modulus>qMt0N8N6lYdlLtwHnSnlwnjd7mP+NoB8UxaBzCmZqjLXNEscAWMEfhngl2yuwb42OZRCTvVt+p2Iv7Hmv4D0W/Lp6+kd5DfD+efAZaTwovrs1OvYfoJ5vneg3QdW3EFWv9Ko24JBFKO6L4edxyf4NR6V/FNx2VlYke8uQ6HiKM+XFUGS2N05UC/S7xWR7XR4uQayVbys5kkE8BW1OQdY43PNYVK/FWarH44IIRkvIyjEFGdqyQgSJ3V1D80+pxNlcZ3Swlpeb79lzuZXx0oQTDXV8z60Xc3xUrjHGROhD6SJvlLoi7BTGceXddstBy4Wi1S6KcbxT1i64PTfxCV+mVuotkVFv5WVjOIush/hxjbbxCspYIpDxSmeAzDLJqEPt5aY4ZREvqgWOC8QxrRxyShNKW96RxDheegi4EpUm8dgyhWQnq6rjvc/mbkftoyLDWtP5XznzoE5tfaBeJKIdeUI05t1BbRu0/SJbqMnEHAaxT7cYsvkbibrzh4hoIBJ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
