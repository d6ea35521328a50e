/*
 * Checks a signed release envelope and decides whether it counts as an update. Verify parses the
 * envelope with ContentJson and matches the key id. It verifies an RSA PKCS#1 SHA-256 signature
 * over the base64 payload, then parses the payload and rejects unknown fields, out-of-range values
 * and any platform or build mismatch. The resulting PlatformRelease carries a digest, the SHA-256
 * of the signed payload bytes, which HasUpdate compares with builds already seen. ContentJson is a
 * strict parser yielding dictionaries, lists, strings, longs, doubles, booleans and null.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
namespace VeldeLia.Vehicles {
    public static class PlatformReleaseData {
        /// <summary>
        /// ArtifactLimit is 8 GiB and UnpackedLimit is 24 GiB.
        /// </summary>
        public const int EnvelopeLimit = 65536, SaveContract = 1; public const long ArtifactLimit = 8589934592L, UnpackedLimit = 25769803776L;
        public static string Hash(byte[] bytes){using(SHA256 sha=SHA256.Create()) return Hex(sha.ComputeHash(bytes));}
        public static string FileHash(string path){using(SHA256 sha=SHA256.Create()) using(FileStream s=File.OpenRead(path)) return Hex(sha.ComputeHash(s));}
        static string Hex(byte[] bytes){return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant();}
        /// <summary>
        /// Requires 64 lowercase hex characters, so an uppercase hash fails.
        /// </summary>
        public static bool Digest(string value){return value!=null&&Regex.IsMatch(value,"^[a-f0-9]{64}$");}
        public static PlatformRelease Verify(string envelope,PlatformUpdateTrust trust,string platform,int currentBuild){
            // Size is measured in UTF-8 bytes, the same unit as EnvelopeLimit.
            if(!trust.Usable||envelope==null||Encoding.UTF8.GetByteCount(envelope)>EnvelopeLimit) throw new InvalidDataException("Update trust unavailable or envelope too large");
            // Object rejects unexpected keys only; a missing key is caught when String reads it.
            Dictionary<string,object> root=ContentJson.Object(ContentJson.Parse(envelope),"keyId","payload","signature");
            if(ContentJson.String(root,"keyId")!=trust.keyId) throw new InvalidDataException("Unknown release signing key");
            byte[] payloadBytes=Convert.FromBase64String(ContentJson.String(root,"payload")),sig=Convert.FromBase64String(ContentJson.String(root,"signature"));
            byte[] mod=Convert.FromBase64String(trust.modulus),exp=Convert.FromBase64String(trust.exponent);
            // Modulus of 256–512 bytes means 2048–4096-bit keys. The signature must be exactly
            // modulus length, and the exponent 1–4 bytes.
            if(payloadBytes.Length>EnvelopeLimit||mod.Length<256||mod.Length>512||sig.Length!=mod.Length||exp.Length<1||exp.Length>4) throw new InvalidDataException("Invalid signing parameters");
            // The signature covers the raw payload bytes, and no payload field is read until it
            // verifies.
            using(RSA rsa=RSA.Create()){rsa.ImportParameters(new RSAParameters{Modulus=mod,Exponent=exp}); if(!rsa.VerifyData(payloadBytes,sig,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1)) throw new InvalidDataException("Release signature rejected");}
            // The strict decoder throws on invalid UTF-8 inside a signed payload.
            string payload=new UTF8Encoding(false,true).GetString(payloadBytes); Dictionary<string,object> p=ContentJson.Object(ContentJson.Parse(payload),"schemaVersion","platform","channel","build","version","artifactUrl","bytes","sha256","saveContract","contentSchemas","executable","unpackedBytes","maxFiles","packageId","purpose");
            // Any payload carrying a purpose field is refused, whatever its value.
            if(p.ContainsKey("purpose")) throw new InvalidDataException("Verification packages cannot enter a production launcher");
            // Build must fit 1..int.MaxValue before the cast below.
            long build=ContentJson.Number(p,"build"); if(build<1||build>int.MaxValue) throw new InvalidDataException("Invalid release build");
            // The digest hashes the exact signed bytes, so the same build with different payload
            // bytes yields a different identity.
            PlatformRelease r=new PlatformRelease{schemaVersion=Checked(p,"schemaVersion"),platform=ContentJson.String(p,"platform"),channel=ContentJson.String(p,"channel"),build=(int)build,version=ContentJson.String(p,"version"),artifactUrl=ContentJson.String(p,"artifactUrl"),bytes=ContentJson.Number(p,"bytes"),sha256=ContentJson.String(p,"sha256"),saveContract=Checked(p,"saveContract"),digest=Hash(payloadBytes)};
            // contentSchemas must be exactly [1,2] as integers; [2,1] or [1,2,3] is refused.
            List<object> schemas=p["contentSchemas"] as List<object>; if(schemas==null||schemas.Count!=2||!(schemas[0] is long)||!(schemas[1] is long)||(long)schemas[0]!=1||(long)schemas[1]!=2) throw new InvalidDataException("Unsupported content schemas"); r.contentSchemas=new int[]{1,2};
            // The build must be strictly newer than currentBuild, and the version 1–64 characters.
            if(r.schemaVersion!=1||r.platform!=platform||r.channel!="direct"||r.build<=currentBuild||r.version.Length<1||r.version.Length>64||r.bytes<1||r.bytes>ArtifactLimit||!Digest(r.sha256)||r.saveContract!=SaveContract||!trust.Allows(r.artifactUrl)) throw new InvalidDataException("Incompatible release");
            // Windows releases need the fixed executable name, an unpacked size up to
            // UnpackedLimit and 1–100000 files, and must not carry packageId.
            if(platform=="windows-x64"){r.executable=ContentJson.String(p,"executable");r.unpackedBytes=ContentJson.Number(p,"unpackedBytes");r.maxFiles=Checked(p,"maxFiles"); if(r.executable!="ApexDragRacing.exe"||r.unpackedBytes<1||r.unpackedBytes>UnpackedLimit||r.maxFiles<1||r.maxFiles>100000||p.ContainsKey("packageId")) throw new InvalidDataException("Invalid Windows release");}
            else if(platform=="android"){r.packageId=ContentJson.String(p,"packageId");if(!Regex.IsMatch(r.packageId,"^[A-Za-z][A-Za-z0-9_]*(\\.[A-Za-z][A-Za-z0-9_]*)+$")||p.ContainsKey("executable")||p.ContainsKey("unpackedBytes")||p.ContainsKey("maxFiles")) throw new InvalidDataException("Invalid Android release");}
            else throw new InvalidDataException("Unsupported release platform");
            return r;
        }
        /// <summary>
        /// Accepts 0..int.MaxValue, so a negative or oversized number throws instead of wrapping.
        /// </summary>
        static int Checked(Dictionary<string,object> p,string key){long v=ContentJson.Number(p,key);if(v<0||v>int.MaxValue) throw new InvalidDataException("Release integer out of range");return (int)v;}
        /// <summary>
        /// True only when every flag is false.
        /// </summary>
        public static bool SafeToInstall(bool loading,bool launch,bool pvp,bool race,bool busy,bool session,bool recovery,bool purchase,bool garage,bool pendingRace){return !loading&&!launch&&!pvp&&!race&&!busy&&!session&&!recovery&&!purchase&&!garage&&!pendingRace;}
        /// <summary>
        /// Example with installed 5 and highest 7: build 4 returns false, build 6 throws as a
        /// downgrade, and build 7 with the recorded digest returns true. A highestBuild of 0 skips
        /// the highest-digest check.
        /// </summary>
        public static bool HasUpdate(PlatformRelease release,int installedBuild,int highestBuild,string highestDigest,string installedDigest=null){
            // One positive integer cannot name two different immutable release
            // payloads.
            if((release.build==highestBuild&&highestBuild>0&&release.digest!=highestDigest)||(release.build==installedBuild&&!string.IsNullOrEmpty(installedDigest)&&release.digest!=installedDigest))throw new InvalidDataException("Release build identity reused");
            // Reuse is checked before the build comparisons, so a same-build release with a
            // different digest throws instead of returning false.
            if(release.build<=installedBuild)return false;if(release.build<highestBuild)throw new InvalidDataException("Release downgrade rejected");return true;
        }
    }

    // Small RFC 8259 parser.
    public static class ContentJson {
        /// <summary>
        /// Does not require any listed key to be present.
        /// </summary>
        public static Dictionary<string,object> Object(object value,params string[] keys){
            Dictionary<string,object> result=value as Dictionary<string,object>; if(result==null||Array.Exists(result.Keys.ToArray(),k=>Array.IndexOf(keys,k)<0)) throw new InvalidDataException("Unknown content field");
            return result;
        }
        public static string String(Dictionary<string,object> d,string key){object v;string s;if(!d.TryGetValue(key,out v)||(s=v as string)==null) throw new InvalidDataException("Content string required");return s;}
        /// <summary>
        /// Only integers parsed as long pass; 1.0 or 1e3 are parsed as doubles and rejected here.
        /// </summary>
        public static long Number(Dictionary<string,object> d,string key){object v;if(!d.TryGetValue(key,out v)||!(v is long)) throw new InvalidDataException("Content integer required");return (long)v;}
        /// <summary>
        /// Anything but whitespace after the first value is rejected.
        /// </summary>
        public static object Parse(string json){Parser p=new Parser(json);object v=p.Value(0);p.White();if(p.index!=json.Length)throw new InvalidDataException("Trailing JSON");return v;}
        sealed class Parser {
            readonly string json; public int index=0;
            public Parser(string text){json=text??throw new InvalidDataException("Missing JSON");}
            /// <summary>
            /// Only the four JSON whitespace characters are skipped.
            /// </summary>
            public void White(){while(index<json.Length&&" \r\n\t".Contains(json[index])) index++;}
            char Take(){if(index>=json.Length)throw new InvalidDataException("Truncated JSON");return json[index++];}
            string Text(){if(Take()!='"')throw new InvalidDataException("Expected string");StringBuilder b=new StringBuilder();while(true){char c=Take();if(c=='"')return b.ToString();if(c<0x20)throw new InvalidDataException("JSON control character");if(c=='\\'){c=Take();if(c=='u'){string h="";for(int i=0;i<4;i++)h+=Take();ushort code;if(!ushort.TryParse(h,NumberStyles.HexNumber,null,out code))throw new InvalidDataException("Bad JSON escape");c=(char)code;}else{int e="\"\\/bfnrt".IndexOf(c);if(e<0)throw new InvalidDataException("Bad JSON escape");c="\"\\/\b\f\n\r\t"[e];}}b.Append(c);}}
            public object Value(int depth){
                // Root is depth 0; any value nested below depth 16 throws.
                White();if(depth>16||index>=json.Length)throw new InvalidDataException("Invalid JSON depth");char c=json[index];
                if(c=='"')return Text();
                if(c=='{'){index++;var d=new Dictionary<string,object>();White();if(index<json.Length&&json[index]=='}'){index++;return d;}
                    // A missing colon and a repeated key both throw.
                    do{White();string k=Text();White();if(Take()!=':'||d.ContainsKey(k))throw new InvalidDataException("Duplicate JSON key");d.Add(k,Value(depth+1));White();c=Take();if(c=='}')return d;}while(c==',');
                    throw new InvalidDataException("Bad JSON object");
                }
                if(c=='['){index++;var a=new List<object>();White();if(index<json.Length&&json[index]==']'){index++;return a;}
                    // The size check runs before each add, so an array may hold at most 4097
                    // elements.
                    do{if(a.Count>4096)throw new InvalidDataException("JSON array too large");a.Add(Value(depth+1));White();c=Take();if(c==']')return a;}while(c==',');
                    throw new InvalidDataException("Bad JSON array");
                }
                // Literals are matched as exact prefixes at the current position.
                foreach(string word in new string[]{"true","false","null"}) if(index+word.Length<=json.Length&&json.Substring(index,word.Length)==word){index+=word.Length;return word=="null"?null:word=="true";}
                // "12" yields 12L and "1.5" yields 1.5. "01" is refused, and "9223372036854775808"
                // overflows long, so it becomes a double.
                int start=index;if(c=='-')index++;while(index<json.Length&&"0123456789.eE+-".Contains(json[index]))index++;string n=json.Substring(start,index-start);long whole;double d2;if(Regex.IsMatch(n,"^-?(0|[1-9][0-9]*)$")&&long.TryParse(n,out whole))return whole;if(!Regex.IsMatch(n,"^-?(0|[1-9][0-9]*)(\\.[0-9]+)?([eE][+-]?[0-9]+)?$")||!double.TryParse(n,NumberStyles.Float,CultureInfo.InvariantCulture,out d2)||double.IsNaN(d2)||double.IsInfinity(d2))throw new InvalidDataException("JSON number required");return d2;
            }
        }
    }
}
