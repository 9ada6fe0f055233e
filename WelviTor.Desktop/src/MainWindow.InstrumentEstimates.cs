using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelviTor.Data;
using WelviTor.Studio;

namespace WelviTor.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// Reads a bounded sample of each sampled dataset and estimates the instrument's price tick
    /// and quantity step from it. At most two estimates read at once (_instrumentEstimateSlots);
    /// one eight-second budget covers both the wait for a slot and every read, so a queued
    /// estimate can time out before reading anything.
    /// </summary>
    private async Task<InstrumentObservationEstimate> ReadInstrumentEstimateAsync(IReadOnlyList<DatasetManifest> inputs)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        await _instrumentEstimateSlots.WaitAsync(timeout.Token);
        try
        {
            var samples = new List<DatasetHeadPreview>(inputs.Count);
            foreach (var input in inputs)
                samples.Add(await _session.Catalog.ReadInstrumentSampleAsync(input.DatasetId, timeout.Token));
            return InstrumentObservationEstimates.Analyze(samples);
        }
        finally
        {
            // Released only after the wait succeeded; a cancelled wait throws before the try.
            _instrumentEstimateSlots.Release();
        }
    }
}
