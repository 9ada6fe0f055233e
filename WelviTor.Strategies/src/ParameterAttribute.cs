using System;

namespace WelviTor.Strategies;

/// <summary>Marks a public strategy property as a UI/sweep parameter.</summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public sealed class ParameterAttribute : Attribute
{
    /// <summary>
    /// Each value sits in a separate field so the setter can record that it was assigned, even when
    /// the assigned value is null.
    /// </summary>
    private object? _defaultValue;
    private object? _minimum;
    private object? _maximum;
    private object? _step;

    /// <summary>Creates metadata for a parameter whose external name comes from property reflection.</summary>
    public ParameterAttribute() { }

    /// <summary>Creates metadata with an explicit external parameter name.</summary>
    /// <param name="name">Stable external name used by configuration and sweeps.</param>
    public ParameterAttribute(string name) => Name = name;

    /// <summary>External parameter name. Null means use the property name.</summary>
    public string? Name { get; }

    /// <summary>Non-localized catalog key used to seed parameter display text.</summary>
    public string? Key { get; set; }

    /// <summary>Stable, non-localized grouping key used by user interfaces.</summary>
    public string? Group { get; set; }

    /// <summary>Explicit enum choices. Defaults to the enum values.</summary>
    public string[]? Choices { get; set; }

    /// <summary>Default property value. Sets <see cref="HasDefault"/>.</summary>
    public object? DefaultValue
    {
        get => _defaultValue;
        // Assigning null still sets HasDefault, so an explicit null default differs from an
        // omitted one.
        set { _defaultValue = value; HasDefault = true; }
    }

    /// <summary>Inclusive numeric minimum. Sets <see cref="HasMinimum"/>.</summary>
    public object? MinValue
    {
        get => _minimum;
        // HasMinimum becomes true on any assignment, null included; readers should check the flag,
        // not the value.
        set { _minimum = value; HasMinimum = true; }
    }

    /// <summary>Inclusive numeric maximum. Sets <see cref="HasMaximum"/>.</summary>
    public object? MaxValue
    {
        get => _maximum;
        set { _maximum = value; HasMaximum = true; }
    }

    /// <summary>Fixed numeric step. Sets <see cref="HasStep"/>.</summary>
    public object? Step
    {
        get => _step;
        set { _step = value; HasStep = true; }
    }

    /// <summary>
    /// Flags only ever go from false to true, because attribute named arguments can be assigned but
    /// not unset; private setters keep outside code from changing them.
    /// </summary>
    internal bool HasDefault { get; private set; }
    internal bool HasMinimum { get; private set; }
    internal bool HasMaximum { get; private set; }
    internal bool HasStep { get; private set; }
}
