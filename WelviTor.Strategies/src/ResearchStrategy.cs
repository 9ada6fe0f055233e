/*
 * Gives replay strategies one base class that does two jobs. First, it routes market events, order
 * updates and position updates to overridable hooks, which are either empty or pass the call to
 * narrower hooks. Second, it builds a parameter schema, either from an overridden Parameters list
 * or from [Parameter]-annotated auto-properties found by reflection. ConfigureParameters checks
 * the supplied string values against that schema only once, stores them in canonical form and
 * writes typed values straight into the properties' backing fields. EffectiveParameters,
 * ParameterSchema and the typed accessors throw until configuration has succeeded. The Print
 * helpers write console output under the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using WelviTor.Engine;

namespace WelviTor.Strategies;

/// <summary>
/// Abstract: a concrete strategy overrides only the hooks and parameter members it needs, and each
/// hook it leaves alone either does nothing or forwards to a narrower hook.
/// </summary>
public abstract class ResearchStrategy : IStrategyLifecycle, IReplayStrategy, IReplayStopStrategy
{
    /// <summary>
    /// Guards both the lazy discovery of property bindings and the one-time configuration. Monitor
    /// locks are reentrant, so ConfigureParameters can call PropertyParameters while it already
    /// holds this lock.
    /// </summary>
    private readonly object _configurationLock = new();
    /// <summary>
    /// Stays null until discovery succeeds. If discovery throws, ??= never assigns, so the next
    /// call runs discovery again and raises the same error.
    /// </summary>
    private PropertyParameter[]? _propertyParameters;

    /// <summary>
    /// Default source for Parameters: one Snapshot of each discovered binding's schema, in
    /// discovery order, exposed as a read-only array.
    /// </summary>
    private IReadOnlyList<StrategyParameter> AttributeParameterSchema() =>
        Array.AsReadOnly(PropertyParameters()
            .Select(binding => binding.Schema.Snapshot())
            .ToArray());

    private PropertyParameter[] PropertyParameters()
    {
        lock (_configurationLock) return _propertyParameters ??= DiscoverPropertyParameters();
    }

    /// <summary>
    /// Merges an overridden Parameters list with the attribute-derived schemas. Without an
    /// override, the declared list already is the attribute schema, and appending it again would
    /// trip the duplicate-name check.
    /// </summary>
    private IReadOnlyList<StrategyParameter> ConfigurationDeclarations(IReadOnlyList<StrategyParameter> declared)
    {
        PropertyParameter[] attributeBindings = PropertyParameters();
        // An override that itself returns the attribute schema (for example through
        // base.Parameters) still gets the attribute schemas appended, so each such name appears
        // twice and configuration fails as a duplicate.
        return attributeBindings.Length == 0 || !OverridesParameterSchema()
            ? declared
            : declared.Concat(attributeBindings.Select(binding => binding.Schema)).ToArray();
    }

    private bool OverridesParameterSchema()
    {
        // The Parameters getter declared here. Any true override in a subclass resolves back to it
        // through GetBaseDefinition.
        MethodInfo baseDefinition = typeof(ResearchStrategy).GetProperty(nameof(Parameters))!.GetMethod!;
        // Walks from the runtime type up to, but not including, this class. A property hidden with
        // new has its own base definition, so it does not count as an override.
        for (Type? type = GetType(); type is not null && type != typeof(ResearchStrategy); type = type.BaseType)
        {
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (method.IsVirtual && method.GetBaseDefinition() == baseDefinition) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Reflects over the subclass hierarchy to turn each [Parameter]-annotated auto-property into a
    /// StrategyParameter bound to its backing field. Every rule is checked here, the default
    /// included, so a malformed declaration fails on first access rather than at configuration.
    /// </summary>
    private PropertyParameter[] DiscoverPropertyParameters()
    {
        List<Type> hierarchy = [];
        for (Type? type = GetType(); type is not null && type != typeof(ResearchStrategy); type = type.BaseType)
            hierarchy.Add(type);
        // Reversed so that base types come first. Bindings therefore list inherited parameters
        // before derived ones, each in metadata order within its type.
        hierarchy.Reverse();

        // Non-public and static properties are collected too, so an annotated one of those is
        // reported by the accessor check rather than silently skipped.
        PropertyInfo[] declarations = hierarchy
            .SelectMany(type => type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly).OrderBy(property => property.MetadataToken))
            .ToArray();
        List<PropertyParameter> bindings = [];
        // GroupBy keeps first-seen order and the element order inside each group, so the last
        // entry in a group is the most-derived declaration of that name.
        foreach (IGrouping<string, PropertyInfo> entries in declarations.GroupBy(property => property.Name, StringComparer.Ordinal))
        {
            var annotated = entries.Select(property => (Property: property, Attribute: property.GetCustomAttribute<ParameterAttribute>(inherit: false))).ToArray();
            if (!annotated.Any(item => item.Attribute is not null)) continue;
            // Every declaration of a name must share one base slot, meaning they are overrides of
            // the same property. A new-hiding property or an indexer with the same name gives a
            // second slot and is rejected.
            if (annotated.Select(item => (item.Property.GetMethod ?? item.Property.SetMethod)!.GetBaseDefinition()).Distinct().Count() != 1)
                throw ParameterError(entries.Key, "A parameter property cannot be hidden by a new property or indexer overload. Use a distinct property name or a true override.");

            // The most-derived declaration supplies the accessors and backing field. The attribute
            // comes from the most-derived annotated declaration, so an override without
            // [Parameter] keeps its base's attribute.
            PropertyInfo property = annotated[^1].Property;
            ParameterAttribute attribute = annotated.Last(item => item.Attribute is not null).Attribute!;
            MethodInfo? getter = property.GetMethod;
            MethodInfo? setter = property.SetMethod;
            // Init-only setters are recognised by the IsExternalInit required modifier on the
            // setter's return parameter.
            if (property.GetIndexParameters().Length != 0 || getter is null || setter is null ||
                !getter.IsPublic || !setter.IsPublic || getter.IsStatic || setter.IsStatic ||
                setter.ReturnParameter.GetRequiredCustomModifiers().Contains(typeof(IsExternalInit)))
                throw ParameterError(property.Name, "Use a public instance auto-property with public get and set accessors; static, indexer, private-set and init-only properties are unsupported.");
            // Looks up the auto-property backing field by its name pattern on the declaring type.
            // Writing this field later bypasses the accessors, which is why the checks below
            // require the field and both accessors to be compiler generated.
            FieldInfo? storage = property.DeclaringType!.GetField($"<{property.Name}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (storage is null || storage.IsInitOnly || storage.FieldType != property.PropertyType ||
                !storage.IsDefined(typeof(CompilerGeneratedAttribute), inherit: false) ||
                !getter.IsDefined(typeof(CompilerGeneratedAttribute), inherit: false) ||
                !setter.IsDefined(typeof(CompilerGeneratedAttribute), inherit: false))
                throw ParameterError(property.Name, "Parameter binding supports auto-properties only. Custom getters or setters can have side effects; use a public get; set; auto-property.");

            // double maps to the Decimal kind. Its values are validated as exact decimals and must
            // then survive the double round-trip check in PropertyValue.
            ParameterKind kind = property.PropertyType == typeof(int) ? ParameterKind.Int32
                : property.PropertyType == typeof(decimal) || property.PropertyType == typeof(double) ? ParameterKind.Decimal
                : property.PropertyType == typeof(bool) ? ParameterKind.Boolean
                : property.PropertyType == typeof(string) ? ParameterKind.Text
                : throw ParameterError(property.Name, "Supported parameter property types are int, decimal, double, bool and string.");
            // Every attribute must set DefaultValue explicitly, since an absent default cannot be
            // told apart from false or zero.
            if (!attribute.HasDefault) throw ParameterError(property.Name, "Specify DefaultValue explicitly; false and zero are valid explicit defaults.");
            if (kind is ParameterKind.Boolean or ParameterKind.Text && (attribute.HasMinimum || attribute.HasMaximum || attribute.HasStep))
                throw ParameterError(property.Name, "MinValue, MaxValue and Step apply only to numeric properties. Remove them from a bool or string parameter.");
            // Key, when given, replaces the property name as the parameter name used in schemas
            // and supplied values.
            var schema = new StrategyParameter(
                attribute.Key ?? property.Name,
                kind,
                AttributeValue(property.Name, kind, attribute.DefaultValue),
                attribute.HasMinimum ? AttributeValue(property.Name, kind, attribute.MinValue!) : null,
                attribute.HasMaximum ? AttributeValue(property.Name, kind, attribute.MaxValue!) : null,
                attribute.HasStep ? AttributeValue(property.Name, kind, attribute.Step!) : null)
            {
                DisplayName = attribute.Name,
                Group = attribute.Group,
                Choices = attribute.Choices is null ? null : Array.AsReadOnly(attribute.Choices.ToArray())
            };
            ValidateName(schema.Name);
            ValidateParameterPresentation(schema);
            ValidateConstraints(schema);
            // The default is canonicalised and then converted once, purely to fail now, for
            // instance on a double default that cannot round-trip. The converted value is
            // discarded.
            string canonical = ValidateValue(schema, schema.DefaultValue!);
            _ = PropertyValue(property, canonical);
            bindings.Add(new PropertyParameter(property, storage, schema));
            // The count is checked after adding, so the 129th binding is the one that throws.
            if (bindings.Count > 128)
                throw ParameterError(property.Name, "At most 128 parameters may be declared.");
        }

        return bindings.ToArray();
    }

    /// <summary>
    /// Turns an attribute's object value into the string form that the shared validators accept.
    /// Strings pass through unchanged and are validated later; bool becomes "true" or "false"; any
    /// other value for a Boolean or Text parameter is rejected.
    /// </summary>
    private static string AttributeValue(string name, ParameterKind kind, object value)
    {
        if (value is null) throw ParameterError(name, "Parameter values and explicitly supplied constraints cannot be null.");
        if (value is string text) return text;
        if (kind == ParameterKind.Boolean && value is bool boolean) return boolean ? "true" : "false";
        if (kind is ParameterKind.Boolean or ParameterKind.Text)
            throw ParameterError(name, "Use a bool/string literal or its validated string representation for this parameter type.");
        // Integers use invariant formatting, and float and double use round-trip "R" formatting.
        // Any other type, decimal included, or a non-finite value, throws.
        string formatted = value switch
        {
            sbyte or byte or short or ushort or int or uint or long or ulong => ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture),
            float single when float.IsFinite(single) => single.ToString("R", CultureInfo.InvariantCulture),
            double floating when double.IsFinite(floating) => floating.ToString("R", CultureInfo.InvariantCulture),
            _ => throw ParameterError(name, "Use a finite numeric literal or an exact invariant numeric string; NaN and infinity are unsupported.")
        };
        // "R" can produce exponent notation, which Number rejects, so the exponent is expanded
        // into plain digits.
        return ExpandExponent(formatted);
    }

    /// <summary>
    /// Rewrites mantissa-exponent text as plain decimal digits. For "1E-05": mantissa "1", exponent
    /// -5, location 1 + (-5) = -4, result "0." + "0000" + "1" = "0.00001". For "1.5E+20": digits
    /// "15", location 1 + 20 = 21, result "15" followed by 19 zeros.
    /// </summary>
    private static string ExpandExponent(string text)
    {
        int exponentIndex = text.IndexOfAny(['E', 'e']);
        if (exponentIndex < 0) return text;
        string mantissa = text[..exponentIndex];
        // int.Parse with the invariant culture accepts the explicit "+" or "-" that exponent
        // notation writes.
        int exponent = int.Parse(text[(exponentIndex + 1)..], CultureInfo.InvariantCulture);
        string sign = mantissa.StartsWith('-') ? "-" : "";
        if (sign.Length != 0) mantissa = mantissa[1..];
        int point = mantissa.IndexOf('.');
        string digits = mantissa.Replace(".", "", StringComparison.Ordinal);
        // Where the decimal point lands: its original position in the unsigned mantissa (or the
        // mantissa's end if there is none), shifted by the exponent.
        int location = (point < 0 ? mantissa.Length : point) + exponent;
        if (location <= 0) return sign + "0." + new string('0', -location) + digits;
        return location >= digits.Length
            ? sign + digits + new string('0', location - digits.Length)
            : sign + digits[..location] + "." + digits[location..];
    }

    /// <summary>
    /// Converts a canonical value string into the object stored in the backing field. Canonical
    /// strings come from ValidateValue, so the int and decimal parses do not fail on format.
    /// </summary>
    private static object PropertyValue(PropertyInfo property, string canonical)
    {
        if (property.PropertyType == typeof(string)) return canonical;
        if (property.PropertyType == typeof(bool)) return canonical == "true";
        if (property.PropertyType == typeof(int)) return int.Parse(canonical, CultureInfo.InvariantCulture);
        // Only a leading sign and a decimal point are allowed, matching the syntax that Number
        // enforces.
        decimal exactDecimal = decimal.Parse(canonical, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
        if (property.PropertyType == typeof(decimal)) return exactDecimal;
        // A double is accepted only if its shortest round-trip text equals the decimal exactly.
        // "0.1" parses to the double 0.1, prints back as "0.1" and passes.
        // "0.10000000000000000001" also prints back as "0.1", differs from the decimal, and is
        // rejected.
        double doubleValue = double.Parse(canonical, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
        string shortest = ExpandExponent(doubleValue.ToString("R", CultureInfo.InvariantCulture));
        if (!double.IsFinite(doubleValue) || !ExactlyRepresented(shortest, exactDecimal))
            throw ParameterError(property.Name, "The validated decimal value cannot round-trip through double without losing precision. Use a decimal property or a representable value.");
        return doubleValue;
    }

    /// <summary>
    /// Writes configured values into every bound backing field, all or nothing. Every value is
    /// converted and every original read before the first write, so a conversion error leaves all
    /// fields untouched.
    /// </summary>
    private void BindPropertyParameters(IReadOnlyDictionary<string, string> values)
    {
        PropertyParameter[] bindings = PropertyParameters();
        if (bindings.Length == 0) return;
        (FieldInfo Storage, object Value, object? Original)[] updates = bindings
            .Select(binding => (binding.Storage, PropertyValue(binding.Property, values[binding.Schema.Name]), binding.Storage.GetValue(this)))
            .ToArray();
        int written = 0;
        try
        {
            foreach ((FieldInfo storage, object value, _) in updates) { storage.SetValue(this, value); written++; }
        }
        catch
        {
            // If a write throws, the fields already written are restored in reverse order before
            // the exception is rethrown.
            for (int index = written - 1; index >= 0; index--) updates[index].Storage.SetValue(this, updates[index].Original);
            throw;
        }
    }

    /// <summary>
    /// DisplayName and Group may be null. If present, each must be non-blank, at most 128
    /// characters and free of control characters.
    /// </summary>
    private static void ValidateParameterPresentation(StrategyParameter definition)
    {
        foreach (string? label in new[] { definition.DisplayName, definition.Group })
            if (label is not null && (string.IsNullOrWhiteSpace(label) || label.Length > 128 || label.Any(char.IsControl)))
                throw ParameterError(definition.Name, "DisplayName and Group must be nonblank text of at most 128 characters without control characters, or omitted.");
    }

    private static StrategyParameterValidationException ParameterError(string name, string message) =>
        new($"Parameter '{name}': {message}");

    /// <summary>
    /// Type tests run in this order and the first match wins.
    /// </summary>
    public virtual void OnEvent(ReplayContext context, MarketEvent marketEvent)
    {
        // An event of an unlisted type is dropped without notice.
        switch (marketEvent)
        {
            case JpxAuctionSession session: OnJpxAuctionSession(context, session); break;
            case JpxMarket market: OnJpxMarket(context, market); break;
            case ReplayTimer timer: OnReplayTimer(context, timer); break;
            case BarOpen bar: OnBarOpened(context, bar); break;
            case BarClose bar: OnBarClosed(context, bar); break;
            // Trades and quotes both go through OnTick, so overriding OnTick without calling base
            // stops OnTrade and OnQuote from being called.
            case Trade or Quote: OnTick(context, marketEvent); break;
            case InformationEvent information: OnInformation(context, information); break;
            case FxRate rate: OnFxRate(context, rate); break;
            case FuturesSettlement settlement: OnFuturesSettlement(context, settlement); break;
            case StockSplit split: OnStockSplit(context, split); break;
            case DividendEntitlement entitlement: OnDividendEntitlement(context, entitlement); break;
            case DividendPayment payment: OnDividendPayment(context, payment); break;
        }
    }
    public virtual void OnJpxAuctionSession(ReplayContext context, JpxAuctionSession session) { }
    public virtual void OnJpxMarket(ReplayContext context, JpxMarket market) { }
    public virtual void OnReplayTimer(ReplayContext context, ReplayTimer timer) { }
    public virtual void OnBarOpened(ReplayContext context, BarOpen bar) { }
    public virtual void OnBarClosed(ReplayContext context, BarClose bar) { }
    public virtual void OnTick(ReplayContext context, MarketEvent tick)
    {
        switch (tick)
        {
            case Trade trade: OnTrade(context, trade); break;
            case Quote quote: OnQuote(context, quote); break;
        }
    }
    public virtual void OnTrade(ReplayContext context, Trade trade) { }
    public virtual void OnQuote(ReplayContext context, Quote quote) { }
    public virtual void OnInformation(ReplayContext context, InformationEvent information) { }
    public virtual void OnFxRate(ReplayContext context, FxRate rate) { }
    public virtual void OnFuturesSettlement(ReplayContext context, FuturesSettlement settlement) { }
    public virtual void OnStockSplit(ReplayContext context, StockSplit split) { }
    public virtual void OnDividendEntitlement(ReplayContext context, DividendEntitlement entitlement) { }
    public virtual void OnDividendPayment(ReplayContext context, DividendPayment payment) { }

    /// <summary>
    /// Caches the result of the reflection scan after the first read of LifecycleEnabled.
    /// </summary>
    private bool? _lifecycleEnabled;
    /// <summary>
    /// Virtual, so a subclass can return a fixed answer instead of relying on the override scan.
    /// </summary>
    public virtual bool LifecycleEnabled =>
        _lifecycleEnabled ??= HasLifecycleOverride();

    /// <summary>
    /// True when any class between the runtime type and this class overrides one of the order, fill
    /// or position hooks declared here. OnStart, OnFinish, OnStop and the market-event hooks are
    /// not among the names checked, and generic methods are skipped.
    /// </summary>
    private bool HasLifecycleOverride()
    {
        for (Type? type = GetType(); type is not null && type != typeof(ResearchStrategy); type = type.BaseType)
        {
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                if (method.IsVirtual && !method.IsGenericMethod && method.GetBaseDefinition() is { DeclaringType: var declaringType } baseMethod &&
                    declaringType == typeof(ResearchStrategy) &&
                    baseMethod.Name is nameof(OnOrderUpdate) or nameof(OnOrderFilled) or nameof(OnOrderSubmitted) or nameof(OnOrderTriggered) or nameof(OnOrderCancelled) or nameof(OnPositionOpened) or nameof(OnPositionClosed)
                        or nameof(OnOrderAccepted) or nameof(OnOrderReplaced) or nameof(OnOrderRejected) or nameof(OnOrderAcknowledged) or nameof(OnOrderPartiallyFilled)
                        or nameof(OnOrderExpired) or nameof(OnOrderUnknown) or nameof(OnFill) or nameof(OnPositionChanged) or nameof(OnPositionReversed))
                    return true;
        }
        return false;
    }

    /// <summary>
    /// Dispatches on Kind to the matching specific hook, and any other Kind value reaches no hook.
    /// Overriding this method without calling base stops all the specific order hooks.
    /// </summary>
    public virtual void OnOrderUpdate(ReplayContext context, StrategyOrderUpdate update)
    {
        switch (update.Kind)
        {
            case StrategyOrderUpdateKind.Submitted: OnOrderSubmitted(context, update); break;
            case StrategyOrderUpdateKind.Accepted: OnOrderAccepted(context, update); break;
            case StrategyOrderUpdateKind.Acknowledged: OnOrderAcknowledged(context, update); break;
            case StrategyOrderUpdateKind.Replaced: OnOrderReplaced(context, update); break;
            case StrategyOrderUpdateKind.Triggered: OnOrderTriggered(context, update); break;
            case StrategyOrderUpdateKind.PartiallyFilled: OnOrderPartiallyFilled(context, update); break;
            case StrategyOrderUpdateKind.Filled: OnOrderFilled(context, update); break;
            case StrategyOrderUpdateKind.Cancelled: OnOrderCancelled(context, update); break;
            case StrategyOrderUpdateKind.Expired: OnOrderExpired(context, update); break;
            case StrategyOrderUpdateKind.Rejected: OnOrderRejected(context, update); break;
            case StrategyOrderUpdateKind.Unknown: OnOrderUnknown(context, update); break;
        }
    }
    public virtual void OnOrderSubmitted(ReplayContext context, StrategyOrderUpdate update) { }
    public virtual void OnOrderAccepted(ReplayContext context, StrategyOrderUpdate update) { }
    public virtual void OnOrderAcknowledged(ReplayContext context, StrategyOrderUpdate update) { }
    public virtual void OnOrderReplaced(ReplayContext context, StrategyOrderUpdate update) { }
    public virtual void OnOrderTriggered(ReplayContext context, StrategyOrderUpdate update) { }
    public virtual void OnOrderPartiallyFilled(ReplayContext context, StrategyOrderUpdate update) { }
    public virtual void OnOrderFilled(ReplayContext context, StrategyOrderUpdate update) { }
    public virtual void OnOrderCancelled(ReplayContext context, StrategyOrderUpdate update) { }
    public virtual void OnOrderExpired(ReplayContext context, StrategyOrderUpdate update) { }
    public virtual void OnOrderRejected(ReplayContext context, StrategyOrderUpdate update) { }
    public virtual void OnOrderUnknown(ReplayContext context, StrategyOrderUpdate update) { }
    public virtual void OnFill(ReplayContext context, StrategyFill fill) { }
    /// <summary>
    /// Only Opened, Closed and Reversed reach a hook; other kinds are ignored here.
    /// </summary>
    public virtual void OnPositionChanged(ReplayContext context, StrategyPositionUpdate update)
    {
        switch (update.Kind)
        {
            case StrategyPositionUpdateKind.Opened: OnPositionOpened(context, update); break;
            case StrategyPositionUpdateKind.Closed: OnPositionClosed(context, update); break;
            case StrategyPositionUpdateKind.Reversed: OnPositionReversed(context, update); break;
        }
    }
    public virtual void OnPositionOpened(ReplayContext context, StrategyPositionUpdate update) { }
    public virtual void OnPositionClosed(ReplayContext context, StrategyPositionUpdate update) { }
    public virtual void OnPositionReversed(ReplayContext context, StrategyPositionUpdate update) { }

    /// <summary>
    /// By default, the schema discovered from [Parameter] properties. An override declares
    /// parameters by hand, and any attribute parameters are then appended during configuration.
    /// </summary>
    public virtual IReadOnlyList<StrategyParameter> Parameters => AttributeParameterSchema();
    public IReadOnlyDictionary<string, string> EffectiveParameters => Configured.Values;
    public IReadOnlyList<StrategyParameter> ParameterSchema => Configured.Schema;
    /// <summary>
    /// Throws until ConfigureParameters has completed successfully.
    /// </summary>
    private Configuration Configured => _configuration ?? throw new InvalidOperationException("Parameters have not been configured.");

    private Configuration? _configuration;
    /// <summary>
    /// Set while configuration runs, so a reentrant call on the same thread is refused even though
    /// the reentrant lock would let it through.
    /// </summary>
    private bool _configuring;

    /// <summary>
    /// The immutable result of configuration: the validated schema, canonical values for every
    /// declared name, and each name's kind for the typed accessors.
    /// </summary>
    private sealed record Configuration(
        IReadOnlyList<StrategyParameter> Schema,
        IReadOnlyDictionary<string, string> Values,
        IReadOnlyDictionary<string, ParameterKind> Kinds);

    /// <summary>
    /// Links a discovered property to its backing field and the schema built from its attribute.
    /// </summary>
    private sealed record PropertyParameter(
        PropertyInfo Property,
        FieldInfo Storage,
        StrategyParameter Schema);

    /// <summary>
    /// Validates and freezes the parameter set exactly once. Declarations are read, validated and
    /// given canonical defaults; supplied keys are checked; supplied values replace defaults after
    /// validation; then the property fields are written and the configuration is published.
    /// </summary>
    public void ConfigureParameters(IReadOnlyDictionary<string, string> supplied)
    {
        ArgumentNullException.ThrowIfNull(supplied);
        lock (_configurationLock)
        {
        // A completed configuration or one already in progress both block another call, on this or
        // any other thread.
        if (_configuration is not null || _configuring)
            throw new InvalidOperationException("Parameters can be configured only once.");
        _configuring = true;
        try
        {
        // Parameters is read once, and a null list is itself a validation error.
        IReadOnlyList<StrategyParameter> declarations = ConfigurationDeclarations(Parameters
            ?? throw new StrategyParameterValidationException("Parameter declarations cannot be null."));
        if (declarations.Count > 128)
            throw new StrategyParameterValidationException("At most 128 parameters may be declared.");

        var schema = new List<StrategyParameter>();
        var kinds = new Dictionary<string, ParameterKind>(StringComparer.Ordinal);
        var defaults = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (StrategyParameter definition in declarations)
        {
            if (schema.Count == 128)
                throw new StrategyParameterValidationException("At most 128 parameters may be declared.");
            if (definition is null) throw new StrategyParameterValidationException("A parameter declaration cannot be null.");
            ValidateName(definition.Name);
            if (!Enum.IsDefined(definition.Kind)) throw new StrategyParameterValidationException($"Undefined kind for parameter '{definition.Name}'.");
            // Names are compared ordinally, so "Size" and "size" are distinct parameters.
            if (!kinds.TryAdd(definition.Name, definition.Kind))
                throw new StrategyParameterValidationException($"Duplicate parameter '{definition.Name}'.");
            StrategyParameter immutableDefinition = definition.Snapshot();
            ValidateParameterPresentation(immutableDefinition);
            ValidateConstraints(immutableDefinition);
            // Defaults are stored in canonical form, for example "TRUE" becomes "true" and a
            // Decimal "1.50" becomes "1.5".
            defaults.Add(immutableDefinition.Name, ValidateValue(immutableDefinition, immutableDefinition.DefaultValue!));
            schema.Add(immutableDefinition);
        }

        var submitted = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, string> item in supplied)
        {
            ValidateName(item.Key);
            if (!kinds.ContainsKey(item.Key))
                throw new StrategyParameterValidationException($"Unknown parameter '{item.Key}'.", nameof(supplied));
            // Catches a dictionary implementation that yields the same key twice, which would
            // otherwise let one value silently replace another.
            if (!submitted.TryAdd(item.Key, item.Value))
                throw new StrategyParameterValidationException($"Duplicate supplied parameter '{item.Key}'.", nameof(supplied));
        }

        // Parameters that were not supplied keep their canonical defaults. Supplied values go
        // through the same validation and canonicalisation as defaults.
        foreach (StrategyParameter definition in schema)
            if (submitted.TryGetValue(definition.Name, out string? value))
                defaults[definition.Name] = ValidateValue(definition, value);

        var configuration = new Configuration(
            Array.AsReadOnly(schema.ToArray()),
            new ReadOnlyDictionary<string, string>(defaults),
            new ReadOnlyDictionary<string, ParameterKind>(kinds));
        // Fields are written before _configuration is assigned. If binding throws, the fields have
        // been rolled back, nothing is published, and the finally block clears _configuring so a
        // later call can try again.
        BindPropertyParameters(defaults);
        _configuration = configuration;
        }
        finally { _configuring = false; }
        }
    }
    /// <summary>
    /// Stored Int32 values are canonical integer strings, so this parse cannot fail.
    /// </summary>
    protected int Int32Parameter(string name) =>
        int.Parse(Value(name, ParameterKind.Int32), CultureInfo.InvariantCulture);
    /// <summary>
    /// Also serves double-typed properties, since they are declared with the Decimal kind.
    /// </summary>
    protected decimal DecimalParameter(string name) =>
        decimal.Parse(Value(name, ParameterKind.Decimal), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
    protected bool BooleanParameter(string name) => Value(name, ParameterKind.Boolean) == "true";
    protected string TextParameter(string name) => Value(name, ParameterKind.Text);
    /// <summary>
    /// A missing or null name raises a validation error, while a kind mismatch raises
    /// InvalidOperationException, so misuse by the caller is reported differently from an
    /// undeclared name.
    /// </summary>
    private string Value(string name, ParameterKind expected)
    {
        Configuration configuration = Configured;
        if (name is null || !configuration.Kinds.TryGetValue(name, out ParameterKind kind))
            throw new StrategyParameterValidationException("The parameter is not declared.", nameof(name));
        if (kind != expected)
            throw new InvalidOperationException($"Parameter '{name}' is {kind}, not {expected}.");
        return configuration.Values[name];
    }

    public virtual void OnStart(ReplayContext context) { }
    public virtual void OnFinish(ReplayContext context) { }

    /// <summary>
    /// Accepts a letter or underscore followed by letters, digits or underscores, ASCII only and 1
    /// to 64 characters long.
    /// </summary>
    private static void ValidateName(string name)
    {
        if (name is null || name.Length is < 1 or > 64 || !IdentifierStart(name[0]) || name.Skip(1).Any(c => !IdentifierStart(c) && c is not (>= '0' and <= '9')))
            throw new StrategyParameterValidationException("Parameter names must be ASCII identifiers with 1 to 64 characters.");
    }

    private static bool IdentifierStart(char value) => value is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or '_';

    /// <summary>
    /// Checks the declaration itself rather than a value. Choices are allowed only on Text
    /// parameters. Bool and Text parameters take no numeric limits. Numeric limits must parse under
    /// the parameter's own kind, so an Int32 step of "0.5" is rejected. The minimum may not exceed
    /// the maximum, and the step must be positive.
    /// </summary>
    private static void ValidateConstraints(StrategyParameter definition)
    {
        IReadOnlyList<string>? choices = definition.Choices;
        if (choices is not null &&
            (definition.Kind != ParameterKind.Text || choices.Count is < 1 or > 64 ||
             choices.Any(static value => value is null || value.Length > 128 || value.Contains('\r') || value.Contains('\n')) ||
             choices.Distinct(StringComparer.Ordinal).Count() != choices.Count))
            throw new StrategyParameterValidationException(
                $"Parameter '{definition.Name}' Choices must contain 1 to 64 distinct, single-line text values of at most 128 characters, for a string parameter only.");
        // A null DefaultValue fails here through ValidateLength. Whether the default is among the
        // Choices is checked later, by ValidateValue.
        ValidateLength(definition.DefaultValue!);
        foreach (string? limit in new[] { definition.Minimum, definition.Maximum, definition.Step })
            if (limit is not null) ValidateLength(limit);
        if (definition.Kind is ParameterKind.Boolean or ParameterKind.Text)
        {
            if (definition.Minimum is not null || definition.Maximum is not null || definition.Step is not null)
                throw new StrategyParameterValidationException($"Parameter '{definition.Name}' cannot have numeric constraints.");
            return;
        }
        decimal? minimum = definition.Minimum is null ? null : Number(definition, definition.Minimum);
        decimal? maximum = definition.Maximum is null ? null : Number(definition, definition.Maximum);
        if (minimum is not null && maximum is not null && minimum > maximum)
            throw new StrategyParameterValidationException($"Parameter '{definition.Name}' has an inverted range.");
        if (definition.Step is not null && Number(definition, definition.Step) <= 0m)
            throw new StrategyParameterValidationException($"Parameter '{definition.Name}' must have a positive step.");
    }

    /// <summary>
    /// Validates one value and returns its canonical string. Text is returned as given, but must be
    /// one of the Choices when Choices exist. Booleans are matched case-insensitively and
    /// lowercased.
    /// </summary>
    private static string ValidateValue(StrategyParameter definition, string value)
    {
        ValidateLength(value);
        if (definition.Kind == ParameterKind.Text)
        {
            if (definition.Choices is not null && !definition.Choices.Contains(value, StringComparer.Ordinal))
                throw new StrategyParameterValidationException($"Parameter '{definition.Name}' must be one of its declared Choices: {string.Join(", ", definition.Choices)}.");
            return value;
        }
        if (definition.Kind == ParameterKind.Boolean)
        {
            if (string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)) return "true";
            if (string.Equals(value, "false", StringComparison.OrdinalIgnoreCase)) return "false";
            throw new StrategyParameterValidationException($"Parameter '{definition.Name}' must be true or false.");
        }

        decimal number = Number(definition, value);
        decimal? minimum = definition.Minimum is null ? null : Number(definition, definition.Minimum);
        decimal? maximum = definition.Maximum is null ? null : Number(definition, definition.Maximum);
        if (minimum is not null && number < minimum || maximum is not null && number > maximum)
            throw new StrategyParameterValidationException($"Parameter '{definition.Name}' is outside its inclusive range.");
        // Steps are counted from the minimum, or from zero when there is none. With minimum 1 and
        // step 0.5, 2.5 passes, while 2.25 gives (225 - 100) mod 50 = 25 and fails.
        if (definition.Step is not null && !OnStep(number, minimum ?? 0m, Number(definition, definition.Step)))
            throw new StrategyParameterValidationException($"Parameter '{definition.Name}' does not align with its step.");
        // Drops trailing zeros and a leading plus, so "007" becomes "7" and "2.50" becomes "2.5".
        return number.ToString("0.############################", CultureInfo.InvariantCulture);
    }

    private static void ValidateLength(string value)
    {
        if (value is null || value.Length > 4096)
            throw new StrategyParameterValidationException("Parameter values must be non-null and at most 4096 characters.");
    }

    /// <summary>
    /// Hand-checks the syntax before parsing: an optional sign, digits, and at most one point, only
    /// for Decimal. Whitespace, exponents and group separators are therefore rejected. Text with no
    /// digits, such as "", "-" or ".", fails the digit count.
    /// </summary>
    private static decimal Number(StrategyParameter definition, string value)
    {
        ValidateLength(value);
        int digits = 0;
        bool point = false;
        for (int index = value.Length > 0 && value[0] is '+' or '-' ? 1 : 0; index < value.Length; index++)
        {
            char character = value[index];
            if (character is >= '0' and <= '9') digits++;
            else if (value[index] == '.' && !point && definition.Kind == ParameterKind.Decimal) point = true;
            else throw new StrategyParameterValidationException($"Parameter '{definition.Name}' requires invariant numeric syntax.");
        }
        if (digits == 0) throw new StrategyParameterValidationException($"Parameter '{definition.Name}' requires a numeric value.");
        if (definition.Kind == ParameterKind.Int32)
        {
            // TryParse catches Int32 overflow after the syntax scan has passed.
            if (!int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int integer))
                throw new StrategyParameterValidationException($"Parameter '{definition.Name}' requires an Int32 value.");
            return integer;
        }
        // decimal parsing rounds digits beyond its precision, so the exactness check rejects text
        // that parses into a different value than it spells.
        if (!decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal number) || !ExactlyRepresented(value, number))
            throw new StrategyParameterValidationException($"Parameter '{definition.Name}' requires an exactly representable decimal value.");
        return number;
    }

    /// <summary>
    /// Compares text and decimal as exact fractions by cross-multiplication: source/10^scale equals
    /// mantissa/10^sourceScale. For "2.50" the source is 250 at scale 2, the decimal gives 250 at
    /// scale 2, and both sides are 25000.
    /// </summary>
    private static bool ExactlyRepresented(string text, decimal number)
    {
        int point = text.IndexOf('.');
        int scale = point < 0 ? 0 : text.Length - point - 1;
        // With the point removed, what remains is a signed integer string, which BigInteger parses
        // in the invariant culture.
        BigInteger source = BigInteger.Parse(text.Replace(".", "", StringComparison.Ordinal), CultureInfo.InvariantCulture);
        (BigInteger mantissa, int sourceScale) = Parts(number);
        return source * BigInteger.Pow(10, sourceScale) == mantissa * BigInteger.Pow(10, scale);
    }

    /// <summary>
    /// Tests whether value minus anchor is a whole multiple of step, exactly. All three are raised
    /// to a common scale as BigIntegers, so no decimal rounding is involved.
    /// </summary>
    private static bool OnStep(decimal value, decimal anchor, decimal step)
    {
        (BigInteger numerator, int scale) = Parts(value);
        (BigInteger origin, int originScale) = Parts(anchor);
        (BigInteger divisor, int divisorScale) = Parts(step);
        int common = Math.Max(Math.Max(scale, originScale), divisorScale);
        return (numerator * BigInteger.Pow(10, common - scale) - origin * BigInteger.Pow(10, common - originScale)) % (divisor * BigInteger.Pow(10, common - divisorScale)) == 0;
    }

    /// <summary>
    /// decimal.GetBits holds the 96-bit magnitude in its first three ints. In the fourth, bit 31 is
    /// the sign and bits 16 to 23 are the scale.
    /// </summary>
    private static (BigInteger Mantissa, int Scale) Parts(decimal value)
    {
        int[] bits = decimal.GetBits(value);
        var mantissa = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
        if ((bits[3] & int.MinValue) != 0) mantissa = -mantissa;
        return (mantissa, (bits[3] >> 16) & 0xff);
    }

    /// <summary>Writes one value through the invariant culture and terminates the current line.</summary>
    protected void Print(object? value) => Console.WriteLine(Convert.ToString(value, CultureInfo.InvariantCulture));

    /// <summary>Terminates the current line.</summary>
    protected void Print() => Console.WriteLine();

    /// <summary>Writes values separated by spaces and terminates the current line.</summary>
    protected void Print(object? first, object? second, params object?[]? remaining) =>
        Console.WriteLine(Join([first, second, .. remaining ?? []]));

    /// <summary>
    /// Writes using the .NET composite-format grammar under the invariant culture. If the format does
    /// not consume every supplied argument, the unconsumed arguments follow the formatted output.
    /// </summary>
    protected void Print(string format, params object?[]? args)
    {
        // A null format prints as an empty line, and null args behave like no arguments.
        format ??= string.Empty;
        args ??= [];
        // With no arguments the format is written literally, so braces in ordinary text need no
        // escaping.
        if (args.Length == 0)
        {
            Console.WriteLine(format);
            return;
        }

        try
        {
            CompositeFormat compiled = CompositeFormat.Parse(format);
            // A format with no placeholders, or one needing more arguments than were given, falls
            // back to printing the format and all arguments joined by spaces. Print("{0}+{1}", 1,
            // 2, 3) prints "1+2 3".
            if (compiled.MinimumArgumentCount > 0 && compiled.MinimumArgumentCount <= args.Length)
            {
                string formatted = string.Format(CultureInfo.InvariantCulture, compiled, args);
                // Only arguments at or past MinimumArgumentCount are appended; lower indexes that
                // the format skips are not.
                if (args.Length > compiled.MinimumArgumentCount)
                    formatted += " " + Join(args.Skip(compiled.MinimumArgumentCount));
                Console.WriteLine(formatted);
                return;
            }
        }
        catch (FormatException) { /* ordinary text remains inspectable */ }

        Console.WriteLine(Join([format, .. args]));
    }

    /// <summary>
    /// Convert.ToString renders null as an empty string, so a null argument leaves an empty slot
    /// between spaces.
    /// </summary>
    private static string Join(IEnumerable<object?> values) =>
        string.Join(" ", values.Select(value => Convert.ToString(value, CultureInfo.InvariantCulture)));

    /// <summary>
    /// Forwards to the parameterless OnStop. Overriding this overload without calling base means
    /// the parameterless one is never called.
    /// </summary>
    public virtual void OnStop(ReplayContext context) => OnStop();
    protected virtual void OnStop() { }
}
