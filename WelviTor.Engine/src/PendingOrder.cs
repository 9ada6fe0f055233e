/*
 * Holds an order that waits for a later bar, as an immutable record with its own members. The
 * symbol and the optional strategy and protection metadata share one object field. It holds a
 * plain string when no metadata is set, and a private TradingMetadata record otherwise. Each
 * metadata init setter creates, updates or collapses that record through Compact. Fill accounting
 * is stored as a value plus a presence flag: FilledQuantity and RemainingQuantity throw when the
 * flag is clear, and the OrNull variants return null instead. Equals and GetHashCode compare the
 * raw fields, so logically equal orders match only because Compact keeps the shared slot in one
 * form.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Serialization;

namespace WelviTor.Engine;

/// <summary>Order waiting for a later active-bar fill opportunity.</summary>
public sealed record PendingOrder
{
    /// <summary>
    /// Either the symbol string itself or a TradingMetadata that carries the symbol alongside the
    /// optional fields. Symbol casts to string whenever the slot is not metadata, so no other type
    /// may be stored here.
    /// </summary>
    private readonly object symbolStorage;
    /// <summary>
    /// Raw fill amount, kept even while hasFilledQuantity is false so that equality, hashing and
    /// copying never go through the throwing FilledQuantity getter.
    /// </summary>
    private readonly decimal filledQuantity;
    /// <summary>
    /// Presence flag for fill accounting; FilledQuantity, RemainingQuantity, the OrNull properties
    /// and the 13-value Deconstruct all branch on it.
    /// </summary>
    private readonly bool hasFilledQuantity;

    /// <summary>Creates a pending order.</summary>
    public PendingOrder(
        long Id,
        string Symbol,
        OrderSide Side,
        decimal Quantity,
        OrderType Type,
        long SubmittedAfterEventOrdinal,
        decimal FilledQuantity = 0m,
        decimal? LimitPrice = null,
        decimal? StopPrice = null,
        TimeInForce TimeInForce = TimeInForce.Gtc,
        DateTimeOffset? ExpiresAt = null,
        bool IsTriggered = false,
        long PrioritySequence = 0)
    {
        this.Id = Id;
        this.Side = Side;
        this.Quantity = Quantity;
        this.Type = Type;
        this.SubmittedAfterEventOrdinal = SubmittedAfterEventOrdinal;
        this.LimitPrice = LimitPrice;
        this.StopPrice = StopPrice;
        this.TimeInForce = TimeInForce;
        this.ExpiresAt = ExpiresAt;
        this.IsTriggered = IsTriggered;
        this.PrioritySequence = PrioritySequence;
        // Written straight to the field, so the order starts without metadata. Metadata properties
        // are set afterwards in an object initializer, and their setters read Symbol from this
        // slot.
        symbolStorage = Symbol;
        this.filledQuantity = FilledQuantity;
        // Set to true on every constructor call, even when FilledQuantity takes its default of 0.
        // Only the HasFilledQuantity init setter can clear it.
        hasFilledQuantity = true;
    }

    /// <summary>Stable simulator-owned identifier.</summary>
    [JsonPropertyOrder(-8)]
    public long Id { get; init; }

    /// <summary>Direction of the already-requested order.</summary>
    [JsonPropertyOrder(-6)]
    public OrderSide Side { get; init; }

    /// <summary>Original requested quantity.</summary>
    [JsonPropertyOrder(-5)]
    public decimal Quantity { get; init; }

    /// <summary>Limit or stop condition type.</summary>
    [JsonPropertyOrder(-4)]
    public OrderType Type { get; init; }

    /// <summary>Ordinal of the bar whose close accepted this order. The immediately following bar is the first evaluation opportunity.</summary>
    [JsonPropertyOrder(-3)]
    public long SubmittedAfterEventOrdinal { get; init; }

    /// <summary>Trigger or execution limit price for limit conditions.</summary>
    public decimal? LimitPrice { get; init; }

    /// <summary>Trigger price for stop conditions.</summary>
    public decimal? StopPrice { get; init; }

    /// <summary>Expiry policy carried with the order.</summary>
    public TimeInForce TimeInForce { get; init; }

    /// <summary>Optional expiry time for good-till-time orders.</summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>Whether a sequenced stop trigger has already activated this pending limit.</summary>
    public bool IsTriggered { get; init; }

    /// <summary>Replay-stable tie-breaker.</summary>
    public long PrioritySequence { get; init; }

    /// <summary>Whether fill accounting is present.</summary>
    [JsonIgnore]
    public bool HasFilledQuantity
    {
        get => hasFilledQuantity;
        // Setting false leaves filledQuantity untouched but makes FilledQuantity and
        // RemainingQuantity throw from then on. Equality still compares the hidden value.
        init => hasFilledQuantity = value;
    }

    /// <summary>Null instead of exception when persisted accounting is absent.</summary>
    [JsonIgnore]
    public decimal? FilledQuantityOrNull => hasFilledQuantity ? filledQuantity : null;

    /// <summary>Null rather than exception when persisted fill accounting is absent.</summary>
    [JsonIgnore]
    public decimal? RemainingQuantityOrNull => hasFilledQuantity ? Quantity - filledQuantity : null;

    /// <summary>Quantity already filled.</summary>
    /// <exception cref="PendingOrderAccountingUnavailableException">Thrown when fill accounting is absent.</exception>
    [JsonPropertyOrder(-2)]
    public decimal FilledQuantity
    {
        // With the flag clear this throws instead of returning the stored number.
        // RemainingQuantity, ToString and the 13-value Deconstruct therefore throw as well;
        // System.Text.Json also reads this getter and RemainingQuantity when writing.
        get => hasFilledQuantity ? filledQuantity : throw new PendingOrderAccountingUnavailableException();
        // Stores the amount without touching the presence flag. For example, `with {
        // FilledQuantity = 5m }` on a copy whose flag is false still throws when read.
        init => filledQuantity = value;
    }

    /// <summary>Stable instrument-reference identity.</summary>
    [JsonPropertyOrder(-7)]
    public string Symbol
    {
        // Reads the symbol from whichever form the slot holds, so callers never see the metadata
        // wrapper.
        get => symbolStorage is TradingMetadata metadata ? metadata.Symbol : (string)symbolStorage;
        // When metadata exists, a copy with the new symbol replaces it so the optional fields
        // survive. Otherwise the new string simply replaces the old one.
        init => symbolStorage = symbolStorage is TradingMetadata metadata ? Compact(metadata with { Symbol = value }) : value;
    }

    /// <summary>Quantity still open.</summary>
    public decimal RemainingQuantity => Quantity - FilledQuantity;

    /// <summary>Optional strategy label.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Label
    {
        // Null whenever the slot holds a plain string, which is how every metadata getter reports
        // that no metadata was set.
        get => (symbolStorage as TradingMetadata)?.Label;
        init
        {
            // Every metadata setter follows this pattern. Existing metadata gets an updated copy
            // that Compact may collapse back to a string, while a plain string gains metadata only
            // for a non-null value. For example, `with { Label = "a", Comment = null }` on a
            // string-only order creates metadata for Label; then Comment updates that copy and the
            // Label is kept. Setting null on a string-only order does nothing.
            if (symbolStorage is TradingMetadata metadata) { symbolStorage = Compact(metadata with { Label = value }); }
            else if (value is not null) { symbolStorage = new TradingMetadata(Symbol, Label: value); }
        }
    }

    /// <summary>Optional strategy comment.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Comment
    {
        get => (symbolStorage as TradingMetadata)?.Comment;
        init
        {
            if (symbolStorage is TradingMetadata metadata) { symbolStorage = Compact(metadata with { Comment = value }); }
            else if (value is not null) { symbolStorage = new TradingMetadata(Symbol, Comment: value); }
        }
    }

    /// <summary>Optional stop-loss distance in pips.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? StopLossPips
    {
        get => (symbolStorage as TradingMetadata)?.StopLossPips;
        init
        {
            if (symbolStorage is TradingMetadata metadata) { symbolStorage = Compact(metadata with { StopLossPips = value }); }
            else if (value is not null) { symbolStorage = new TradingMetadata(Symbol, StopLossPips: value); }
        }
    }

    /// <summary>Optional take-profit distance in pips.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? TakeProfitPips
    {
        get => (symbolStorage as TradingMetadata)?.TakeProfitPips;
        init
        {
            if (symbolStorage is TradingMetadata metadata) { symbolStorage = Compact(metadata with { TakeProfitPips = value }); }
            else if (value is not null) { symbolStorage = new TradingMetadata(Symbol, TakeProfitPips: value); }
        }
    }

    /// <summary>Position protected by this order, if any.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? ProtectionPositionId
    {
        get => (symbolStorage as TradingMetadata)?.ProtectionPositionId;
        init
        {
            // Built from the current Symbol, so an initializer that sets Symbol before this
            // property has the new symbol carried into the metadata; setting Symbol afterwards
            // updates it through the metadata branch.
            if (symbolStorage is TradingMetadata metadata) { symbolStorage = Compact(metadata with { ProtectionPositionId = value }); }
            else if (value is not null) { symbolStorage = new TradingMetadata(Symbol, ProtectionPositionId: value); }
        }
    }

    /// <summary>Stop-loss or take-profit role, if any.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProtectionOrderKind? ProtectionKind
    {
        get => (symbolStorage as TradingMetadata)?.ProtectionKind;
        init
        {
            if (symbolStorage is TradingMetadata metadata) { symbolStorage = Compact(metadata with { ProtectionKind = value }); }
            else if (value is not null) { symbolStorage = new TradingMetadata(Symbol, ProtectionKind: value); }
        }
    }

    /// <summary>Distinguishes an explicit all-empty caller from absent metadata.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool HasStrategyMetadata
    {
        // Reports false for a string-only slot, matching the WhenWritingDefault rule, so the flag
        // is written to JSON only when true.
        get => (symbolStorage as TradingMetadata)?.HasStrategyMetadata ?? false;
        init
        {
            // Setting true creates metadata even when every other field is null, and Compact keeps
            // it because the flag is part of its empty pattern. Setting false on a string-only
            // slot is a no-op.
            if (symbolStorage is TradingMetadata metadata) { symbolStorage = Compact(metadata with { HasStrategyMetadata = value }); }
            else if (value) { symbolStorage = new TradingMetadata(Symbol, HasStrategyMetadata: true); }
        }
    }

    /// <summary>
    /// Turns metadata whose optional fields are all null and whose flag is false back into the bare
    /// symbol string. Without this, an order that gained and then lost a Label would hold a
    /// TradingMetadata. A record never equals a string, so it would compare unequal to an order
    /// that never had one.
    /// </summary>
    private static object Compact(TradingMetadata value) => value is { Label: null, Comment: null, StopLossPips: null, TakeProfitPips: null, ProtectionPositionId: null, ProtectionKind: null, HasStrategyMetadata: false }
        ? value.Symbol
        : value;

    /// <summary>Deconstructs the order identity fields.</summary>
    public void Deconstruct(out long id, out string symbol, out OrderSide side, out decimal quantity, out OrderType type, out long submittedAfterEventOrdinal)
    {
        // Touches only the identity fields, so unlike the 13-value overload it never reads
        // FilledQuantity and does not throw when accounting is absent.
        id = Id;
        symbol = Symbol;
        side = Side;
        quantity = Quantity;
        type = Type;
        submittedAfterEventOrdinal = SubmittedAfterEventOrdinal;
    }

    /// <summary>Formats all public members.</summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(nameof(PendingOrder));
        builder.Append(" { ");
        // PrintMembers always returns true, so the closing brace gets a leading space, giving
        // "PendingOrder { Id = 1, ... }".
        if (PrintMembers(builder)) { builder.Append(' '); }
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>Appends each member as name = value.</summary>
    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException instead of overflowing the stack if
        // formatting is reached through deep recursion.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(nameof(Id)); builder.Append(" = "); builder.Append(Id);
        builder.Append(", "); builder.Append(nameof(Side)); builder.Append(" = "); builder.Append(Side);
        builder.Append(", "); builder.Append(nameof(Quantity)); builder.Append(" = "); builder.Append(Quantity);
        builder.Append(", "); builder.Append(nameof(Type)); builder.Append(" = "); builder.Append(Type);
        builder.Append(", "); builder.Append(nameof(SubmittedAfterEventOrdinal)); builder.Append(" = "); builder.Append(SubmittedAfterEventOrdinal);
        // A null nullable value is boxed to a null object, and StringBuilder appends nothing for
        // it, so an absent price prints as "LimitPrice = ," with nothing after the equals sign.
        builder.Append(", "); builder.Append(nameof(LimitPrice)); builder.Append(" = "); builder.Append(LimitPrice);
        builder.Append(", "); builder.Append(nameof(StopPrice)); builder.Append(" = "); builder.Append(StopPrice);
        builder.Append(", "); builder.Append(nameof(TimeInForce)); builder.Append(" = "); builder.Append(TimeInForce);
        builder.Append(", "); builder.Append(nameof(ExpiresAt)); builder.Append(" = "); builder.Append(ExpiresAt);
        builder.Append(", "); builder.Append(nameof(IsTriggered)); builder.Append(" = "); builder.Append(IsTriggered);
        builder.Append(", "); builder.Append(nameof(PrioritySequence)); builder.Append(" = "); builder.Append(PrioritySequence);
        builder.Append(", "); builder.Append(nameof(HasFilledQuantity)); builder.Append(" = "); builder.Append(HasFilledQuantity);
        builder.Append(", "); builder.Append(nameof(FilledQuantityOrNull)); builder.Append(" = "); builder.Append(FilledQuantityOrNull);
        builder.Append(", "); builder.Append(nameof(RemainingQuantityOrNull)); builder.Append(" = "); builder.Append(RemainingQuantityOrNull);
        // Calls the throwing getter, so ToString fails when fill accounting is absent.
        // FilledQuantityOrNull on the line above shows that case as an empty value.
        builder.Append(", "); builder.Append(nameof(FilledQuantity)); builder.Append(" = "); builder.Append(FilledQuantity);
        builder.Append(", "); builder.Append(nameof(Symbol)); builder.Append(" = "); builder.Append(Symbol);
        builder.Append(", "); builder.Append(nameof(RemainingQuantity)); builder.Append(" = "); builder.Append(RemainingQuantity);
        builder.Append(", "); builder.Append(nameof(Label)); builder.Append(" = "); builder.Append(Label);
        builder.Append(", "); builder.Append(nameof(Comment)); builder.Append(" = "); builder.Append(Comment);
        builder.Append(", "); builder.Append(nameof(StopLossPips)); builder.Append(" = "); builder.Append(StopLossPips);
        builder.Append(", "); builder.Append(nameof(TakeProfitPips)); builder.Append(" = "); builder.Append(TakeProfitPips);
        builder.Append(", "); builder.Append(nameof(ProtectionPositionId)); builder.Append(" = "); builder.Append(ProtectionPositionId);
        builder.Append(", "); builder.Append(nameof(ProtectionKind)); builder.Append(" = "); builder.Append(ProtectionKind);
        builder.Append(", "); builder.Append(nameof(HasStrategyMetadata)); builder.Append(" = "); builder.Append(HasStrategyMetadata);
        return true;
    }

    /// <summary>Hashes the stored fields.</summary>
    public override int GetHashCode()
    {
        // Folds each field's hash into a running value with a fixed multiplier, covering the same
        // fields in the same order as Equals, so equal orders hash alike.
        var hashCode = EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
        hashCode = (hashCode * -1521134295) + EqualityComparer<long>.Default.GetHashCode(Id);
        hashCode = (hashCode * -1521134295) + EqualityComparer<OrderSide>.Default.GetHashCode(Side);
        hashCode = (hashCode * -1521134295) + EqualityComparer<decimal>.Default.GetHashCode(Quantity);
        hashCode = (hashCode * -1521134295) + EqualityComparer<OrderType>.Default.GetHashCode(Type);
        hashCode = (hashCode * -1521134295) + EqualityComparer<long>.Default.GetHashCode(SubmittedAfterEventOrdinal);
        hashCode = (hashCode * -1521134295) + EqualityComparer<decimal?>.Default.GetHashCode(LimitPrice);
        hashCode = (hashCode * -1521134295) + EqualityComparer<decimal?>.Default.GetHashCode(StopPrice);
        hashCode = (hashCode * -1521134295) + EqualityComparer<TimeInForce>.Default.GetHashCode(TimeInForce);
        hashCode = (hashCode * -1521134295) + EqualityComparer<DateTimeOffset?>.Default.GetHashCode(ExpiresAt);
        hashCode = (hashCode * -1521134295) + EqualityComparer<bool>.Default.GetHashCode(IsTriggered);
        hashCode = (hashCode * -1521134295) + EqualityComparer<long>.Default.GetHashCode(PrioritySequence);
        // Hashed as object, so a plain string and a TradingMetadata use their own hash rules. This
        // matches Equals only while Compact keeps empty metadata in string form.
        hashCode = (hashCode * -1521134295) + EqualityComparer<object>.Default.GetHashCode(symbolStorage);
        // Uses the raw field and the flag after it rather than FilledQuantity, so hashing works
        // whether or not accounting is present.
        hashCode = (hashCode * -1521134295) + EqualityComparer<decimal>.Default.GetHashCode(filledQuantity);
        hashCode = (hashCode * -1521134295) + EqualityComparer<bool>.Default.GetHashCode(hasFilledQuantity);
        return hashCode;
    }

    /// <summary>Compares the stored fields.</summary>
    public bool Equals(PendingOrder? other) => ReferenceEquals(this, other)
        || (other is not null
            && EqualityContract == other.EqualityContract
            && EqualityComparer<long>.Default.Equals(Id, other.Id)
            && EqualityComparer<OrderSide>.Default.Equals(Side, other.Side)
            && EqualityComparer<decimal>.Default.Equals(Quantity, other.Quantity)
            && EqualityComparer<OrderType>.Default.Equals(Type, other.Type)
            && EqualityComparer<long>.Default.Equals(SubmittedAfterEventOrdinal, other.SubmittedAfterEventOrdinal)
            && EqualityComparer<decimal?>.Default.Equals(LimitPrice, other.LimitPrice)
            && EqualityComparer<decimal?>.Default.Equals(StopPrice, other.StopPrice)
            && EqualityComparer<TimeInForce>.Default.Equals(TimeInForce, other.TimeInForce)
            && EqualityComparer<DateTimeOffset?>.Default.Equals(ExpiresAt, other.ExpiresAt)
            && EqualityComparer<bool>.Default.Equals(IsTriggered, other.IsTriggered)
            && EqualityComparer<long>.Default.Equals(PrioritySequence, other.PrioritySequence)
            && EqualityComparer<object>.Default.Equals(symbolStorage, other.symbolStorage)
            && EqualityComparer<decimal>.Default.Equals(filledQuantity, other.filledQuantity)
            && EqualityComparer<bool>.Default.Equals(hasFilledQuantity, other.hasFilledQuantity));

    /// <summary>Copies all stored fields.</summary>
    private PendingOrder(PendingOrder original)
    {
        // Used by `with` expressions: every stored field is copied first, then the expression's
        // init setters run on the copy.
        Id = original.Id;
        Side = original.Side;
        Quantity = original.Quantity;
        Type = original.Type;
        SubmittedAfterEventOrdinal = original.SubmittedAfterEventOrdinal;
        LimitPrice = original.LimitPrice;
        StopPrice = original.StopPrice;
        TimeInForce = original.TimeInForce;
        ExpiresAt = original.ExpiresAt;
        IsTriggered = original.IsTriggered;
        PrioritySequence = original.PrioritySequence;
        // The metadata reference is shared rather than cloned. TradingMetadata has only init
        // properties, and the setters swap in new instances, so neither order can change the
        // other's metadata.
        symbolStorage = original.symbolStorage;
        filledQuantity = original.filledQuantity;
        hasFilledQuantity = original.hasFilledQuantity;
    }

    /// <summary>Deconstructs the persisted order fields.</summary>
    public void Deconstruct(out long Id, out string Symbol, out OrderSide Side, out decimal Quantity, out OrderType Type, out long SubmittedAfterEventOrdinal, out decimal FilledQuantity, out decimal? LimitPrice, out decimal? StopPrice, out TimeInForce TimeInForce, out DateTimeOffset? ExpiresAt, out bool IsTriggered, out long PrioritySequence)
    {
        Id = this.Id;
        Symbol = this.Symbol;
        Side = this.Side;
        Quantity = this.Quantity;
        Type = this.Type;
        SubmittedAfterEventOrdinal = this.SubmittedAfterEventOrdinal;
        // Reads the throwing getter, so this overload fails when fill accounting is absent; use
        // the six-value overload in that case.
        FilledQuantity = this.FilledQuantity;
        LimitPrice = this.LimitPrice;
        StopPrice = this.StopPrice;
        TimeInForce = this.TimeInForce;
        ExpiresAt = this.ExpiresAt;
        IsTriggered = this.IsTriggered;
        PrioritySequence = this.PrioritySequence;
    }

    /// <summary>
    /// Created only when at least one optional field or the flag is set. It keeps the symbol too,
    /// so a single object slot can stand for both forms.
    /// </summary>
    private sealed record TradingMetadata(
        string Symbol,
        string? Label = null,
        string? Comment = null,
        decimal? StopLossPips = null,
        decimal? TakeProfitPips = null,
        long? ProtectionPositionId = null,
        ProtectionOrderKind? ProtectionKind = null,
        bool HasStrategyMetadata = false);
}
