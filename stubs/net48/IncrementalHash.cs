// Stand-in for System.Security.Cryptography.IncrementalHash on net48, whose IncrementalHash cannot
// give a running hash (GetCurrentHash). Only the members BoundedTransport and
// ReleaseStore.Fingerprint call; SHA-256 is computed by Portable.BouncyCastle's Sha256Digest.
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Digests;

namespace VeldeLia.Launcher;

public sealed class IncrementalHash : IDisposable
{
    Sha256Digest digest = new();
    public static IncrementalHash CreateHash(HashAlgorithmName name) => name == HashAlgorithmName.SHA256 ? new() : throw new CryptographicException("Only SHA-256 is available");
    public void AppendData(byte[] data) => AppendData(data, 0, data.Length);
    public void AppendData(byte[] data, int offset, int count) => digest.BlockUpdate(data, offset, count);
    public byte[] GetCurrentHash() => Finish(new Sha256Digest(digest));
    public byte[] GetHashAndReset() { var hash = Finish(digest); digest = new(); return hash; }
    static byte[] Finish(Sha256Digest value) { var hash = new byte[value.GetDigestSize()]; value.DoFinal(hash, 0); return hash; }
    public void Dispose() { }
}
