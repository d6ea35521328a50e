/*
 * Holds the update trust settings and the verified release record; PlatformUpdateTrust decides
 * which URLs may be fetched.
 */
namespace VeldeLia.Vehicles {
    [Serializable] public sealed class PlatformUpdateTrust {
        public bool enabled, automaticDownload; public string manifestUrl="", keyId="", modulus="", exponent=""; public string[] allowedOrigins=Array.Empty<string>();
        /// <summary>
        /// Only absolute https URLs with no user info or fragment pass, and their scheme-host-port
        /// authority must equal an allowedOrigins entry exactly.
        /// </summary>
        public bool Allows(string url){Uri u; return Uri.TryCreate(url,UriKind.Absolute,out u)&&u.Scheme=="https"&&u.UserInfo==""&&u.Fragment==""&&Array.Exists(allowedOrigins??Array.Empty<string>(),o=>string.Equals(o,u.GetLeftPart(UriPartial.Authority),StringComparison.Ordinal));}
        public bool Usable => enabled && Allows(manifestUrl) && !string.IsNullOrEmpty(keyId) && !string.IsNullOrEmpty(modulus) && !string.IsNullOrEmpty(exponent);
    }
    [Serializable] public sealed class PlatformRelease { public int schemaVersion,build,saveContract,maxFiles; public string platform,channel,version,artifactUrl,sha256,executable,packageId,digest; public long bytes,unpackedBytes; public int[] contentSchemas; }
}
