/*
 * Estimates an instrument's price tick size, quantity step and exchange time zone from sampled
 * trade and quote data. SampleInputs picks which datasets to sample. Analyze collects positive
 * prices and sizes from previews of those datasets and finds the largest decimal step that divides
 * all of them. ExchangeZone and SourceZoneEstimate derive a zone from instrument metadata, file
 * names or the timestamp layout. Each returns null when the evidence is missing or conflicting.
 */
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text.RegularExpressions;
using WelviTor.Data;
using WelviTor.Engine;

namespace WelviTor.Studio;

public sealed record InstrumentObservationEstimate(decimal? PriceTickSize,decimal? QuantityStep,int PriceObservations,int SizeObservations,string? ExchangeTimeZoneId);

public static class InstrumentObservationEstimates
{
    /// <summary>
    /// Per data kind, this keeps the datasets with the earliest and latest first event, with ties
    /// broken by dataset id. DistinctBy collapses them when a kind has one dataset, so at most four
    /// manifests are returned.
    /// </summary>
    public static DatasetManifest[] SampleInputs(IEnumerable<DatasetManifest>datasets,string symbol)=>datasets.Where(x=>x.Metadata.Instrument.Symbol==symbol&&x.Metadata.Kind is DataKind.Trade or DataKind.Quote).GroupBy(x=>x.Metadata.Kind).SelectMany(g=>{var ordered=g.OrderBy(x=>x.Events.FirstUtc).ThenBy(x=>x.DatasetId,StringComparer.Ordinal).ToArray();return new[]{ordered[0],ordered[^1]}.DistinctBy(x=>x.DatasetId);}).ToArray();
    public static string? ExchangeZone(IEnumerable<DatasetManifest> datasets)
    {
        var materialized=datasets.ToArray();
        var zones=materialized.Select(x=>x.Metadata.Instrument.ExchangeTimeZoneId).Where(x=>x!=null).Select(x=>WelviTor.Engine.ExchangeTimeZones.Normalize(x!)).Distinct(StringComparer.Ordinal).ToArray();
        // A single distinct normalized zone wins. Conflicting labels give null and skip the
        // file-name fallback entirely.
        if(zones.Length!=0) return zones.Length==1 ? zones[0] : null;
        // TSE/XTKS-labelled JPY linear sources are stored as local JST wall-clock.
        // Keep this source-specific; unlabeled generic UTC CSV timestamps remain explicit.
        return materialized.Length != 0 &&
            materialized.All(x => x.Metadata.Instrument.Currency == "JPY" && x.Metadata.Instrument.Accounting == InstrumentAccounting.CashEquity &&
                x.Metadata.Instrument.ContractMultiplier == 1m && x.Metadata.Kind is DataKind.Trade or DataKind.Quote or DataKind.Bar &&
                System.Text.RegularExpressions.Regex.IsMatch(x.Source.FileName, @"(?:^|[/\\_. -])(?:TSE|XTKS)(?:[/\\_. -]|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant))
            ? "Asia/Tokyo" : null;
    }
    public static string? SourceZoneEstimate(IEnumerable<DatasetManifest>datasets)
    {
        var timed=datasets.Where(x=>x.Metadata.Kind is DataKind.Trade or DataKind.Quote or DataKind.Bar).ToArray();
        // An estimate is only made when no timed dataset carries an instrument zone and every one
        // declares timestamps in a named zone.
        if(timed.Length==0||timed.Any(x=>x.Metadata.Instrument.ExchangeTimeZoneId!=null)||timed.Any(x=>x.Layout.Time is not {Mode:TimestampMode.TimeZone,ZoneId:not null}))return null;
        var zones=timed.Select(x=>WelviTor.Engine.ExchangeTimeZones.Normalize(x.Layout.Time.ZoneId!)).Distinct(StringComparer.Ordinal).ToArray();
        // A sole UTC or GMT alias yields null, just as mixed zones do.
        return zones.Length==1&&zones[0] is not("UTC" or "Etc/UTC" or "Etc/GMT") ? zones[0] : null;
    }

    public static InstrumentObservationEstimate Analyze(IEnumerable<DatasetHeadPreview>samples)
    {
        var materialized=samples.ToArray();
        // Mixed symbols throw. An empty input passes and gives null grids, zero counts and a null
        // zone.
        if(materialized.Select(x=>x.Manifest.Metadata.Instrument.Symbol).Distinct(StringComparer.Ordinal).Count()>1)
            throw new ArgumentException("Instrument samples must have the same symbol.");
        var prices=new List<decimal>();var sizes=new List<decimal>();
        // Quote rows feed bid and ask prices and sizes; trade rows feed price and volume.
        // Non-positive or unparsable fields are skipped by Add.
        foreach(var dataset in materialized){if(dataset.Manifest.Metadata.Kind is not(DataKind.Trade or DataKind.Quote)||dataset.Manifest.Metadata.PriceBasis is not(PriceBasis.Raw or PriceBasis.Unspecified))continue;foreach(var row in dataset.Records){var rowSymbol=row.Fields.GetValueOrDefault("symbol");if(rowSymbol!=null&&rowSymbol!=dataset.Manifest.Metadata.Instrument.Symbol)throw new InvalidDataException("Sample symbol differs from its instrument metadata.");if(dataset.Manifest.Metadata.Kind==DataKind.Quote){Add("bid",prices,row);Add("ask",prices,row);Add("bidSize",sizes,row);Add("askSize",sizes,row);}else{Add("price",prices,row);Add("volume",sizes,row);}}}
        // Prices need three distinct values before a grid is reported, and sizes need two.
        return new(Grid(prices,3),Grid(sizes,2),prices.Count,sizes.Count,ExchangeZone(materialized.Select(x=>x.Manifest)));
    }

    private static decimal? Grid(List<decimal> values,int minimumDistinct)
    {
        // Fewer than 32 values, or too few distinct ones, means a step cannot be inferred.
        if(values.Count<32||values.Distinct().Take(minimumDistinct).Count()<minimumDistinct)return null;
        // The scale is read from bits 16–23 of each decimal's flags word, and the largest
        // decimal-place count among the values is kept.
        int scale=values.Max(x=>(decimal.GetBits(x)[3]>>16)&0xff);BigInteger gcd=0;
        foreach(var value in values){
            // Each 96-bit mantissa is raised to the common scale before the gcd. For example,
            // 100.5 and 101.25 at scale 2 become 10050 and 10125, whose gcd is 75.
            var bits=decimal.GetBits(value);var integer=new BigInteger((uint)bits[0])|((BigInteger)(uint)bits[1]<<32)|((BigInteger)(uint)bits[2]<<64);gcd=BigInteger.GreatestCommonDivisor(gcd,integer*BigInteger.Pow(10,scale-((bits[3]>>16)&0xff)));
        }
        // Left-padding keeps a digit before the point, so a gcd of 75 at scale 2 becomes "075" and
        // then "0.75".
        var text=gcd.ToString(CultureInfo.InvariantCulture).PadLeft(scale+1,'0');if(scale>0)text=text.Insert(text.Length-scale,".");
        return decimal.TryParse(text,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var grid)&&grid>0?grid:null;
    }
    /// <summary>
    /// A missing key yields null, which fails TryParse, so absent fields are skipped like
    /// unparsable ones.
    /// </summary>
    private static void Add(string key,List<decimal>target,DatasetPreviewRow row){if(decimal.TryParse(row.Fields.GetValueOrDefault(key),NumberStyles.Float,CultureInfo.InvariantCulture,out var value)&&value>0)target.Add(value);}
}
