/*
 * Pairs a non-blank identifier with a non-null sequence of market events, validated on
 * construction.
 */
namespace WelviTor.Engine;

public sealed record NamedEventStream
{public NamedEventStream(string id, IEnumerable<MarketEvent> events){ArgumentException.ThrowIfNullOrWhiteSpace(id);ArgumentNullException.ThrowIfNull(events);Id=id;Events=events;}
 public string Id{get;}
 public IEnumerable<MarketEvent> Events{get;}}
