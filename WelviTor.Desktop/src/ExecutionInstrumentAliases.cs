using WelviTor.Execution;

namespace WelviTor.Desktop;

internal static class ExecutionInstrumentAliases
{
    public static string Suggest(ExecutionInstrument instrument, IEnumerable<ExecutionInstrument> catalogue)
    {
        // Materialized once because the catalogue is scanned several times below.
        var catalogueArray = catalogue.ToArray();

        // If the same broker instrument is already in the catalogue, reuse the
        // exact symbol it is registered under. A different instrument that
        // merely happens to carry the same bare symbol gets a new, separate
        // name below.
        var sameBrokerInstrument = catalogueArray.FirstOrDefault(i =>
            i.BrokerInstrumentId == instrument.BrokerInstrumentId &&
            i.AssetType == instrument.AssetType);
        if (sameBrokerInstrument != null) return sameBrokerInstrument.Symbol;

        // Otherwise prefer the bare symbol while no other catalogue instrument
        // shares it.
        if (catalogueArray.All(i => i.Symbol != instrument.Symbol)) return instrument.Symbol;

        // Another catalogue instrument already uses the bare symbol, so create
        // a distinct, deterministic alias. The name is capped at 64 characters.
        var ending = "_" + instrument.AssetType + (!string.IsNullOrEmpty(instrument.ContractExpiry)
            ? "_" + instrument.ContractExpiry.Replace("-", "")
            : "");
        // Keeps the ending whole and cuts the symbol so the result fits 64 characters. With an
        // ending of 20 characters, at most 44 symbol characters remain. If the ending alone
        // exceeds 64, the symbol is dropped and the result stays longer than 64.
        string Local(string ending) =>
            instrument.Symbol[..Math.Min(instrument.Symbol.Length, Math.Max(0, 64 - ending.Length))] + ending;
        var candidate = Local(ending);
        if (catalogueArray.All(i => i.Symbol != candidate)) return candidate;
        // The first retry adds only the broker id. Later retries append _2, _3 and so on, so the
        // output depends only on the instrument and the catalogue.
        for (var n = 1; ; n++)
        {
            candidate = Local(ending + "_" + instrument.BrokerInstrumentId +
                              (n == 1 ? "" : "_" + n));
            if (catalogueArray.All(i => i.Symbol != candidate)) return candidate;
        }
    }
}
