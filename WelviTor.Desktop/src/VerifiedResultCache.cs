/*
 * Keeps at most two verified runs, most recently used first, and checks a cached run's receipt
 * again on every hit. Once EnableDisplayCache has been called, the summary and display reads go to
 * the display cache instead.
 */
using WelviTor.Workspace; namespace WelviTor.Desktop;
internal sealed class VerifiedResultCache(Func<string,VerifiedRun> read,Func<RunReceipt,long> verify){const long MaximumEntryBytes=128*1024*1024;const long MaximumBytes=256*1024*1024;readonly LinkedList<(VerifiedRun Run,long Bytes)> entries=new();long legacyHits;ResultDisplayCache displayCache;
public int Count=>entries.Count;
public long Bytes=>entries.Sum(e=>e.Bytes);
public long Hits=>legacyHits+(displayCache?.Hits??0);
public ResultDisplay Display=>displayCache?.Current;
public void EnableDisplayCache(string root){displayCache??=new ResultDisplayCache(root,read,verify);}
public ResultsRunSummary ReadSummary(string id)=>displayCache?.Summary(id)??ResultsRunSummary.FromVerified(Read(id));
public VerifiedRun ReadForDisplay(string id)=>displayCache?.Read(id).Run??Read(id);
public VerifiedRun Read(string id){var node=entries.First;while(node!=null&&node.Value.Run.Outcome.RunId!=id)node=node.Next;
    // The node is unlinked before verifying, so if verify throws an IOException the stale run
    // stays dropped and is read afresh below.
    if(node!=null){entries.Remove(node);try{verify(node.Value.Run.Receipt);entries.AddFirst(node);legacyHits++;return node.Value.Run;}catch(IOException){}}
    // Dropping the oldest entry before reading keeps the list at two or fewer while the new run
    // loads.
    if(entries.Count==2)entries.RemoveLast();var run=read(id);long bytes=verify(run.Receipt);
    // Runs over 128 MiB are returned but never cached. Otherwise older entries are evicted until
    // the total is at most 256 MiB: a cached 200 MiB run plus a new 100 MiB one leaves only the
    // new one.
    if(bytes<=MaximumEntryBytes) {entries.AddFirst((run,bytes));while(entries.Count>2||Bytes>MaximumBytes)entries.RemoveLast();}
    return run;}}
