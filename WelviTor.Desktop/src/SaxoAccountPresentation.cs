/*
 * Builds combo-box entries for authenticated broker accounts. Name prefers a display name that
 * differs from the account id. Otherwise, for live accounts whose id has a fixed prefix, it maps
 * the letter code after that prefix to a fixed description. CreateItem stacks that name over the
 * id and currency and reuses the combined text for the tooltip, type-ahead search and automation
 * name.
 */
namespace WelviTor.Desktop;

using WelviTor.Execution;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

internal static class SaxoAccountPresentation
{
    internal static string? Name(SaxoAuthenticatedAccount account, BrokerEnvironment environment)
    {
        if (!string.IsNullOrWhiteSpace(account.DisplayName) && account.DisplayName != account.AccountId)
            return account.DisplayName;
        // Accounts that are not live, or whose id lacks this prefix, get no derived name.
        if (environment != BrokerEnvironment.Live || !account.AccountId.StartsWith("77800/", StringComparison.Ordinal)) return null;
        var individualSuffix = account.AccountId[6..];
        // The code is TU when present, otherwise one letter, and the rest must be all digits:
        // TU123 gives TU, T123 gives T, while D12A or a bare D yields null.
        var prefixLength = individualSuffix.StartsWith("TU", StringComparison.Ordinal) ? 2 : 1;
        if (individualSuffix.Length <= prefixLength || individualSuffix[prefixLength..].Any(static c => c is < '0' or > '9')) return null;
        var kindCode = individualSuffix[..prefixLength];
        var description = kindCode switch
        {
            "D" or "Z" => "外国株式(一般)",
            "I" => "株価指数CFD",
            "N" => "外国株式等オプション",
            "P" => "外国株式オプション",
            "R" => "個別株CFD",
            "S" => "FX",
            "TU" or "T" => "外国株式(特定)",
            "X" => "商品CFD",
            _ => null
        };
        return description is null ? null : $"{kindCode}:{description}";
    }

    internal static ComboBoxItem CreateItem(SaxoAuthenticatedAccount account, BrokerEnvironment environment)
    {
        var kind = Name(account, environment);
        var identifier = $"{account.AccountId} · {account.Currency}";
        var text = new StackPanel
        {
            MaxWidth = 520,
            Margin = new(0, 2, 0, 2)
        };
        // Without a derived name only the id line is shown, at the larger font size.
        if (kind is not null)
            text.Children.Add(new TextBlock
            {
                Text = kind,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new(0, 0, 0, 2)
            });
        text.Children.Add(new TextBlock
        {
            Text = identifier,
            FontSize = kind is null ? 13 : 11,
            TextWrapping = TextWrapping.Wrap
        });
        // One text feeds the tooltip, keyboard text search and screen readers, so typing the start
        // of the derived name selects the item.
        var accessibilityName = kind is null ? identifier : $"{kind} · {identifier}";
        var item = new ComboBoxItem { Content = text, Tag = account, ToolTip = accessibilityName };
        TextSearch.SetText(item, accessibilityName);
        AutomationProperties.SetName(item, accessibilityName);
        return item;
    }
}
