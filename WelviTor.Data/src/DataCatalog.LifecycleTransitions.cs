/*
 * Reads and writes the compressed catalogue snapshot and moves datasets between lifecycle states
 * (unload, restore, protect, delete, purge). A snapshot is a gzip body of framed records followed
 * by an uncompressed end marker. Entries are read in batches, decoded in parallel and checked for
 * strict identity order. Lifecycle work is serialised by AcquireControl, which pairs a per-path
 * in-process semaphore with an exclusive open of control.lock. A transition checks state under
 * that lock, releases it to verify the dataset while holding a shared lease, then relocks and
 * compares revisions before writing. Process applies one action per ID in order and collects an
 * outcome for every ID.
 */
using System.Diagnostics;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace WelviTor.Data;
public sealed partial class DataCatalog
{
/// <summary>
/// The trailing footer is read before any decompression starts, so a truncated or partly written
/// file is rejected cheaply.
/// </summary>
CatalogIndex ReadCompactIndex(CancellationToken token, IProgress<CatalogLoadProgress>? progress)
{
 using FileStream file=new(IndexPath,FileMode.Open,FileAccess.Read,FileShare.Read,262_144,FileOptions.SequentialScan);
 // This limit is compared against the compressed file length. The decompressed byte count is
 // carried separately in expanded through every ReadFramed call.
 if(file.Length>MaximumExpandedIndexBytes)throw new InvalidDataException("Discovery snapshot is too large.");
 if(file.Length<sizeof(long)*2)throw new InvalidDataException("Incomplete catalogue snapshot.");
 file.Position=file.Length-sizeof(long);
 // leaveOpen is true, so disposing the footer reader leaves the file usable for the body pass.
 using(BinaryReader footer=new(file,Encoding.UTF8,true))if(footer.ReadInt64()!=IndexEnd)throw new InvalidDataException("Incomplete catalogue snapshot footer.");
 // The body stream is given the length without the 8-byte footer.
 file.Position=0;
 using IndexBodyStream body=new(file,file.Length-sizeof(long));
 using GZipStream compressed=new(body,CompressionMode.Decompress);
 using BinaryReader reader=new(compressed,Encoding.UTF8,true);
 if(reader.ReadInt32()!=IndexMagic)throw new InvalidDataException("Unsupported catalogue snapshot.");
 long expanded = 0;
 // The header frame has a cap of 4096; each entry frame below gets 2_097_152.
 byte[] buffer=ReadFramed(reader,ref expanded,4096);
 IndexHeader? header=JsonSerializer.Deserialize<IndexHeader>(buffer,IndexJson);
 // The header needs Version 2 and the expected workspace. Revision must be "initial" or a 32-digit
 // "N" GUID, and Count must be between 0 and MaximumIndexEntries.
 if(header is null||header.Version!=2||header.Workspace!=IndexWorkspace||(header.Revision!="initial"&&!Guid.TryParseExact(header.Revision,"N",out _))||header.Count<0||header.Count>MaximumIndexEntries)
  throw new InvalidDataException("Invalid or foreign catalogue snapshot.");
 IndexEntry[] entries=new IndexEntry[header.Count];
 // The batch size is the entry count capped at 512; 1300 entries give batches of 512, 512 and 276.
 // With zero entries this array is empty and the loop body never runs.
 byte[][] inputs=new byte[Math.Min(512,entries.Length)][];
 long lastReport=Environment.TickCount64;
 progress?.Report(new CatalogLoadProgress(0,entries.Length,"Loading saved data catalogue"));
 string? previous=null;
 IndexManifestPool pool=new();
 for(int offset=0;offset<entries.Length;offset+=inputs.Length)
 {
  int batch=Math.Min(inputs.Length,entries.Length-offset);
  // Frames come from one sequential gzip reader, so reading stays serial and only parsing runs in
  // parallel.
  for(int i=0;i<batch;i++)inputs[i]=ReadFramed(reader,ref expanded,2_097_152);
  // The degree of parallelism is ProcessorCount-1 clamped to 1..8, so 16 cores give 8 and 1 core
  // gives 1. Each iteration writes only its own slot of entries.
  Parallel.For(0,batch,new ParallelOptions{CancellationToken=token,MaxDegreeOfParallelism=Math.Clamp(Environment.ProcessorCount-1,1,8)},i=>
   entries[offset+i]=DecoderPool(()=>new IndexEntryDecoder(),decoder=>Parse(inputs[i],decoder)));
  for(int i=0;i<batch;i++)
  {
   // Sharing through the pool runs serially after the parallel phase, so the pool is never touched
   // concurrently.
   entries[offset+i]=entries[offset+i] with { Manifest=pool.Share(entries[offset+i].Manifest) };
   // Dataset IDs must rise strictly by ordinal comparison, so a repeated ID and a decreasing ID
   // are both rejected.
   string id=entries[offset+i].Manifest.DatasetId;if(previous is not null&&StringComparer.Ordinal.Compare(previous,id)>=0)throw new InvalidDataException("Catalogue snapshot identities are duplicated or unordered.");previous=id;
  }
  // Progress is reported at most every 250 ms, plus once when the last batch completes.
  if(offset+batch==entries.Length||Environment.TickCount64-lastReport>=250){lastReport=Environment.TickCount64;progress?.Report(new CatalogLoadProgress(offset+batch,entries.Length,"Loading saved data catalogue"));}
 }
 // The end marker must follow the last entry inside the compressed data, and nothing may follow
 // it.
 if(reader.ReadInt64()!=IndexEnd||compressed.ReadByte()!=-1)throw new InvalidDataException("Catalogue snapshot is incomplete or contains trailing data.");
 token.ThrowIfCancellationRequested();
 return new(2,header.Workspace,header.Revision,entries);
}
bool WriteIndex(CatalogIndex value,CancellationToken token)=>WriteIndexWithProgress(value,token,null);
/// <summary>
/// The snapshot is written to a uniquely named temp file, flushed to disk and then moved over
/// IndexPath, after which the changes file is deleted. IO, data and access errors return false, and
/// the finally block removes any leftover temp file.
/// </summary>
bool WriteIndexWithProgress(CatalogIndex value,CancellationToken token,IProgress<CatalogLoadProgress>? progress)
{
 string temp=IndexPath+"."+Guid.NewGuid().ToString("N")+".tmp";
 try
 {
  CheckSafePath(IndexPath);CheckSafePath(temp);
  using(FileStream output=new(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,262_144,FileOptions.SequentialScan))
  {
   // The gzip stream leaves output open and is disposed before the footer is written, so its
   // trailer sits ahead of the uncompressed end marker.
   using(GZipStream compressed=new(output,CompressionLevel.Fastest,true))
   using(BufferedStream buffered=new(compressed,262_144))
   using(BinaryWriter writer=new(buffered,Encoding.UTF8,true))
   {
    writer.Write(IndexMagic);long expanded=0;
    Frame(new IndexHeader(2,value.Workspace,value.Revision,value.Entries.Length),ref expanded,writer);
    int wrote=0;long lastReport=Environment.TickCount64;progress?.Report(new CatalogLoadProgress(0,value.Entries.Length,"Saving recovered data catalogue"));
    foreach(IndexEntry item in value.Entries){Frame(item,ref expanded,writer);wrote++;if(wrote==value.Entries.Length||Environment.TickCount64-lastReport>=250){lastReport=Environment.TickCount64;progress?.Report(new CatalogLoadProgress(wrote,value.Entries.Length,"Saving recovered data catalogue"));}}
    // Flush pushes the buffered bytes into gzip; the compressed stream itself completes when its
    // using block disposes it.
    writer.Write(IndexEnd);writer.Flush();
   }
   // Flush(true) reaches the disk before the move makes the file visible under IndexPath.
   using(BinaryWriter footer=new(output,Encoding.UTF8,true))footer.Write(IndexEnd);output.Flush(true);
  }
  // Cancellation is honoured only up to the replace. After a successful move the temp path no
  // longer exists, so the finally block finds nothing to delete.
  token.ThrowIfCancellationRequested();CheckSafePath(IndexPath);File.Move(temp,IndexPath,true);CheckSafePath(IndexChangesPath);if(File.Exists(IndexChangesPath))File.Delete(IndexChangesPath);return true;
 }
 catch(Exception e)when(e is IOException or InvalidDataException or UnauthorizedAccessException){return false;}
 finally{try{CheckSafePath(temp);if(File.Exists(temp))File.Delete(temp);}catch(IOException){}catch(UnauthorizedAccessException){}}
}
/// <summary>
/// CreateNew makes control.lock only once; when it already exists the IOException is absorbed after
/// the path is checked again.
/// </summary>
void InitializeLifecycle()
{
 CreateSafeDirectory(lifecycle);CreateSafeDirectory(Path.Combine(lifecycle,"states"));CreateSafeDirectory(Path.Combine(lifecycle,"leases"));CreateSafeDirectory(Path.Combine(lifecycle,"quarantine"));
 string path=Path.Combine(lifecycle,"control.lock");CheckSafePath(path);
 try{using(new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.ReadWrite)){}}
 catch(IOException)when(File.Exists(path)){CheckSafePath(path);}
}
string StatePath(string id)=>Path.Combine(lifecycle,"states",id+".json");string LeasePath(string id)=>Path.Combine(lifecycle,"leases",id+".lock");string QuarantinePath(string id)=>Path.Combine(lifecycle,"quarantine",id);
DateTimeOffset Now()=>timeProvider.GetUtcNow().ToUniversalTime();
 /// <summary>
 /// An in-process semaphore is taken first, then control.lock is opened with FileShare.None.
 /// Without waitForAvailability the semaphore wait and the file retries share one 10-second budget
 /// measured from started. Only IOExceptions on an existing file whose low 16 bits are 0x20, 0x21
 /// or 11 are retried, every 20 ms. onWaiting fires when the semaphore is already taken and at most
 /// every 250 ms while retrying. Any exception releases the semaphore.
 /// </summary>
 ControlLease AcquireControl(CancellationToken token,bool waitForAvailability=false,Action? onWaiting=null){string path=Path.Combine(lifecycle,"control.lock");long started=Stopwatch.GetTimestamp();var gate=controlQueues.GetOrAdd(path,_=>new SemaphoreSlim(1,1));token.ThrowIfCancellationRequested();if(gate.CurrentCount==0)onWaiting?.Invoke();if(waitForAvailability)gate.WaitAsync(token).GetAwaiter().GetResult();else if(!gate.WaitAsync(TimeSpan.FromSeconds(10),token).GetAwaiter().GetResult())throw new IOException("The catalog control lock remained unavailable for 10 seconds; retry after other catalog operations finish.");long lastNotice=0;try{while(true){token.ThrowIfCancellationRequested();CheckSafePath(path);try{return new ControlLease(new FileStream(path,FileMode.Open,FileAccess.ReadWrite,FileShare.None),gate);}catch(IOException error)when(File.Exists(path)){if((error.HResult&0xffff)is not(0x20 or 0x21 or 11))throw;if(Environment.TickCount64-lastNotice>=250){lastNotice=Environment.TickCount64;onWaiting?.Invoke();}if(!waitForAvailability&&Stopwatch.GetElapsedTime(started)>=TimeSpan.FromSeconds(10))throw new IOException("The catalog control lock remained unavailable for 10 seconds; retry after other catalog operations finish.",error);if(token.WaitHandle.WaitOne(20))token.ThrowIfCancellationRequested();}}}catch{gate.Release();throw;}}
/// <summary>
/// Shared holders open the lease with Read/FileShare.Read, so several readers coexist, but an
/// exclusive open fails while any reader holds the file.
/// </summary>
FileStream OpenLease(string id,bool exclusive){string path=LeasePath(id);CheckSafePath(path);if(!File.Exists(path))new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None).Dispose();CheckSafePath(path);return new(path,FileMode.Open,exclusive?FileAccess.ReadWrite:FileAccess.Read,exclusive?FileShare.None:FileShare.Read);}
 public Task<DatasetReadLease> AcquireVerifiedAsync(string datasetId,CancellationToken cancellationToken=default){
  DataProtocol.ValidateDatasetId(datasetId);
  return Task.Run(()=>AcquireVerified(datasetId,false,cancellationToken),cancellationToken);}
 public Task<DatasetReadLease> AcquireForReplayAsync(string datasetId,CancellationToken cancellationToken=default){
  DataProtocol.ValidateDatasetId(datasetId);
  return Task.Run(()=>AcquireVerified(datasetId,false,cancellationToken,replayEvidence:true),cancellationToken);}
 /// <summary>
 /// State and lease checks run under the control lock. Verification runs after the lock is
 /// released, with the lease file still open. A missing state file counts as active. allowUnloaded
 /// also admits "unloaded".
 /// </summary>
 DatasetReadLease AcquireVerified(string id,bool allowUnloaded,CancellationToken token,bool waitForControl=false,Action? onWaiting=null,bool replayEvidence=false){
  FileStream file;LifecycleState? state;
  using(AcquireControl(token,waitForControl,onWaiting))
  {
   RequireNotPermanentlyUnloaded(id);state=ReadState(id);
   if(state is not null&&(state.State!="active"&&(!allowUnloaded||state.State!="unloaded")))throw new InvalidOperationException("Dataset is unloaded or no longer retained. Restore an unexpired dataset before using it.");
   file=OpenLease(id,false);
  }
  // The manifest hash must still equal the one recorded in the state. On any failure the lease
  // file is disposed before rethrowing.
  try{var dataset=replayEvidence?OpenReplayEvidence(id,token):VerifyForLease(id,token);if(state is not null&&HashManifest(Path.Combine(datasets,id))!=state.ManifestSha256)throw new InvalidDataException("Dataset manifest changed after its lifecycle state was recorded.");return new(dataset,file);}
  catch{file.Dispose();throw;}
 }
/// <summary>
/// A dataset with no state file counts as active unless it is permanently unloaded.
/// </summary>
bool IsActive(string id){DataProtocol.ValidateDatasetId(id);return !IsPermanentlyUnloaded(id)&&(ReadState(id) is not {} state||state.State=="active");}
public UnloadedDataset[] ListUnloaded()=>ListUnloadedCore(null,CancellationToken.None);
public UnloadedDataset[] ListUnloaded(string[] datasetIds,CancellationToken token=default){ArgumentNullException.ThrowIfNull(datasetIds);string[] selected=datasetIds.Distinct(StringComparer.Ordinal).ToArray();foreach(string id in selected)DataProtocol.ValidateDatasetId(id);return ListUnloadedCore(selected,token);}
/// <summary>
/// State files are read without the control lock, and IDs whose file or directory vanished are
/// skipped. Retired and removed IDs are then filtered under a control lock that waits without a
/// time limit. A row is flagged expired once now reaches RetainUntilUtc.
/// </summary>
UnloadedDataset[] ListUnloadedCore(string[]?selected,CancellationToken token)
{DateTimeOffset now=Now();List<UnloadedDataset>rows=[];foreach(string id in selected??StateIds()){token.ThrowIfCancellationRequested();LifecycleState? state;try{state=ReadState(id);}catch(FileNotFoundException){continue;}catch(DirectoryNotFoundException){continue;}if(state?.State=="unloaded")rows.Add(new(state.Manifest,state.UnloadedUtc!.Value,state.RetainUntilUtc!.Value,now>=state.RetainUntilUtc.Value));}
using ControlLease control=AcquireControl(token,true);var retired=RetirementIdsForCatalog();var removed=ReadRemovalSnapshot(token).Removed;return rows.Where(row=>!retired.Contains(row.Manifest.DatasetId)&&!removed.ContainsKey(row.Manifest.DatasetId)).ToArray();}
public Task<DatasetLifecycleResult>UnloadAsync(string[]datasetIds,CancellationToken cancellationToken=default)=>TransitionAsync(datasetIds,"unload",cancellationToken);
public Task<DatasetLifecycleResult>UnloadAsync(string[]datasetIds,IProgress<DatasetLifecycleProgress>?progress,Func<DatasetManifest,bool>?protectMatching,CancellationToken cancellationToken=default)=>TransitionAsync(datasetIds,"unload",cancellationToken,progress,protectMatching);
 public Task<DatasetLifecycleResult>RestoreAsync(string[]datasetIds,IProgress<DatasetLifecycleProgress>?progress,CancellationToken cancellationToken=default)=>TransitionAsync(datasetIds,"restore",cancellationToken,progress);
 public Task<DatasetLifecycleResult>RestoreAsync(string[]datasetIds,CancellationToken cancellationToken=default)=>TransitionAsync(datasetIds,"restore",cancellationToken);
public Task<DatasetLifecycleResult>ProtectAsync(string[]datasetIds,CancellationToken cancellationToken=default)=>TransitionAsync(datasetIds,"protect",cancellationToken);
/// <summary>
/// The IDs are cloned before Task.Run, so later changes to the caller's array cannot affect the
/// run.
/// </summary>
Task<DatasetLifecycleResult>TransitionAsync(string[]ids,string operation,CancellationToken token,IProgress<DatasetLifecycleProgress>?progress=null,Func<DatasetManifest,bool>?protectMatching=null){string[] snapshot=SnapshotIds(ids);return Task.Run(()=>{ValidateSelection(snapshot,token,progress);return Process(snapshot,id=>TransitionOne(id,operation,token,protectMatching),token,progress);},token);}
 static string[] SnapshotIds(string[] ids){ArgumentNullException.ThrowIfNull(ids);if(ids.Length==0)throw new ArgumentException("Select at least one dataset.");return (string[])ids.Clone();}
 /// <summary>
 /// Cancellation is polled at indexes 0, 4096, 8192 and so on. One duplicate rejects the whole
 /// selection before any item is processed.
 /// </summary>
 static void ValidateSelection(string[] snapshot,CancellationToken token,IProgress<DatasetLifecycleProgress>? progress){var seen=new HashSet<string>(StringComparer.Ordinal);ReportLifecycle(progress,new("Checking selection",0,snapshot.Length)); for(int index=0;index<snapshot.Length;index++){if((index&4095)==0)token.ThrowIfCancellationRequested();DataProtocol.ValidateDatasetId(snapshot[index]);if(!seen.Add(snapshot[index]))throw new ArgumentException("Dataset selection contains a duplicate ID.");}token.ThrowIfCancellationRequested();}
 /// <summary>
 /// Items run one at a time in order. On cancellation the current item is marked "cancelled" and
 /// every later item "not_attempted". The listed exception types become "failed" with the message
 /// cut to 8192 characters; other exceptions propagate.
 /// </summary>
 static DatasetLifecycleResult Process(string[] ids,Func<string,DatasetLifecycleItem> action,CancellationToken token,IProgress<DatasetLifecycleProgress>? progress=null)
{token.ThrowIfCancellationRequested();List<DatasetLifecycleItem>results=new(ids.Length);bool stopped=false;int processed=0;long lastReport=Environment.TickCount64;ReportLifecycle(progress,new("Processing source partitions",0,ids.Length));
 foreach(string id in ids)
 {
  if(stopped){results.Add(new(id,"not_attempted","Cancelled before this item."));continue;}
  try{token.ThrowIfCancellationRequested();results.Add(action(id));}
  catch(OperationCanceledException)when(token.IsCancellationRequested){results.Add(new(id,"cancelled","Cancelled before this item's commit."));stopped=true;}
  catch(Exception e)when(e is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or JsonException or OverflowException){string message=e.GetType().Name+": "+e.Message; results.Add(new(id,"failed",message.Length<=8192?message:message[..8192]));}
  processed++;
  // Progress is considered only at every 64th result, such as 64 or 128, and is sent only if 200
  // ms have passed.
  if((results.Count&63)==0&&Environment.TickCount64-lastReport>=200){lastReport=Environment.TickCount64;ReportLifecycle(progress,new("Processing source partitions",results.Count,ids.Length));}
 }
 ReportLifecycle(progress,new(stopped?"Cancelled; committed changes retained":"Finished",processed,ids.Length));
 return new(results.ToArray());
 }
 /// <summary>
 /// Exceptions thrown by the progress callback are swallowed, so reporting cannot fail an
 /// operation.
 /// </summary>
 static void ReportLifecycle(IProgress<DatasetLifecycleProgress>? progress,DatasetLifecycleProgress value){try{progress?.Report(value);}catch(Exception){}}
/// <summary>
/// First pass under the lock: removed, retired, protected, missing directory and purging or purged
/// each return early, in that order. An unload finishes within this pass unless protectMatching
/// turns it into a protect. A protect, or a restore that has not expired, verifies the dataset and
/// then writes an active state in a second locked pass.
/// </summary>
DatasetLifecycleItem TransitionOne(string id,string operation,CancellationToken token,Func<DatasetManifest,bool>?protectMatching=null)
{
 LifecycleState? existing;
 using(AcquireControl(token))
 {
  if (IsPermanentlyUnloaded(id)) return new(id, "already_removed");if (IsRetiredIdentity(id)) return new(id, "retired");existing=ReadState(id);if(existing?.Protected==true)return new(id,"protected");if(!Directory.Exists(Path.Combine(datasets,id)))return new(id,"not_found");
  if(existing?.State is "purging" or "purged")return new(id,"expired");
  if(operation=="unload")
  {
   if(existing?.State=="unloaded"&&protectMatching is null)return new(id,"already_unloaded");
   // A new unloaded state keeps the dataset for 30 days: unloading at time T sets RetainUntilUtc
   // to T plus 30 days.
   DatasetManifest manifest=ReadManifest(id);if(protectMatching?.Invoke(manifest)==true)operation="protect";else if(existing?.State=="unloaded")return new(id,"already_unloaded");else{DateTimeOffset now=Now();var next=new LifecycleState(1,id,Revision(),"unloaded",false,now,now.AddDays(30),HashManifest(Path.Combine(datasets,id)),manifest);token.ThrowIfCancellationRequested();WriteState(next);return new(id,"unloaded");}
  }
  if(operation=="restore"){if(existing is null||existing.State=="active")return new(id,"already_active");if(Now()>=existing.RetainUntilUtc!.Value)return new(id,"expired");}
 }
 using DatasetReadLease source=AcquireVerified(id,true,token);
 using(AcquireControl(token))
 {
  // Matching revisions, where two nulls also count as equal, show that no other transition wrote
  // the state during verification.
  if(IsPermanentlyUnloaded(id)) return new(id,"already_removed");var state=ReadState(id);if(state?.Protected==true)return new(id,"protected");if(state?.Revision!=existing?.Revision)return new(id,"busy","Dataset state changed during verification; refresh and retry.");if(operation=="restore"&&Now()>=state.RetainUntilUtc!.Value)return new(id,"expired");
  token.ThrowIfCancellationRequested();WriteState(NewActive(source.Dataset.Manifest,HashManifest(Path.Combine(datasets,id)),operation=="protect"));return new(id,operation=="protect"?"protected":"restored");
 }
}
 public Task<DatasetLifecycleResult>DeleteUnloadedAsync(string[]datasetIds,CancellationToken cancellationToken=default){string[] ids=SnapshotIds(datasetIds);return Task.Run(()=>{ValidateSelection(ids,cancellationToken,null);return Process(ids,id=>PurgeOne(id,cancellationToken,true),cancellationToken);},cancellationToken);}
 public Task<DatasetLifecycleResult>PurgeExpiredAsync(CancellationToken cancellationToken=default)=>Task.Run(()=>{
  // Unloaded or purging states past retention sort first (key 0), and a null RetainUntilUtc counts
  // as due. Unreadable or other states sort after them (key 1), with ties broken by ordinal ID.
  DateTimeOffset now=Now();var ids=StateIds().OrderBy(id=>{try{var state=ReadState(id);return state?.State is "unloaded" or "purging"&&now>=(state.RetainUntilUtc??now) ? 0:1;}catch{return 1;}}).ThenBy(id=>id,StringComparer.Ordinal).ToArray();
  // A missing state or one marked protected both give "not_expired". PurgeOne runs after the
  // control lock is released.
  return Process(ids,id=>{LifecycleState? state;using(AcquireControl(cancellationToken)){if(IsPermanentlyUnloaded(id))return new DatasetLifecycleItem(id,"already_removed");state=ReadState(id);if(state?.Protected!=false)return new DatasetLifecycleItem(id,"not_expired");}return PurgeOne(id,cancellationToken,false);},cancellationToken);
 },cancellationToken);
}
