/*
 * Shows catalog groups as a folder tree by splitting each group name on '/', so every name prefix
 * becomes a node tagged with its path. SetFolders either keeps the tree and only reapplies the
 * selection when the groups equal the previous set, or rebuilds the tree. A rebuild keeps expanded
 * paths, and it keeps the selection if that path still exists. The updating flag silences the
 * selection handler during these programmatic changes, so PathSelected fires only for user clicks
 * or direct SelectPath calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using WelviTor.Studio;

namespace WelviTor.Desktop;

public sealed class DatasetFolderTree : TreeView
{
    /// <summary>
    /// While set, the SelectedItemChanged handler returns early, leaving SelectedPath unchanged and
    /// raising no PathSelected.
    /// </summary>
    bool updating;
    public string? SelectedPath { get; private set; }
    public event Action<string?>? PathSelected;
    CatalogGroup[] previous = [];

    public DatasetFolderTree()
    {
        Padding = new Thickness(6);
        VirtualizingPanel.SetIsVirtualizing(this, true);
        VirtualizingPanel.SetVirtualizationMode(this, VirtualizationMode.Recycling);
        ScrollViewer.SetCanContentScroll(this, true);
        StudioTheme.Bind(this, BackgroundProperty, "Studio.Surface");
        StudioTheme.Bind(this, ForegroundProperty, "Studio.Text");
        StudioTheme.Bind(this, BorderBrushProperty, "Studio.Border");
        AutomationProperties.SetAutomationId(this, "DatasetFolderTree");
        SelectedItemChanged += (_, _) =>
        {
            if (updating)
                return;
            // The root node has no Tag, so selecting it yields null, which stands for all data.
            SelectedPath = (SelectedItem as TreeViewItem)?.Tag as string;
            PathSelected?.Invoke(SelectedPath);
        };
    }
    public void SetFolders(IEnumerable<CatalogGroup> folders, string? selection)
    {
        var values = folders.ToArray();
        // When the groups equal the previous set, the tree is not rebuilt and only the selection
        // is reapplied.
        if (Items.Count > 0 && previous.SequenceEqual(values))
        {
            updating = true;
            try
            {
                // A selection missing from the tree falls back to the root.
                if (Find(Items, selection) is null)
                    selection = null;
                SelectPath(selection);
                SelectedPath = selection;
            }
            finally
            {
                updating = false;
            }
            return;
        }
        previous = values;
        // Expanded paths are gathered before Items.Clear so that rebuilt nodes with the same path
        // open again.
        var expanded = new HashSet<string>(StringComparer.Ordinal);
        Expanded(Items, expanded);
        updating = true;
        try
        {
            Items.Clear();
            var root = new TreeViewItem { Header = "All data", IsExpanded = true };
            Items.Add(root);
            var nodes = new Dictionary<string, TreeViewItem>(StringComparer.Ordinal);
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var folder in values.OrderBy(item => item.Name, StringComparer.Ordinal))
            {
                var parts = folder.Name.Split('/');
                var path = "";
                var parent = root;
                for (var index = 0; index < parts.Length; index++)
                {
                    path = index == 0 ? parts[index] : path + "/" + parts[index];
                    // Each group's count is added to every prefix of its name, so parents show
                    // totals: groups a (2) and a/b (3) give a 5 and a/b 3.
                    counts[path] = counts.GetValueOrDefault(path) + folder.Count;
                    if (!nodes.TryGetValue(path, out var node))
                    {
                        // Tag keeps the raw path for lookups, while the header shows the unescaped
                        // segment, so a%20b displays as "a b".
                        node = new TreeViewItem
                        {
                            Tag = path,
                            Header = Uri.UnescapeDataString(parts[index]),
                            IsExpanded = expanded.Contains(path),
                            Padding = new Thickness(3, 4, 3, 4)
                        };
                        StudioTheme.Bind(node, ForegroundProperty, "Studio.Text");
                        nodes.Add(path, node);
                        parent.Items.Add(node);
                    }
                    parent = node;
                }
            }
            foreach (var node in nodes)
            {
                var item = node.Value;
                // Counts are appended only after every group has been summed, and the root gets no
                // count.
                item.Header = item.Header?.ToString() + " · " + counts[node.Key];
            }
            // A selection that is not a node in the new tree falls back to the root.
            SelectedPath = selection is not null && nodes.ContainsKey(selection) ? selection : null;
            (SelectedPath is null ? root : nodes[SelectedPath]).IsSelected = true;
        }
        finally
        {
            updating = false;
        }
    }
    public void SelectPath(string? path)
    {
        // A null path matches the untagged root, and any other unknown path throws. Called outside
        // SetFolders, this raises PathSelected.
        var item = Find(Items, path) ?? throw new ArgumentException("Folder is not in the current view.", nameof(path));
        item.IsSelected = true;
    }
    static void Expanded(ItemCollection children, HashSet<string> expanded)
    {
        foreach (TreeViewItem child in children)
        {
            if (child.IsExpanded && child.Tag is string path)
                expanded.Add(path);
            Expanded(child.Items, expanded);
        }
    }
    static TreeViewItem? Find(ItemCollection items, string? path)
    {
        foreach (TreeViewItem item in items)
        {
            // The search is depth-first, and the first match in pre-order wins.
            if (item.Tag as string == path)
                return item;
            var match = Find(item.Items, path);
            if (match is not null)
                return match;
        }
        return null;
    }
}
