/*
 * Wraps a staged import payload with its hash and columns, samples events from it, and deletes its
 * owned directory when disposed.
 */
using WelviTor.Engine;
using System.Security.Cryptography;
namespace WelviTor.Data;

public sealed class ImportSourcePreview:IDisposable{
 readonly string ownedDirectory;
 internal ImportSourcePreview(string ownedDirectory,string payload,string hash,string[] columns){this.ownedDirectory=ownedDirectory;PayloadPath=payload;SourceSha256=hash;Columns=columns;}
 public string PayloadPath{get;}
 public string SourceSha256{get;}
 public string[] Columns{get;}
 /// <summary>
 /// Accepts 1 to 1000 events; with the default of 50, at most the first 50 events read are
 /// returned.
 /// </summary>
 public MarketEvent[] ReadSample(ImportRequest request,int maximumEvents=50,CancellationToken token=default){if(maximumEvents<1||maximumEvents>1000)throw new ArgumentOutOfRangeException(nameof(maximumEvents));return CsvEventReader.Read(PayloadPath,request,null,token).Take(maximumEvents).ToArray();}
 /// <summary>
 /// Recursively deletes the directory and its contents, and skips it if it is already gone.
 /// </summary>
 public void Dispose(){if(Directory.Exists(ownedDirectory))Directory.Delete(ownedDirectory,true);}
}
