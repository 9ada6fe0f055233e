/*
 * Models one display row of a price ladder: a price level with optional best bid and best ask
 * sizes, flags for gap rows and for skipped prices above, and pending-order text, all turned into
 * display strings. Size strings are filled only on rows flagged best bid or best ask.
 */
using System;
using System.Globalization;
using WelviTor.Execution;

namespace WelviTor.Desktop;

public sealed record ExecutionDomLadderRow(
	decimal Price,
	decimal? BidSize,
	decimal? AskSize,
	bool IsBestBid,
	bool IsBestAsk)
{
	public ExecutionPendingOrderMarker[] OwnBuyOrders { get; init; } = Array.Empty<ExecutionPendingOrderMarker>();

	public ExecutionPendingOrderMarker[] OwnSellOrders { get; init; } = Array.Empty<ExecutionPendingOrderMarker>();

	/// <summary>
	/// Formatting is delegated to ExecutionDomLadderModel.FormatPrice. MinimumPriceDecimals is zero
	/// unless it is set at init.
	/// </summary>
	public string PriceText => ExecutionDomLadderModel.FormatPrice(Price, MinimumPriceDecimals);

	public bool IsGapSeparator { get; init; }

	/// <summary>Visual scale for the bid-depth cell only.</summary>
	public double BidBarWidth { get; init; }

	/// <summary>Visual scale for the ask-depth cell only.</summary>
	public double AskBarWidth { get; init; }

	public bool HasSkippedPricesAbove { get; init; }

	public int MinimumPriceDecimals { get; init; }

	public string PendingOrderText { get; init; } = "";

	/// <summary>
	/// Pending orders are detected only by non-empty PendingOrderText, not by the OwnBuyOrders or
	/// OwnSellOrders arrays.
	/// </summary>
	public bool HasPendingOrders => PendingOrderText.Length > 0;

	public string DisplayPriceText => IsGapSeparator
		? "gap"
		: (HasPendingOrders ? "• " : "") + PriceText;

	/// <summary>
	/// The G29 format with the invariant culture drops trailing zeros, so 1.50m becomes "1.5".
	/// </summary>
	public string BidText => !IsBestBid
		? ""
		: (BidSize?.ToString("G29", CultureInfo.InvariantCulture) ?? "Not supplied");

	public string AskText => !IsBestAsk
		? ""
		: (AskSize?.ToString("G29", CultureInfo.InvariantCulture) ?? "Not supplied");

	/// <summary>
	/// A missing size reads "size unavailable" here but "Not supplied" in BidText.
	/// </summary>
	public string BidDisplayText => !IsBestBid
		? ""
		: "BID · " + (BidSize is null ? "size unavailable" : BidText);

	public string AskDisplayText => !IsBestAsk
		? ""
		: "ASK · " + (AskSize is null ? "size unavailable" : AskText);

	public string BidCellText => !IsBestBid
		? ""
		: (BidSize?.ToString("G29", CultureInfo.InvariantCulture) ?? "unavailable");

	public string AskCellText => !IsBestAsk
		? ""
		: (AskSize?.ToString("G29", CultureInfo.InvariantCulture) ?? "unavailable");

	public string Marker
	{
		get
		{
			if (IsGapSeparator)
				return "Skipped reference prices; no observed depth or order price.";

			// A row that is both best bid and best ask, with skipped prices above, gives "BEST BID
			// / ASK" followed by a newline and the skipped-prices note.
			var text = (IsBestBid && IsBestAsk ? "BEST BID / ASK"
				: IsBestBid ? "BEST BID"
				: IsBestAsk ? "BEST ASK"
				: "Reference price") +
				(HasSkippedPricesAbove ? "\nSkipped reference prices above; no observed depth." : "");
			return HasPendingOrders
				? text + "\nWorking orders (not book liquidity):\n" + PendingOrderText
				: text;
		}
	}
}
