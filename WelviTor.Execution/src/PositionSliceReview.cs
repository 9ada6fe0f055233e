/*
 * Records one reviewed position row together with the symbol's net quantity, net average price and
 * a hash of its fills, all taken from one broker snapshot. Capture builds the record and at once
 * checks it against that same snapshot. Validate repeats the check against a later snapshot, and
 * ValidateHistory checks the row against the broker's list of open legs. Any mismatch throws a
 * PositionChanged error.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace WelviTor.Execution;
public sealed record PositionSliceReview(string Symbol,string RowId,decimal Quantity,decimal? EntryPrice,DateTimeOffset? EntryTimeUtc,bool IsBrokerLeg,decimal NetQuantity,decimal? NetAveragePrice,string FillEvidence)
{
 public bool CloseByPositionId { get; init; }
 public BrokerPositionClose ExactClose=>new(RowId,Quantity,EntryPrice,EntryTimeUtc);
 public static PositionSliceReview Capture(BrokerSnapshot snapshot,string symbol,string rowId,decimal quantity,decimal? entryPrice,DateTimeOffset? entryTimeUtc,bool isBrokerLeg,bool closeByPositionId=false)
 {var p=snapshot.Positions.SingleOrDefault(p=>p.Symbol==symbol) ?? (closeByPositionId ? new BrokerPosition(symbol,0,null,null,null,null,null,null) : throw ExecutionProtocol.Error("PositionChanged","The net position is no longer available."));var review=new PositionSliceReview(symbol,rowId,quantity,entryPrice,entryTimeUtc,isBrokerLeg,p.Quantity,p.AveragePrice,Fingerprint(snapshot,symbol)){CloseByPositionId=closeByPositionId};review.Validate(snapshot);return review;}
 public void Validate(BrokerSnapshot snapshot){var p=snapshot.Positions.SingleOrDefault(p=>p.Symbol==Symbol) ?? (CloseByPositionId ? new BrokerPosition(Symbol,0,null,null,null,null,null,null) : null);
  // A net reduction must match the net position's sign and not exceed its size. For example, with
  // a net of 5, a quantity of 3 passes, while -2 or 6 fails.
  if(!snapshot.Complete || string.IsNullOrWhiteSpace(RowId) || Quantity==0m || p is null || p.Quantity!=NetQuantity || p.AveragePrice!=NetAveragePrice || (CloseByPositionId && !IsBrokerLeg) || (!CloseByPositionId && (Math.Sign(Quantity)!=Math.Sign(p.Quantity) || Math.Abs(Quantity)>Math.Abs(p.Quantity))) || Fingerprint(snapshot,Symbol)!=FillEvidence)throw ExecutionProtocol.Error("PositionChanged","The selected row or its net position changed, or this row cannot be closed by a net reduction. Refresh Positions and review it again; no order was sent.");}
 public void ValidateHistory(BrokerPositionHistory history,string accountKey)
 {var rows=history.OpenPositions.Where(p=>p.Symbol==Symbol).ToArray();var row=rows.Where(p=>p.Id==RowId).ToArray();
  // The reviewed leg must appear exactly once, and the symbol's legs must still add up to the net
  // quantity captured at review.
  if(history.AccountKey!=accountKey||row.Length!=1||row[0].Quantity!=Quantity||row[0].OpenPrice!=EntryPrice||row[0].EntryTimeUtc!=EntryTimeUtc||rows.Sum(p=>p.Quantity)!=NetQuantity)throw ExecutionProtocol.Error("PositionChanged","The broker position leg changed after review. Refresh Positions; no order was sent.");}
 /// <summary>
 /// Sorting fills by id, then by time, keeps the hash independent of snapshot order, so only an
 /// added or changed fill alters it.
 /// </summary>
 static string Fingerprint(BrokerSnapshot s,string symbol)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(s.Fills.Where(f=>f.Symbol==symbol).OrderBy(f=>f.FillId,StringComparer.Ordinal).ThenBy(f=>f.TimestampUtc)))));
}
