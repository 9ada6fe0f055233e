/*
 * Suggests values for strategy parameters on a workflow form. Parameters that describe the
 * instrument (symbol, tick size, quantity step, pip size, exchange time zone) are filled from the
 * selected instrument's metadata. Other numeric parameters get an optimisation sweep range. Names
 * are matched after normalising to lowercase letters and digits. Range picks a current value and a
 * window around it, and Align turns every bound and step into integers at one shared decimal scale
 * so the sweep lands exactly on the declared and quantity steps. Each candidate value is checked
 * by constructing a ParameterSpace, and a failing suggestion is dropped rather than adjusted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using WelviTor.Strategies;
using WelviTor.Research;
using WelviTor.StrategyHost;
using WelviTor.Workspace;

namespace WelviTor.Studio;

public sealed record WorkflowFormSettings(
    WorkflowOperation Operation,string Currency,decimal InitialCash,decimal CommissionPerFill,
    WelviTor.Engine.LiquidityModel Liquidity,
    Dictionary<string,string> Parameters,ParameterDomain[] Domains,SearchOptions Search,FoldPlan[] Folds,TimeWindow? Window=null,int ValidationShortlist=2,int TimeoutMilliseconds=-1,long? FxMaximumAgeTicks=null,WelviTor.Engine.MarketRulesConfiguration? MarketRules=null,
    WelviTor.Engine.MarginModel MarginModel=WelviTor.Engine.MarginModel.ResearchLedger);

public sealed record ParameterRangeSuggestion(string Minimum,string Maximum,string Step,string Reason);
public sealed record DatasetParameterSuggestion(string Value,string Reason);

public static class WorkflowParameterSuggestions
{
    /// <summary>
    /// Keeps only letters and digits and lowercases them, so "Tick_Size" and "tickSize" both become
    /// "ticksize".
    /// </summary>
    static string Key(string text)=>new(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    public static DatasetParameterSuggestion? DatasetValue(StrategyParameter p,InstrumentConfig instrument)
    {
        // Symbol and time zone match only Text parameters, while the numeric facts match any kind.
        // A null metadata field gives null, which means no suggestion.
        string? value=Key(p.Name) switch
        {
            "symbol" or "symbolname" or "instrumentsymbol" when p.Kind==ParameterKind.Text=>instrument.Symbol,
            "ticksize" or "priceticksize"=>instrument.PriceTickSize?.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "quantitystep"=>instrument.QuantityStep?.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "pipsize"=>instrument.PipSize?.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "exchangetimezone" or "exchangetimezoneid" when p.Kind==ParameterKind.Text=>instrument.ExchangeTimeZoneId,
            _=>null
        };
        return value is not null&&Valid(p,value)
            ?new(value,"Selected instrument "+instrument.Symbol+": declared metadata or explicit run conventions.")
            :null;
    }

    public static bool IsSymbolParameter(StrategyParameter p)
    {
        return p.Kind==ParameterKind.Text&&Key(p.Name) is "symbol" or "symbolname" or "instrumentsymbol";
    }

    public static bool IsInstrumentParameter(StrategyParameter p)
    {
        // Unlike IsSymbolParameter, this ignores the parameter kind, so Range skips every name
        // listed here whatever its type.
        return Key(p.Name) is "symbol" or "symbolname" or "instrumentsymbol" or "exchangetimezone"
            or "ticksize" or "priceticksize" or "quantitystep" or "pipsize" or "exchangetimezoneid";
    }

    /// <summary>
    /// A starting optimisation range for a numeric parameter: half to twice its current value (the
    /// fixed text, else the run's value, else the default), inside the declared bounds, on the
    /// declared step. Quantity parameters also keep to the instrument's quantity step. Instrument
    /// facts and non-numeric parameters get none.
    /// </summary>
    public static ParameterRangeSuggestion? Range(StrategyParameter definition,string fixedValue,IReadOnlyDictionary<string,string> parameters,InstrumentConfig? instrument)
    {
        if(definition.Kind is not(ParameterKind.Int32 or ParameterKind.Decimal)||IsInstrumentParameter(definition))return null;
        var text=fixedValue.Trim();
        // Falls back from the fixed text to the run's value and then to the declared default,
        // taking the first that validates.
        if(!Valid(definition,text))text=parameters.TryGetValue(definition.Name,out var run)&&Valid(definition,run)?run:definition.DefaultValue;
        if(!Valid(definition,text))return null;
        var current=Parse(text);
        // A zero current value would give an empty window, so the step or 1 stands in. Example:
        // current 10 with no bounds gives min 5, max 20 and a desired step of 2.5.
        var magnitude=current!=0?Math.Abs(current):definition.Step is null?1m:Parse(definition.Step);
        var min=definition.Minimum is null?current-magnitude/2:Math.Max(Parse(definition.Minimum),current-magnitude/2);
        var max=definition.Maximum is null?current+magnitude:Math.Min(Parse(definition.Maximum),current+magnitude);
        var key=Key(definition.Name);
        // Only names containing "quantity" or exactly "qty" are held to the instrument's quantity
        // step.
        decimal? quantityStep=key.Contains("quantity")||key is "qty"?instrument?.QuantityStep:null;
        return Align(definition,current,min,max,magnitude/4,quantityStep,"Around the current value "+text+".");
    }

    static ParameterRangeSuggestion? Align(StrategyParameter p,decimal current,decimal min,decimal max,decimal desiredStep,decimal? quantityStep,string reason)
    {
        // An Int32 without a step steps by 1. A Decimal without one gets 0, which later becomes
        // one unit at the shared scale.
        decimal declaredStep=p.Step is null?p.Kind==ParameterKind.Int32?1:0m:Parse(p.Step);
        var lowerValue=p.Minimum is null?0m:Parse(p.Minimum);
        decimal[] values=[current,min,max,desiredStep,declaredStep,lowerValue,quantityStep??0];
        // Bits 16–23 of the fourth GetBits element hold the decimal scale. The largest scale among
        // the inputs becomes the common unit, so 0.25 and 5 become 25 and 500 at scale 2.
        int scale=values.Max(v=>(decimal.GetBits(v)[3]>>16)&0xff);
        BigInteger Units(decimal v)
        {
            var bits=decimal.GetBits(v);
            BigInteger magnitude=(uint)bits[0]|((BigInteger)(uint)bits[1]<<32)|((BigInteger)(uint)bits[2]<<64);
            // Rebuilds the 96-bit mantissa, applies the sign and multiplies by ten for each digit
            // of scale this value lacks.
            return (bits[3]<0?-magnitude:magnitude)*BigInteger.Pow(10,scale-((bits[3]>>16)&0xff));
        }
        BigInteger minimum=Units(min), maximum=Units(max), alignedStep=declaredStep>0?Units(declaredStep):BigInteger.One;
        if(quantityStep is>0)
        {
            var unit=Units(quantityStep.Value);
            // A stepped parameter must be a deterministic multiple of a coarser quantity grid.  Leaving lower anchored
            // at its declared minimum can pair the minimum with an impossible internal step, e.g. minimum 1 but step 40
            // for quantity_step 5.  Preserve the strategy's alignment while anchoring the swept grid to multiples.
            alignedStep=alignedStep/BigInteger.GreatestCommonDivisor(alignedStep,unit)*unit;
            lowerValue=0;
        }
        var lower=Units(lowerValue);
        // Every declared step must remain schedulable.  Approximate a non-uniform desired log grid with
        // an integral multiple of the declared/quantity step so a strategy-specific increment such as 2, 50
        // or 90 degrees cannot be weakened into an unaligned decimal suggestion.
        var step=BigInteger.Max(alignedStep,Ceil(BigInteger.Max(Units(desiredStep),BigInteger.One),alignedStep)*alignedStep);
        // Widens the step so the range spans at most about 20 intervals, which keeps the count
        // under the cap of 21.
        step=BigInteger.Max(step,Ceil(Ceil(maximum-minimum,20),alignedStep)*alignedStep);
        BigInteger anchor=Units(Math.Clamp(current,min,max));
        // Snaps the clamped current value down onto the aligned grid that starts at lower.
        anchor=lower+Floor(anchor-lower,alignedStep)*alignedStep;
        // The sweep runs through the anchor, trimmed to the grid points inside [minimum, maximum].
        var start=anchor+Ceil(minimum-anchor,step)*step;
        var finish=anchor+Floor(maximum-anchor,step)*step;
        // When no stepped point fits, a single value is offered: the first aligned point at or
        // above minimum.
        if(start>finish)
        {
            start=lower+Ceil(minimum-lower,alignedStep)*alignedStep;
            finish=start;
        }
        if(start>maximum||finish<minimum)return null;
        var candidates=new List<string>();
        for(var i=start;i<=finish;i+=step)
        {
            var v=Text(i,scale);
            // A single invalid or off-grid candidate discards the whole suggestion.
            if(!Valid(p,v)||(quantityStep is>0&&Parse(v)%quantityStep.Value!=0))return null;
            candidates.Add(v);
        }
        int count=candidates.Count;
        if(count<1||count>21)return null;
        return new(candidates[0],candidates[^1],Text(step,scale),reason+" Declared bounds and step are respected. This is a starting range, not a predicted optimum.");
    }

    // Rounds toward negative infinity for any integer unit with a positive denominator.
    static BigInteger Floor(BigInteger n,BigInteger d)
    {
        var q=BigInteger.DivRem(n,d,out var r);
        return r<0?q-1:q;
    }

    /// <summary>
    /// Ceiling by negation: Ceil(7,5) is -Floor(-7,5), which is -(-2) = 2.
    /// </summary>
    static BigInteger Ceil(BigInteger n,BigInteger d)=>-Floor(-n,d);

    static string Text(BigInteger value,int scale)
    {
        // Padding keeps a leading zero, so 5 at scale 2 becomes "005" and then "0.05". Trailing
        // zeros are trimmed, so 250 becomes "2.5".
        var digits=BigInteger.Abs(value).ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(scale+1,'0');
        if(scale>0)digits=digits.Insert(digits.Length-scale,".").TrimEnd('0').TrimEnd('.');
        return(value.Sign<0?"-":"")+digits;
    }
    /// <summary>
    /// Accepts only a leading sign and a decimal point, using the invariant culture. Exponents and
    /// group separators throw.
    /// </summary>
    static decimal Parse(string text)=>decimal.Parse(text,System.Globalization.NumberStyles.AllowLeadingSign|System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.InvariantCulture);

    static bool Valid(StrategyParameter p,string value)
    {
        // Uses the ParameterSpace constructor as the validator. Only argument, format and overflow
        // exceptions count as invalid, and any other exception propagates.
        try{_=new ParameterSpace([p],new Dictionary<string,string>{[p.Name]=value},[]);return true;}
        catch(Exception e) when(e is ArgumentException or FormatException or OverflowException){return false;}
    }
}
