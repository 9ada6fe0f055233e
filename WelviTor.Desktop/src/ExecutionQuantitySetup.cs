/*
 * Builds a plain-text review of how a strategy's order size relates to broker sizing rules and
 * account caps, and collects field-level issues plus at most one blocking "next step" message.
 * Review merges parameter defaults, source parameters and edited values, validates each parameter,
 * then describes each selected instrument. Only sources whose exact text and type match a bundled
 * catalog entry get a Binding that names the size parameter. Bindings are cached per source
 * instance. Deeper size, cap and ladder checks run only when a Binding is found. IsProvenNewEntry
 * decides whether a startup sizing problem becomes the blocker, using the latched execution
 * snapshot.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using WelviTor.Execution;
using WelviTor.Strategies;
using WelviTor.Studio;
namespace WelviTor.Desktop;
public static class ExecutionQuantitySetup
{
    // Explicit, bundled-source contracts. Names alone are never used to infer semantics.
    private static readonly Dictionary<string,Binding> Known=new(StringComparer.Ordinal){["sample-round-trip"]=new("Quantity","initial order size",true,["Symbol"]),["sample-buy-hold"]=new("Quantity","initial order size",true,["Symbol"]),
        ["sample-ma-crossover"]=Target(),["sample-mean-reversion"]=Target(),["sample-channel-breakout"]=Target(),["sample-trade-momentum"]=Target(),["sample-quote-momentum"]=Target(),
        ["sample-multi-symbol-trend"]=new("Quantity","target position for each symbol",false,["Symbol","OtherSymbol"]),["sample-multi-timezone-session"]=Target(),["sample-quote-trade-confirmation"]=Target(),
        ["sample-passive-ladder"]=new("QuantityPerLevel","requested size per ladder order, before inventory clipping",false,["Symbol"]),["sample-news-filter-ma"]=Target(),
        ["sample-jquants-statement-forecast"]=Target(),["sample-jquants-fundamental-forecast"]=Target()};
    /// <summary>
    /// Pairs each bundled catalog entry with a Known id to its source text and strategy type, which
    /// later serve as the identity test instead of the id or name.
    /// </summary>
    private static readonly (string Source,string Type,Binding Binding)[] Bundled=MainWindow.BundledStrategyCatalog().Where(x=>Known.ContainsKey(x.Id)).Select(x=>(x.SourceText,x.StrategyType,Known[x.Id])).ToArray();
    /// <summary>
    /// Keyed by the source instance, so the bundled match is computed once per instance and the
    /// entry does not keep the source alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ExecutionStrategySource,Identity> Identities=[];
    /// <summary>
    /// ImmediateEntry marks strategies whose configured size is submitted as-is at startup.
    /// SymbolParameters lists the parameters whose values name the traded symbols.
    /// </summary>
    private sealed record Binding(string Parameter,string Purpose,bool ImmediateEntry,string[] SymbolParameters);
    private sealed record Identity(Binding Binding);
    /// <summary>
    /// Default contract shared by the single-symbol target-position samples.
    /// </summary>
    private static Binding Target()=>new("Quantity","target position; actual orders also depend on existing exposure",false,["Symbol"]);
    /// <summary>
    /// Returns the joined review text, the first blocker or null, the bound parameter name or null,
    /// and de-duplicated field issues.
    /// </summary>
    public static ExecutionQuantitySetupReview Review(ExecutionStrategySource? source,IReadOnlyDictionary<string,string> values,ExecutionQuantitySetupContext context)
    {
        List<string> lines=["Order size comes from the strategy and its Parameters. Broker minimum quantities and increments apply."];
        var issues=new List<ExecutionQuantityFieldIssue>();
        // Live Limits win whenever present, and the context's own caps are used only when Limits
        // is null.
        decimal? orderCap=context.Limits?.MaximumOrderQuantity??context.OrderQuantityCap;
        decimal? absoluteCap=context.Limits?.MaximumAbsolutePosition??context.AbsolutePositionCap;
        if(source is not null)
        {
            // Later sources override earlier ones: schema defaults, then source parameters, then
            // edited values. Every schema name therefore has an entry for the lookup below.
            var combined=source.ParameterSchema.ToDictionary(x=>x.Name,x=>x.DefaultValue,StringComparer.Ordinal); foreach(var pair in source.Parameters)combined[pair.Key]=pair.Value; foreach(var pair in values)combined[pair.Key]=pair.Value; values=combined;
            // Each definition is validated alone, so one bad value yields its own issue and does
            // not hide errors in other parameters.
            foreach(var definition in source.ParameterSchema)try{new ParameterValidator([definition]).ConfigureParameters(new Dictionary<string,string>{[definition.Name]=values[definition.Name]});}
                catch(ArgumentException ex){issues.Add(new(ExecutionQuantityFieldTarget.Parameter,definition.Name,$"Invalid value: {ex.Message}",false));}
        }
        // Ordinal de-duplication and sorting keep the output order stable regardless of selection
        // order.
        var symbols=context.Symbols.Distinct(StringComparer.Ordinal).OrderBy(x=>x,StringComparer.Ordinal).ToArray();
        // Exactly one matching instrument is required; zero or duplicate matches are reported as
        // unresolved.
        foreach(string symbol in symbols){var matches=context.Instruments.Where(x=>x.Symbol==symbol).ToArray();lines.Add(matches.Length==1?ExecutionQuantityRules.Describe(matches[0]):$"{symbol}: sizing rules are unavailable. Find and resolve this contract before reviewing its order size.");
            // Cap checks need a positive step and minimum. For example, an order cap of 50 against
            // a minimum of 100 adds a MaximumOrderQuantity issue.
            if(matches.Length==1&&matches[0] is{} instrument&&instrument.QuantityStep>0&&instrument.MinimumQuantity is {} minimum&&minimum>0)
            {if(orderCap is >0 and var cap&&cap<minimum)issues.Add(new(ExecutionQuantityFieldTarget.AccountLimit,"MaximumOrderQuantity",$"Needs review: the order quantity cap {Format(cap)} is below {symbol}'s broker minimum {Format(minimum)} {ExecutionQuantityRules.Unit(instrument)}. It prevents a minimum-size new order. Keep this protective cap if intentional, or review the strategy size and cap.",true));
             if(absoluteCap is >0 and var absCap&&absCap<minimum)issues.Add(new(ExecutionQuantityFieldTarget.AccountLimit,"MaximumAbsolutePosition",$"Needs review: the absolute position cap {Format(absCap)} cannot fit {symbol}'s broker minimum {Format(minimum)} {ExecutionQuantityRules.Unit(instrument)} when opening from flat. Reductions and reversals may differ. Keep this protective cap if intentional, or review the intended exposure and cap.",true));
            }
        }
        // With no symbols, the loop above adds no instrument lines, so this prompt stands in for
        // them.
        if(symbols.Length==0)lines.Add("Choose instruments to see their broker-resolved minimum, quantity step and units.");
        // A source with no exact bundled match gets the default tuple, whose Binding is null. That
        // null is cached and leads to the "not inferred" message.
        Binding? binding=source is null?null:Identities.GetValue(source,x=>new Identity(Bundled.FirstOrDefault(y=>y.Source==x.SourceText&&y.Type==x.StrategyType).Binding)).Binding;string? firstBlocker=null;
        if(source is not null&&binding is not null)
        {
        // The size is only reviewed when the bound parameter is declared as Int32 or Decimal and
        // has a merged value.
        if(source.ParameterSchema.FirstOrDefault(x=>x.Name==binding.Parameter&&x.Kind is ParameterKind.Int32 or ParameterKind.Decimal) is {} definition&&values.TryGetValue(binding.Parameter,out string? raw))
        {
            // The value is shown as entered, not reformatted, alongside the declared bounds.
            lines.Add($"{binding.Parameter} = {raw} · {binding.Purpose}. {Declaration(definition)}");
            // Only symbol parameters whose values are among the selected symbols are checked, each
            // once, and each needs a unique instrument match.
            if(Number(raw,out decimal configured)){foreach(string symbol in binding.SymbolParameters.Select(values.GetValueOrDefault).OfType<string>().Where(symbols.Contains).Distinct(StringComparer.Ordinal)){var matches=context.Instruments.Where(x=>x.Symbol==symbol).ToArray();if(matches.Length==1&&matches[0] is {} instrument){
                // A per-level size below the broker minimum can never be placed. The ??= keeps the
                // earliest blocker when several symbols fail.
                if(binding.Parameter=="QuantityPerLevel"&&instrument.MinimumQuantity is {} broker&&broker>0&&configured>0&&configured<broker)
                {string blocker=$"QuantityPerLevel {Format(configured)} is below {symbol}'s reported minimum {Format(broker)} {ExecutionQuantityRules.Unit(instrument)}.";firstBlocker??=$"Open Parameters and review {blocker} This ladder cannot place a minimum-size order with the current per-level quantity. Studio has not changed the quantity.";lines.Add(blocker);issues.Add(new(ExecutionQuantityFieldTarget.Parameter,binding.Parameter,blocker,false));}
                if(ExecutionQuantityRules.Issue(instrument,configured) is {} issue){
                    lines.Add($"Review {binding.Parameter}: {issue}");
                    // Issues are recorded only when the step is positive and any reported minimum
                    // is positive. For non-immediate bindings the text explains that actual orders
                    // may differ.
                    if(instrument.QuantityStep>0&&(instrument.MinimumQuantity is not {} reportedMinimum||reportedMinimum>0))issues.Add(new(ExecutionQuantityFieldTarget.Parameter,binding.Parameter,$"Needs review: {issue}{(binding.ImmediateEntry?"":" This is a configured target or per-level request; actual orders may differ with exposure or inventory clipping.")}",true));
                    // When the declared maximum is below the broker minimum, no in-bounds edit can
                    // satisfy the broker, so a different version or source edit is suggested.
                    if(instrument.MinimumQuantity is {} minimum&&definition.Maximum is {} ceilingText&&Number(ceilingText,out decimal ceiling)&&ceiling<minimum)
                        lines.Add($"This version's declared maximum {ceilingText} is below the broker minimum {Format(minimum)}. Choose a suitable current strategy version or explicitly edit and validate its source.");
                    // Only immediate-entry strategies with a usable step and minimum can have a
                    // predictable first order.
                    if(binding.ImmediateEntry&&configured>0&&instrument.QuantityStep>0&&(instrument.MinimumQuantity is not {} immediateMinimum||immediateMinimum>0))
                    {
                        // Example: step 100 and configured 150 gives 150 % 100 = 50, so the size
                        // is off-step. Configured 50 with minimum 100 fails the minimum test.
                        if(configured%instrument.QuantityStep!=0||instrument.MinimumQuantity is {} immediateBroker&&configured<immediateBroker)
                        {if(IsProvenNewEntry(context,instrument)&&firstBlocker is null)
                            firstBlocker=$"Next step: open Parameters and correct {binding.Parameter} for {symbol}. This exact bundled strategy submits that quantity at startup. {issue}";
                        }
                    }
                }
            }}
            // A null or zero cap fails the "> 0" pattern, so absent caps are not compared.
            if(orderCap is > 0&&configured>orderCap){string text=$"The configured {binding.Parameter} {Format(configured)} exceeds the order quantity cap {Format(orderCap.Value)}. Review the intended size and cap; keep a protective cap if intentional. Actual orders still depend on the strategy.";lines.Add(text);issues.Add(new(ExecutionQuantityFieldTarget.AccountLimit,"MaximumOrderQuantity",$"Needs review: {text}",true));}
            if(absoluteCap is > 0&&configured>absoluteCap){string text=$"The configured {binding.Parameter} {Format(configured)} exceeds the absolute position cap {Format(absoluteCap.Value)} when opening from flat. Existing exposure, pending orders, reductions and reversals can change the result. Review the intended exposure and cap.";lines.Add(text);issues.Add(new(ExecutionQuantityFieldTarget.AccountLimit,"MaximumAbsolutePosition",$"Needs review: {text}",true));}
            }
            else lines.Add($"Enter a valid numeric {binding.Parameter} within this strategy's declared bounds.");
        }
        // Ladder-specific checks; binding is non-null here because this sits inside the
        // bound-source branch.
        if(binding.Parameter=="QuantityPerLevel"&&values.TryGetValue("MaximumInventory",out string? inventoryB))
        {
            lines.Add($"MaximumInventory = {inventoryB} limits the ladder's inventory budget and may reduce each submitted order below QuantityPerLevel. Review both values against the broker minimum.");
            // Levels must be plain digits from 1 to 5 under NumberStyles.None. The ladder symbol
            // must also be one of the selected symbols.
            if((context.Limits?.MaximumOpenOrders??context.OpenOrderCap) is > 0 and var openCap&&values.TryGetValue("Levels",out string? levelsText)&&int.TryParse(levelsText,NumberStyles.None,CultureInfo.InvariantCulture,out int levels)&&levels is>=1 and<=5&&values.TryGetValue(binding.Parameter,out string? perLevelText)&&Number(perLevelText,out decimal perLevel)&&perLevel>0&&Number(inventoryB,out decimal inventory)&&inventory>0&&values.TryGetValue("Symbol",out string? selectedSymbol)&&symbols.Contains(selectedSymbol))
            {
                // Simulates how many levels the inventory funds. Each level consumes up to
                // perLevel until the levels or the inventory run out.
                int bidLossesBeforeSellSlot=0;decimal remaining=inventory;
                // Example: inventory 250, perLevel 100 and 5 levels consume 100, 100 and 50,
                // giving 3 levels. The batch is then 6, which exceeds an open-order cap of 4.
                for(;bidLossesBeforeSellSlot<levels&&remaining>0;bidLossesBeforeSellSlot++)remaining-=Math.Min(remaining,perLevel);
                int singleGroupBatch=bidLossesBeforeSellSlot*2;
                if(singleGroupBatch>openCap)
                {
                    string text=$"Needs review: this ladder can request up to {singleGroupBatch.ToString(CultureInfo.InvariantCulture)} new limit orders per refresh from flat ({bidLossesBeforeSellSlot.ToString(CultureInfo.InvariantCulture)} per side) when both sides have usable prices. Open orders cap {openCap.ToString(CultureInfo.InvariantCulture)} may stop that batch. Existing broker and reserved requests also count. This is a plan, not the current open-order count; keep the protective cap if intentional or review Levels, inventory and the cap.";
                    issues.Add(new(ExecutionQuantityFieldTarget.AccountLimit,"MaximumOpenOrders",text,true));lines.Add(text);
                }
            }
            // Even a large enough QuantityPerLevel is clipped to the inventory budget. An
            // inventory below the broker minimum therefore blocks a minimum-size opening order.
            if(source.ParameterSchema.Any(x=>x.Name=="MaximumInventory"&&x.Kind is ParameterKind.Int32 or ParameterKind.Decimal)&&Number(inventoryB,out decimal inventoryCap)&&inventoryCap>0&&values.TryGetValue(binding.Parameter,out string? orderRaw)&&Number(orderRaw,out decimal orderQuantity)&&orderQuantity>0)
            {foreach(string symbol in binding.SymbolParameters.Select(values.GetValueOrDefault).OfType<string>().Where(symbols.Contains).Distinct(StringComparer.Ordinal)){var matches=context.Instruments.Where(x=>x.Symbol==symbol).ToArray();if(matches.Length==1&&matches[0] is {} instrument&&instrument.QuantityStep>0&&instrument.MinimumQuantity is {} minimum&&minimum>0&&inventoryCap<minimum){
                string text=$"Needs review: MaximumInventory {inventoryB} can clip the ladder's opening order below {symbol}'s broker minimum {Format(minimum)} {ExecutionQuantityRules.Unit(instrument)} when opening from flat, even if QuantityPerLevel is large enough. Review both parameters and the intended inventory; existing exposure and cancellations may differ.";issues.Add(new(ExecutionQuantityFieldTarget.Parameter,"MaximumInventory",text,true));lines.Add(text);}}}
        }
        }
        else if(source is not null)lines.Add("Order sizes are not inferred for this source. Review its code; a parameter name such as Quantity does not prove how the strategy uses it.");
        // The "Armed" label appears only when the snapshot carries risk data.
        if(context.Limits is {} caps)lines.Add((context.Snapshot?.Risk is not null?"Armed account caps: ":"Account caps: ")+$"order quantity {Format(caps.MaximumOrderQuantity)}; absolute position {Format(caps.MaximumAbsolutePosition)}; order notional {Format(caps.MaximumOrderNotional)} {context.AccountCurrency}. Notional uses account-currency value and may reject an otherwise valid quantity.");
        lines.Add("This review does not predict every order. Positions, pending orders and strategy logic can change submitted sizes; broker rules still apply.");
        // Distinct drops duplicate issues, for example when several symbols produce identical text
        // under the issue type's equality.
        return new(string.Join("\n",lines),firstBlocker,binding?.Parameter){FieldIssues=issues.Distinct().ToArray()};
    }
    // A blocker is advice only when the predictable first order is new. Exposure,
    // an order relating to the symbol, or a trade not yet captured in the
    // latched snapshot no longer prove that starting from flat with no
    // outstanding order.
    private static bool IsProvenNewEntry(ExecutionQuantitySetupContext context,ExecutionInstrument instrument)
    {
        // Any missing or incomplete snapshot part means the state from flat is unproven, and the
        // method returns false.
        var snapshot=context.Snapshot;
        // Requires a reconciled or armed state, complete broker and fill data, a connection, and
        // applied quotes for the symbol.
        if(snapshot?.State is not(ExecutionState.Reconciled or ExecutionState.Armed)||snapshot.Broker is not({Complete:true,FillsComplete:true} broker)||snapshot.Connection is null||!snapshot.AppliedQuoteSymbols.Contains(instrument.Symbol,StringComparer.Ordinal))return false;
        var latest=snapshot.Connection.Instruments.Where(x=>x.Symbol==instrument.Symbol).ToArray();
        // The latest connection must report the same single instrument with unchanged identity and
        // sizing fields; otherwise the reviewed rules may be stale.
        if(latest.Length!=1||latest[0].BrokerInstrumentId!=instrument.BrokerInstrumentId||latest[0].AssetType!=instrument.AssetType||latest[0].QuantityStep!=instrument.QuantityStep||latest[0].MinimumQuantity!=instrument.MinimumQuantity)return false;
        // Any non-zero position, broker order or pending intent for the symbol means the first
        // order may not be a fresh entry.
        return !broker.Positions.Any(x=>x.Symbol==instrument.Symbol&&x.Quantity!=0)
            &&!broker.Orders.Any(x=>x.Symbol==instrument.Symbol)
            &&!snapshot.Intents.Any(x=>x.Order.Symbol==instrument.Symbol&&x.Status is ExecutionIntentStatus.Prepared or ExecutionIntentStatus.Prepared or ExecutionIntentStatus.Acknowledged);
    }
    /// <summary>
    /// Missing bounds are shown as "not declared" rather than left blank.
    /// </summary>
    private static string Declaration(StrategyParameter definition)=>$"Strategy bounds: min {definition.Minimum??"not declared"}; max {definition.Maximum??"not declared"}; step {definition.Step??"not declared"}.";
    // Use the same numeric parser as the strategy's declared integer/decimal
    // parameter contract, so review advice agrees with source controls and broker
    // quantity validation for values such as "+100" or "00100".
    private static bool Number(string raw,out decimal value)=>decimal.TryParse(raw,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out value);
    /// <summary>
    /// Invariant culture keeps decimal points and digits consistent in messages whatever the user's
    /// locale.
    /// </summary>
    private static string Format(decimal value)=>value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Wraps a given schema as a ResearchStrategy so that its ConfigureParameters can validate
    /// values against just that schema.
    /// </summary>
    private sealed class ParameterValidator(StrategyParameter[] schema):ResearchStrategy
    {public override IReadOnlyList<StrategyParameter> Parameters=>schema;}
}
