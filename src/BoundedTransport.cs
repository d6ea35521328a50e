/*
 * Downloads signed update manifests and release artifacts over HTTPS, with strict checks on
 * status, redirects, encoding and size. Manifest reads one capped body through Copy. Download
 * fetches the artifact in 8 MiB HTTP range requests through Range and appends each one to a
 * ".partial" file. After each chunk it writes a JSON checkpoint holding the committed length and
 * the SHA-256 of that prefix, so a later call can resume once the kept prefix has been hashed
 * again. Transient failures of a single range are retried with doubling delays, and the finished
 * file is hashed in full before it replaces the target. One HttpClient serves every call until
 * Dispose.
 */
using System.Net; using System.Security.Cryptography;
using System.Net.Http.Headers; namespace VeldeLia.Launcher {
    public sealed class BoundedTransport:IDisposable {
        /// <summary>
        /// Chunk size is also the checkpoint granularity: a resumable committed length is a
        /// multiple of this value unless it equals the full artifact size.
        /// </summary>
        public const int ChunkBytes=8*1024*1024;
        public const int ChunkAttempts=4;
        readonly HttpClient client;
        /// <summary>
        /// Invoked before every checkpoint write, including the initial zero-length one for a fresh
        /// download.
        /// </summary>
        internal Action BeforeCheckpoint;
        /// <summary>
        /// Delay between retries of one range; the default waits on Task.Delay and ends early when
        /// cancel fires.
        /// </summary>
        internal Func<TimeSpan,CancellationToken,Task> Backoff=(TimeSpan delay,CancellationToken cancel)=>Task.Delay(delay,cancel);
        /// <summary>
        /// Binds saved progress to one exact release, so a checkpoint from a different manifest,
        /// URL, size or hash is ignored rather than resumed.
        /// </summary>
        sealed class Checkpoint {public string manifestDigest,url,sha256,prefixSha256;public long bytes,committed;}
        /// <summary>
        /// Marks failures that Download may retry; InvalidDataException and caller cancellation are
        /// not wrapped and so end the download.
        /// </summary>
        sealed class TransientTransfer:IOException {public TransientTransfer(string message,Exception inner=null):base(message,inner){}}
        /// <summary>
        /// Without a custom handler, redirects are not followed, so any 3xx reaches the status
        /// checks and is rejected. The infinite client timeout leaves time limits to the linked
        /// per-request tokens.
        /// </summary>
        public BoundedTransport(HttpMessageHandler handler=null){client=handler==null?new HttpClient(new HttpClientHandler{AllowAutoRedirect=false,AutomaticDecompression=DecompressionMethods.None}):new HttpClient(handler);client.Timeout=System.Threading.Timeout.InfiniteTimeSpan;}
        public async Task<string> Manifest(Vehicles.PlatformUpdateTrust trust,CancellationToken cancel){
            // Caps the manifest fetch at 15 seconds and EnvelopeLimit bytes; the UTF-8 decoder is
            // built to throw on invalid byte sequences.
            using(CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(cancel)){timeout.CancelAfter(TimeSpan.FromSeconds(15));using(MemoryStream data=new MemoryStream()){await Copy(trust.manifestUrl,trust,data,Vehicles.PlatformReleaseData.EnvelopeLimit,timeout.Token);return new System.Text.UTF8Encoding(false,true).GetString(data.ToArray());}}
        }
        public async Task Download(Vehicles.PlatformRelease release,Vehicles.PlatformUpdateTrust trust,string path,Action<long> progress=null,CancellationToken cancel=default){
            // Refuses to fetch unless the artifact URL is allowed, the size is positive and both
            // the file hash and the manifest digest have valid hex form.
            if(!trust.Allows(release.artifactUrl)||release.bytes<1||!Vehicles.PlatformReleaseData.Digest(release.sha256)||!Vehicles.PlatformReleaseData.Digest(release.digest))throw new InvalidDataException("Verified release identity required");
            // All four paths this method touches pass through ReleaseStore.NoLinks before any file
            // is opened.
            string partial=path+".partial";string checkpointPath=partial+".checkpoint.json";ReleaseStore.NoLinks(path);ReleaseStore.NoLinks(partial);ReleaseStore.NoLinks(checkpointPath);ReleaseStore.NoLinks(checkpointPath+".bak");cancel.ThrowIfCancellationRequested();
            // A target that already matches size and hash reports full progress and returns with
            // no network traffic.
            if(File.Exists(path)&&new FileInfo(path).Length==release.bytes&&Vehicles.PlatformReleaseData.FileHash(path)==release.sha256){progress?.Invoke(release.bytes);return;}
            // OpenOrCreate keeps bytes from an earlier attempt, and FileShare.None stops a second
            // download from writing the same partial at once.
            using(FileStream output=new FileStream(partial,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
                // Falls back to the backup checkpoint when the primary is missing, oversized or
                // not valid JSON.
                Checkpoint checkpoint=ReadCheckpoint(checkpointPath)??ReadCheckpoint(checkpointPath+".bak");
                // Resume only when every identity field matches and the committed length is in
                // range, chunk-aligned and no longer than the partial file on disk.
                bool resume=checkpoint!=null&&checkpoint.manifestDigest==release.digest&&checkpoint.url==release.artifactUrl&&checkpoint.bytes==release.bytes&&checkpoint.sha256==release.sha256&&checkpoint.committed>=0&&checkpoint.committed<=release.bytes&&(checkpoint.committed==release.bytes||checkpoint.committed%ChunkBytes==0)&&checkpoint.committed<=output.Length&&Vehicles.PlatformReleaseData.Digest(checkpoint.prefixSha256);
                long committed=resume?checkpoint.committed:0;using(IncrementalHash hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256)){
                    byte[] buffer=new byte[65536];
                    // Rehashes the kept prefix from disk. On a fresh start committed is 0, so
                    // nothing is read and the hash stays at the empty-input value.
                    while(output.Position<committed){cancel.ThrowIfCancellationRequested();int read=output.Read(buffer,0,(int)Math.Min(buffer.Length,committed-output.Position));if(read==0)throw new IOException("Partial checkpoint truncated during verification");hash.AppendData(buffer,0,read);}
                    // A changed prefix throws instead of restarting, so the partial file and its
                    // checkpoint are left in place.
                    if(resume&&Hex(hash.GetCurrentHash())!=checkpoint.prefixSha256)throw new InvalidDataException("Saved download prefix checksum changed; remove the untrusted partial cache before retrying");
                    // Cut the partial file at the committed byte position so
                    // recovery never retains a tail.
                    output.SetLength(committed);output.Position=committed;output.Flush(true);if(!resume)SaveCheckpoint(checkpointPath,release,0,Hex(hash.GetCurrentHash()));progress?.Invoke(committed);
                    // Each pass commits one chunk.
                    while(committed<release.bytes){
                        // Example with 20,000,000 bytes: the ranges are 0–8388607,
                        // 8388608–16777215 and 16777216–19999999, the last of 3,222,784 bytes.
                        long end=Math.Min(release.bytes-1,committed+ChunkBytes-1);byte[] chunk=null;
                        // Delays are 500, 1000 and 2000 ms after attempts 0–2. A TransientTransfer
                        // on the fourth attempt fails the when filter and propagates.
                        for(int attempt=0;attempt<ChunkAttempts;attempt++){try{chunk=await Range(release,committed,end,n=>progress?.Invoke(committed+n),cancel);break;}catch(TransientTransfer)when(attempt+1<ChunkAttempts){await Backoff(TimeSpan.FromMilliseconds(500*(1<<attempt)),cancel);}}
                        // Writes and flushes to disk before extending the hash and saving the
                        // checkpoint, so a checkpoint never counts bytes that were not flushed.
                        cancel.ThrowIfCancellationRequested();await output.WriteAsync(chunk,0,chunk.Length,cancel);output.Flush(true);hash.AppendData(chunk);committed+=chunk.Length;SaveCheckpoint(checkpointPath,release,committed,Hex(hash.GetCurrentHash()));progress?.Invoke(committed);chunk=null;
                    }
                }
            }
            cancel.ThrowIfCancellationRequested();
            // Final full-file check: a wrong size or hash leaves the partial in place and throws.
            if(new FileInfo(partial).Length!=release.bytes||Vehicles.PlatformReleaseData.FileHash(partial)!=release.sha256)throw new InvalidDataException("Release checksum failed");
            ReleaseStore.NoLinks(path);
            // Overwrites any existing file at the target.
            File.Move(partial,path,true);
        }
        /// <summary>
        /// Lowercase output is needed because Digest accepts only lowercase hex.
        /// </summary>
        static string Hex(byte[] bytes){return Convert.ToHexString(bytes).ToLowerInvariant();}
        /// <summary>
        /// Returns null when the file is missing, over 16384 bytes or unparsable, which makes the
        /// caller try the backup or start over.
        /// </summary>
        static Checkpoint ReadCheckpoint(string path){if(!File.Exists(path))return null;if(new FileInfo(path).Length>16384)return null;try{return System.Text.Json.JsonSerializer.Deserialize<Checkpoint>(File.ReadAllText(path),ReleaseStore.Json);}catch(System.Text.Json.JsonException){return null;}}
        /// <summary>
        /// Each save writes a whole new checkpoint through ReleaseStore.Atomic.
        /// </summary>
        void SaveCheckpoint(string path,Vehicles.PlatformRelease release,long committed,string prefix){BeforeCheckpoint?.Invoke();ReleaseStore.Atomic(path,System.Text.Json.JsonSerializer.Serialize(new Checkpoint{manifestDigest=release.digest,url=release.artifactUrl,bytes=release.bytes,sha256=release.sha256,committed=committed,prefixSha256=prefix},ReleaseStore.Json),null);}
        /// <summary>
        /// A 120-second per-range timeout turns into TransientTransfer, while caller cancellation
        /// propagates unchanged. HttpRequestException and plain IOException also become
        /// TransientTransfer.
        /// </summary>
        async Task<byte[]> Range(Vehicles.PlatformRelease release,long start,long end,Action<long> progress,CancellationToken cancel){
            using(CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(cancel)){timeout.CancelAfter(TimeSpan.FromSeconds(120));try{using(HttpRequestMessage request=new HttpRequestMessage(HttpMethod.Get,release.artifactUrl)){request.Headers.Range=new RangeHeaderValue(start,end);request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
                using(HttpResponseMessage response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token)){
                    // 408, 429 and any 5xx are treated as temporary and retried by Download.
                    if((int)response.StatusCode is 408 or 429 or >=500 and <=599)throw new TransientTransfer("Transient HTTP "+(int)response.StatusCode);
                    // The response must be 206 with a Content-Range of exactly start–end over the
                    // release size, no Location header, a matching Content-Length if one is sent,
                    // and identity encoding only.
                    var content=response.Content.Headers.ContentRange;long expected=end-start+1;if(response.StatusCode!=System.Net.HttpStatusCode.PartialContent||response.Headers.Location!=null||content==null||content.Unit!="bytes"||!content.HasRange||content.From!=start||content.To!=end||!content.HasLength||content.Length!=release.bytes||(response.Content.Headers.ContentLength is long length&&length!=expected)||response.Content.Headers.ContentEncoding.Any(e=>!string.Equals(e,"identity",StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("Release range/status/encoding rejected");
                    // Too many bytes is a hard rejection, while too few is retryable. The progress
                    // value counts bytes within this range, and Download adds the committed
                    // offset.
                    using(Stream input=await response.Content.ReadAsStreamAsync(timeout.Token))using(MemoryStream memory=new MemoryStream((int)expected)){byte[] buffer=new byte[65536];long received=0;int read;while((read=await input.ReadAsync(buffer,0,buffer.Length,timeout.Token))>0){received+=read;if(received>expected)throw new InvalidDataException("Release range body exceeds signed bounds");memory.Write(buffer,0,read);progress?.Invoke(received);}if(received!=expected)throw new TransientTransfer("Release range truncated");return memory.ToArray();}
                }}}catch(OperationCanceledException ex)when(!cancel.IsCancellationRequested){throw new TransientTransfer("Release range timed out",ex);}catch(HttpRequestException ex){throw new TransientTransfer("Release connection interrupted",ex);}catch(IOException ex)when(ex is not TransientTransfer){throw new TransientTransfer("Release connection read interrupted",ex);}
            }
        }
        /// <summary>
        /// Counts streamed bytes against limit as well, so a response with no Content-Length is
        /// still capped.
        /// </summary>
        async Task Copy(string url,Vehicles.PlatformUpdateTrust trust,Stream output,long limit,CancellationToken cancel){
            if(!trust.Allows(url))throw new IOException("Release origin rejected");
            using(HttpRequestMessage request=new HttpRequestMessage(HttpMethod.Get,url)){request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
                using(HttpResponseMessage response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancel)){if(response.StatusCode!=System.Net.HttpStatusCode.OK||response.Headers.Location!=null||response.Content.Headers.ContentLength>limit||response.Content.Headers.ContentEncoding.Any(e=>!string.Equals(e,"identity",StringComparison.OrdinalIgnoreCase)))throw new IOException("Redirect, status, encoding or size rejected");using(Stream input=await response.Content.ReadAsStreamAsync(cancel)){byte[] buffer=new byte[65536];long total=0;int read;while((read=await input.ReadAsync(buffer,0,buffer.Length,cancel))>0){total+=read;if(total>limit)throw new IOException("Release exceeds signed size");await output.WriteAsync(buffer,0,read,cancel);}}}
            }
        }
        /// <summary>
        /// Frees the shared client; later calls need a new instance.
        /// </summary>
        public void Dispose(){client.Dispose();}
    }
}
