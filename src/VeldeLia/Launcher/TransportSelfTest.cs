/*
 * Drives BoundedTransport.Download against an in-memory HTTP handler that serves byte ranges of a
 * seeded random artifact. It injects body resets, error statuses, tampered headers, corrupt or
 * mismatched checkpoints, disk failures and cancellation. Run builds the artifact and a matching
 * PlatformRelease, gives each scenario its own file under root, and reports every expectation
 * through check with a label, while downloads expected to fail are handed to reject. Several
 * scenarios read the .partial file and its .partial.checkpoint.json directly to confirm what was
 * committed.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VeldeLia.Vehicles;
using System.Linq;
namespace VeldeLia.Launcher;
static class TransportSelfTest
{
 /// <summary>
 /// Each request increments Hits and records its Range start, or -1 when it has no Range header. It
 /// then gets the response built by the callback, which receives the request and the hit count
 /// including this one. Cancellation is checked before counting, so a cancelled request never
 /// counts as a hit.
 /// </summary>
 sealed class Handler(Func<HttpRequestMessage,int,HttpResponseMessage> response):HttpMessageHandler
 {public int Hits;public readonly List<long> Starts=[];
  protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken token){token.ThrowIfCancellationRequested();Hits++;Starts.Add(request.Headers.Range?.Ranges.Single().From??-1);return Task.FromResult(response(request,Hits));}
 }
 /// <summary>
 /// Backoff completes at once so retries cost no time, but it still throws on a cancelled token.
 /// </summary>
 static BoundedTransport Transport(Handler handler)=>new(handler){Backoff=(_,cancel)=>{cancel.ThrowIfCancellationRequested();return Task.CompletedTask;}};
 /// <summary>
 /// Reads the committed length from the checkpoint JSON stored beside path, which must exist.
 /// </summary>
 internal static long Committed(string path){using var document=JsonDocument.Parse(File.ReadAllText(path+".partial.checkpoint.json"));return document.RootElement.GetProperty("committed").GetInt64();}
 /// <summary>
 /// Serves reads of at most 1024 bytes and throws IOException once 1024 bytes have been read, so a
 /// response body fails partway through as if the socket reset.
 /// </summary>
 sealed class DropStream(byte[] bytes):MemoryStream(bytes)
 {public override Task<int> ReadAsync(byte[] buffer,int offset,int count,CancellationToken token)
   {if(Position>=1024)throw new IOException("injected socket body reset");return base.ReadAsync(buffer,offset,Math.Min(count,1024),token);}
 }
 public static async Task Run(string root,PlatformUpdateTrust trust,Action<bool,string> check,Func<Func<Task>,string,Task> reject)
 {
  // Two full chunks plus a 317-byte tail; the fixed seed gives the same bytes on every run.
  string File(string name)=>Path.Combine(root,"range-"+name);var data=new byte[2*BoundedTransport.ChunkBytes+317];new Random(1234).NextBytes(data);
  var release=new PlatformRelease{bytes=data.Length,sha256=PlatformReleaseData.Hash(data),digest=new('d',64),artifactUrl="https://example.test/ranged.zip"};
  var tries=new Dictionary<long,int>();var identity=true;
  HttpResponseMessage Response(HttpRequestMessage request,bool drop=false)
  {
   // The range is inclusive at both ends, so From=0 and To=ChunkBytes-1 slice exactly ChunkBytes
   // bytes; the request must carry a single closed range.
   var range=request.Headers.Range!.Ranges.Single();long start=range.From!.Value,end=range.To!.Value;var slice=data.AsSpan((int)start,(int)(end-start+1)).ToArray();
   HttpContent content=drop?new StreamContent(new DropStream(slice)):new ByteArrayContent(slice);content.Headers.ContentRange=new(start,end,data.Length);content.Headers.ContentLength=slice.Length;
   return new(HttpStatusCode.PartialContent){Content=content};
  }
  // Simulates an earlier interrupted download; a metadata object, when given, replaces the default
  // checkpoint record.
  void Prefix(string path,long committed,object? metadata=null)
  {
   System.IO.File.WriteAllBytes(path+".partial",data.AsSpan(0,(int)committed).ToArray());
   System.IO.File.WriteAllText(path+".partial.checkpoint.json",JsonSerializer.Serialize(metadata??new{manifestDigest=release.digest,url=release.artifactUrl,bytes=release.bytes,sha256=release.sha256,committed,prefixSha256=PlatformReleaseData.Hash(data.AsSpan(0,(int)committed).ToArray())}));
  }
  // tries counts attempts per range start. The body at start 0 fails after 1024 bytes on its first
  // try, and start ChunkBytes first gets 503, so three chunks need 2+2+1 = 5 requests. identity
  // stays true only if every request asked for identity encoding.
  Handler handler=new((request,_)=>
  {identity&=request.Headers.AcceptEncoding.Any(v=>v.Value=="identity");long start=request.Headers.Range!.Ranges.Single().From!.Value;tries.TryGetValue(start,out int n);tries[start]=++n;
   if(start==BoundedTransport.ChunkBytes&&n==1)return new(HttpStatusCode.ServiceUnavailable);
   return Response(request,start==0&&n==1);
  });
  string complete=File("drops");using(var net=Transport(handler))await net.Download(release,trust,complete);
  check(handler.Hits==5&&identity&&PlatformReleaseData.FileHash(complete)==release.sha256,"connection reset and503 retry complete exact artifact");check(Committed(complete)==data.Length,"only complete chunk checkpoints reach final size");
  // Every request throws, and the replaced Backoff counts its calls, so four attempts should leave
  // three waits between them and no final file.
  int delays=0;Handler always=new((_,_)=>throw new HttpRequestException("injected connection reset"));
  using(var net=Transport(always)){net.Backoff=(_,_)=>{delays++;return Task.CompletedTask;};await reject(()=>net.Download(release,trust,File("attempts")),"four-attempt bounded failure");}
  check(always.Hits==4&&delays==3&&!System.IO.File.Exists(File("attempts")),"exact retry cap preserves noninstallable partial");
  // The progress callback cancels only once the checkpoint on disk already records one full chunk,
  // so cancellation lands after a flushed commit.
  string restart=File("restart");using var cancel=new CancellationTokenSource();using(var net=Transport(new((request,_)=>Response(request))))
   {await reject(()=>net.Download(release,trust,restart,committed=>{if(committed==BoundedTransport.ChunkBytes&&Committed(restart)==BoundedTransport.ChunkBytes)cancel.Cancel();},cancel.Token),"cancel after flushed chunk");
    check(Committed(restart)==BoundedTransport.ChunkBytes&&!System.IO.File.Exists(restart),"cancel persists exactly one flushed chunk");}
  // Appends three stray bytes past the committed length; the resumed download must drop them,
  // which the final hash check confirms.
  using(var stream=new FileStream(restart+".partial",FileMode.Append))stream.Write(new byte[]{99,98,97});
  Handler resume=new((request,_)=>Response(request));
  // Resuming at ChunkBytes needs only the second chunk and the tail, hence two requests.
  using(var net=Transport(resume))await net.Download(release,trust,restart);check(resume.Starts[0]==BoundedTransport.ChunkBytes&&resume.Hits==2&&PlatformReleaseData.FileHash(restart)==release.sha256,"new downloader resumes verified prefix and truncates interrupted tail");
  // Flips the lowest bit of the first saved byte while the checkpoint's prefixSha256 still
  // describes the original bytes.
  string corrupt=File("corrupt");Prefix(corrupt,BoundedTransport.ChunkBytes);using(var stream=new FileStream(corrupt+".partial",FileMode.Open,FileAccess.Write))stream.WriteByte((byte)(data[0]^1));
  Handler untouched=new((request,_)=>Response(request));using(var net=Transport(untouched))await reject(()=>net.Download(release,trust,corrupt),"modified saved prefix");
  check(untouched.Hits==0&&!System.IO.File.Exists(corrupt),"corrupt prefix cannot trigger network or installation");
  // Each pass changes one identity field in an otherwise valid checkpoint; the download must then
  // start over at byte 0 and still produce the exact artifact.
  foreach(var field in new[]{"manifestDigest","url","bytes","sha256"}){string target=File("identity-"+field);long committed=BoundedTransport.ChunkBytes;
   var meta=new Dictionary<string,object>{["manifestDigest"]=release.digest,["url"]=release.artifactUrl,["bytes"]=release.bytes,["sha256"]=release.sha256,["committed"]=committed,["prefixSha256"]=PlatformReleaseData.Hash(data.AsSpan(0,(int)committed).ToArray())};
   // The two hash fields get 64 'e' characters, which differ from the release values.
   meta[field]=field=="bytes"?release.bytes+1:field=="url"?"https://example.test/other.zip":new string('e',64);
   Prefix(target,committed,meta);
   // handler is reassigned here, so Starts reflects only this pass's requests.
   handler=new((request,_)=>Response(request));using(var net=Transport(handler))await net.Download(release,trust,target);
   check(handler.Starts[0]==0&&PlatformReleaseData.FileHash(target)==release.sha256,"checkpoint binds "+field);
  }
  // Each mode tampers with one aspect of the response to the resume request at ChunkBytes.
  foreach(var mode in new[]{"200","wrong-start","wrong-total","encoding","length","redirect","403","overflow"})
  {string target=File("bad-"+mode);Prefix(target,BoundedTransport.ChunkBytes);
   handler=new((request,_)=>
   {var response=Response(request);var range=request.Headers.Range!.Ranges.Single();
    switch(mode){
    case "200":response.StatusCode=HttpStatusCode.OK;break;
    case "wrong-start":response.Content.Headers.ContentRange=new(range.From!.Value-1,range.To!.Value,data.Length);break;
    case "wrong-total":response.Content.Headers.ContentRange=new(range.From!.Value,range.To!.Value,data.Length+1);break;
    case "encoding":response.Content.Headers.ContentEncoding.Add("gzip");break;
    case "length":response.Content.Headers.ContentLength=1;break;
    case "redirect":response.StatusCode=HttpStatusCode.Found;response.Headers.Location=new("https://example.test/else");break;
    case "403":response.StatusCode=HttpStatusCode.Forbidden;break;
    // The body is one byte longer than the range (To-From+1 bytes, plus one), while Content-Range
    // still claims only the requested bytes.
    case "overflow":response.Content=new StreamContent(new MemoryStream(new byte[checked((int)(range.To!.Value-range.From!.Value+2))]));response.Content.Headers.ContentRange=new(range.From!.Value,range.To!.Value,data.Length);break;}
    return response;});
   using(var net=Transport(handler))await reject(()=>net.Download(release,trust,target),"range abuse "+mode);
   // Expects exactly one request, a checkpoint still at ChunkBytes, and no final file.
   check(handler.Hits==1&&Committed(target)==BoundedTransport.ChunkBytes&&!System.IO.File.Exists(target),"protocol failures never retry/append/promote: "+mode);}

  string disk=File("disk");int checkpointWrites=0;
  Handler diskHandler=new((request,_)=>Response(request));
  // The second BeforeCheckpoint call throws; the expected outcome is one request and a committed
  // length still at 0.
  using(var net=Transport(diskHandler)){net.BeforeCheckpoint=()=>{if(++checkpointWrites==2)throw new IOException("injected checkpoint disk failure");};
   await reject(()=>net.Download(release,trust,disk),"checkpoint disk failure");}
  check(diskHandler.Hits==1&&Committed(disk)==0&&!System.IO.File.Exists(disk),"disk failure never retries or commits unflushed checkpoint");

  string backoff=File("backoff");using var retryCancel=new CancellationTokenSource();
  Handler retryHandler=new((_,_)=>throw new HttpRequestException("retry"));
  // Backoff cancels the caller's token itself and then waits on it, so the wait ends in
  // cancellation before a second request is sent.
  using(var net=Transport(retryHandler)){net.Backoff=(_,token)=>{retryCancel.Cancel();return Task.Delay(TimeSpan.FromSeconds(2),token);};
   await reject(()=>net.Download(release,trust,backoff,null,retryCancel.Token),"cancel retry backoff");}
  check(retryHandler.Hits==1,"cancellation prevents next retry");

  // Every field matches except sha256, so each chunk is served correctly but the whole-file hash
  // cannot match.
  string mismatch=File("full-hash");var badHash=new PlatformRelease{bytes=release.bytes,artifactUrl=release.artifactUrl,digest=release.digest,sha256=new('f',64)};
  using(var net=Transport(new((request,_)=>Response(request)))){await reject(()=>net.Download(badHash,trust,mismatch),"final signed SHA remains mandatory");}
  check(!System.IO.File.Exists(mismatch),"complete but wrong-hash partial never installable");
 }
}
