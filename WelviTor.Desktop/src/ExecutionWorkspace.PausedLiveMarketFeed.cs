/*
 * Supplies an ILiveMarketFeed that is fixed in a disconnected state. It builds one snapshot when
 * constructed, returns no records for any ordinal, and has nothing to release on disposal.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using WelviTor.Distribution;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WelviTor.Strategies;
using WelviTor.Research;
using WelviTor.StrategyHost;
using WelviTor.Execution;
using WelviTor.Studio;
using WelviTor.Activation;
using WelviTor.Workspace;
using WelviTor.Data;
using WelviTor.Providers;
using Controls = System.Windows.Controls;

namespace WelviTor.Desktop;

public sealed partial class ExecutionWorkspace : UserControl
{
    internal sealed partial record AutomaticUpdateTarget;
    private sealed class PausedLiveMarketFeed : ILiveMarketFeed
    {
        public LiveMarketSnapshot Snapshot { get; }
        /// <summary>
        /// Each instance gets a fresh random identifier, formatted as 32 hex digits without
        /// hyphens. The snapshot's other fields are empty collections, a null and a zero.
        /// </summary>
        public PausedLiveMarketFeed(LiveMarketSourceKind kind, string dataset, string schema, DatabentoLiveSubscription subscription) => Snapshot = new LiveMarketSnapshot(kind, LiveMarketState.Disconnected, Guid.NewGuid().ToString("N"), dataset, schema, subscription, [], [], null, 0, "Explicitly disconnected.");
        /// <summary>
        /// The ordinal is ignored, so callers polling for records after any position always get an
        /// empty array.
        /// </summary>
        public LiveMarketRecord[] ReadAfter(long ordinal) => [];
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
