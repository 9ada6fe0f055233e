/*
 * Builds the application's visual theme in code: a fixed set of string resource keys, two palettes
 * that map those keys to colours, and WPF styles and control templates that consume the keys only
 * through dynamic resource references. Install prepares a window once. It registers process-wide
 * context menu handlers, sets font and layout rounding, calls Apply to write frozen brushes into
 * the window's resources, and then calls InstallStyles to add implicit, type-keyed styles. Because
 * every style refers to keys rather than brushes, a later Apply with another mode repaints
 * existing controls by replacing the brushes under the same keys, and it repeats this for owned
 * windows. Context menus, which live in separate popup trees, have the owner window's resource
 * dictionary merged in each time they open. ReadPreference and WritePreference keep the chosen
 * mode in a small JSON file under a workspace folder and fall back to Silver on the expected
 * failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Threading;
using Primitives = System.Windows.Controls.Primitives;
using Path = System.Windows.Shapes.Path;
using BorderElement = System.Windows.Controls.Border;

namespace WelviTor.Desktop;

/// <summary>
/// Studio-owned semantic tokens and native control styling. Control code loads
/// into state-specific slots and never references a palette directly, so a
/// level-three theme can replace this contract without replacing surfaces.
/// </summary>
public static class StudioTheme
{
    // Runtime resources use the ordinary Studio.* prefix.
    public const string Background = "Studio.Background";
    public const string Surface = "Studio.Surface";
    public const string Raised = "Studio.Raised";
    public const string Text = "Studio.Text";
    public const string Muted = "Studio.Muted";
    public const string Border = "Studio.Border";
    public const string Accent = "Studio.Accent";
    public const string AccentText = "Studio.AccentText";
    public const string AccentSoft = "Studio.AccentSoft";
    public const string Success = "Studio.Success";
    public const string Selection = "Studio.Selection";
    public const string MetricEquity = "Studio.MetricEquity";
    public const string MetricProfit = "Studio.MetricProfit";
    public const string MetricLoss = "Studio.MetricLoss";
    public const string MetricSurface = "Studio.MetricSurface";
    public const string MetricBorder = "Studio.MetricBorder";
    public const string SectionHeading = "Studio.SectionHeading";
    public const string Progress = "Studio.Progress";
    public const string InvalidBackground = "Studio.InvalidBackground";
    public const string InvalidText = "Studio.InvalidText";
    public const string InvalidBorder = "Studio.InvalidBorder";
    public const string ChartBackground = "Studio.ChartBackground";
    public const string ChartGrid = "Studio.ChartGrid";
    public const string ChartText = "Studio.ChartText";
    public const string ChartMuted = "Studio.ChartMuted";
    public const string ChartCrosshair = "Studio.ChartCrosshair";
    public const string ChartGuide = "Studio.ChartGuide";

    /// <summary>
    /// File name that ReadPreference and WritePreference combine with the workspace root.
    /// WritePreference also writes a temporary sibling file in the same folder before moving it
    /// onto this name.
    /// </summary>
    public const string PreferenceFileName = "studio-appearance.json";
    /// <summary>
    /// Attached property stored on a ContextMenu that records which window's resources were last
    /// merged into it. PrepareContextMenu uses it to detach the earlier window when the same menu
    /// instance later opens under a different window.
    /// </summary>
    private static readonly DependencyProperty ContextMenuOwnerProperty =
        DependencyProperty.RegisterAttached(
            "ContextMenuOwner",
            typeof(Window),
            typeof(StudioTheme),
            new PropertyMetadata(null));
    /// <summary>
    /// Process-wide flag used with Interlocked.Exchange, where 0 means the context menu class
    /// handlers are not registered and 1 means they are. It stays at 1 for the rest of the process.
    /// </summary>
    private static int contextMenuHandlersInstalled;
    /// <summary>
    /// Inheriting attached property: Apply sets it on a window, and every element in that window's
    /// tree reads the same mode through GetMode. Elements outside any themed window read the
    /// default, Silver. GetBrush relies on it to choose a fallback palette, and PrepareContextMenu
    /// binds popup menus to it because popups are outside the window tree.
    /// </summary>
    public static readonly DependencyProperty ModeProperty = DependencyProperty.RegisterAttached(
        "Mode", typeof(StudioThemeMode), typeof(StudioTheme),
        new FrameworkPropertyMetadata(
            StudioThemeMode.Silver,
            FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Non-inheriting flag set per control through SetIsInvalid. The TextBox and ComboBox templates
    /// below trigger on it to swap the frame's background and border to the Invalid tokens.
    /// </summary>
    public static readonly DependencyProperty IsInvalidProperty = DependencyProperty.RegisterAttached(
        "IsInvalid", typeof(bool), typeof(StudioTheme),
        new PropertyMetadata(false));

    /// <summary>
    /// Context menus live in a separate popup visual tree, so the logical
    /// owner's DynamicResource lookup never reaches Studio's text controls.
    /// Merge the owner window's Studio resources into the popup before materializing
    /// children so its semantic Studio.* resources resolve before the
    /// menu is visible. The named slots below inherit those fields instead of
    /// copying brush values into local state.
    /// </summary>
    private static void InstallContextMenuHandlers()
    {
        // Exchange returns the previous value, so only the first caller sees 0 and continues.
        // Every later call, including the one made by Install for each further window, sees 1 and
        // returns. Without this guard, each installed window would add another pair of class
        // handlers, and each menu opening would be prepared once per window.
        if (Interlocked.Exchange(ref contextMenuHandlersInstalled, 1) != 0)
        {
            return;
        }

        // A class handler on FrameworkElement runs for every element the bubbling
        // ContextMenuOpening event passes, so the element that carries the ContextMenu is found
        // even when the right-click began on one of its children. It runs before the menu is
        // shown, and handledEventsToo keeps it running after a control has marked the event
        // handled.
        EventManager.RegisterClassHandler(
            typeof(FrameworkElement),
            ContextMenuService.ContextMenuOpeningEvent,
            new ContextMenuEventHandler((sender, _) =>
            {
                // Only menus assigned to an element's ContextMenu property, on an element that
                // sits inside a Window, are prepared here. Menus opened some other way are left to
                // the Opened handler below.
                if (sender is FrameworkElement element
                    && element.ContextMenu is { } menu
                    && Window.GetWindow(element) is { } owner)
                {
                    PrepareContextMenu(menu, owner);
                }
            }),
            handledEventsToo: true);

        // This second hook covers menus opened without a ContextMenuOpening event, for example by
        // setting IsOpen directly, and finds the window through PlacementTarget. When both
        // handlers fire for one opening, PrepareContextMenu repeats harmlessly because its
        // Contains check stops a second merge.
        EventManager.RegisterClassHandler(
            typeof(ContextMenu),
            ContextMenu.OpenedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                if (sender is ContextMenu menu
                    && menu.PlacementTarget is { } target
                    && Window.GetWindow(target) is { } owner)
                {
                    PrepareContextMenu(menu, owner);
                }
            }),
            handledEventsToo: true);
    }

    /// <summary>
    /// Precondition: the window must have had InstallStyles run, which stores the ContextMenu style
    /// keyed by its type. The method merges the window's own dictionary into the menu, remembers
    /// the owner, mirrors the window's Mode, points the menu and its MenuItems at the Studio
    /// styles, and builds the template before the popup is shown.
    /// </summary>
    private static void PrepareContextMenu(ContextMenu menu, Window window)
    {
        // A window that never went through Install has no ContextMenu style, so its menus are left
        // untouched and keep the default look.
        if (!window.Resources.Contains(typeof(ContextMenu)))
        {
            return;
        }

        // When a menu instance moves from window A to window B, A's dictionary is removed first.
        // Otherwise the menu would keep both windows' resources merged and would keep referencing
        // A.
        if (menu.GetValue(ContextMenuOwnerProperty) is Window previousOwner
            && !ReferenceEquals(previousOwner, window))
        {
            menu.Resources.MergedDictionaries.Remove(previousOwner.Resources);
        }

        // MergedDictionaries.Add adds the window's dictionary instance itself, not a copy. The
        // Contains check means repeated openings, and the case where both handlers fire, add it
        // only once.
        if (!menu.Resources.MergedDictionaries.Contains(window.Resources))
        {
            menu.Resources.MergedDictionaries.Add(window.Resources);
        }
        // Recorded after the merge so that the next call can tell whether the menu has changed
        // owner.
        menu.SetValue(ContextMenuOwnerProperty, window);
        // The path "(0)" with ModeProperty as its parameter addresses the attached property on the
        // window. This gives the menu the window's mode, which inheritance cannot deliver across
        // the popup boundary, so GetBrush inside the menu falls back to the matching palette.
        menu.SetBinding(ModeProperty, new Binding
        {
            Source = window,
            Path = new PropertyPath("(0)", ModeProperty),
        });

        // A ContextMenu is a popup-owned ItemsControl. Assigning the resource
        // style explicitly is more reliable than expecting that control's
        // default style to come from generic.xaml.
        menu.SetResourceReference(FrameworkElement.StyleProperty, typeof(ContextMenu));
        // Done before ApplyTemplate so that MenuItems carry the Studio style reference when their
        // containers are built.
        StyleMenuItems(menu);
        // Forces the menu's visual tree to be built now, with the Studio template already
        // assigned, rather than on first measure.
        menu.ApplyTemplate();
    }

    /// <summary>
    /// Recursive: a MenuItem's own Items are its submenu, so every nested level is visited. Only
    /// entries that are MenuItem instances are touched. Data items and Separators are skipped, and
    /// separators get their look from the SeparatorStyleKey entry instead.
    /// </summary>
    private static void StyleMenuItems(ItemsControl parent)
    {
        // Apply only the semantic MenuItem style. Never resolve or copy the
        // concrete Silver/Dark brushes onto shared child resources.
        foreach (var item in parent.Items.OfType<MenuItem>())
        {
            // An UnsetValue local value means no style was set directly on the item. Items given
            // an explicit Style by their call site keep it.
            if (item.ReadLocalValue(FrameworkElement.StyleProperty) == DependencyProperty.UnsetValue)
            {
                item.SetResourceReference(FrameworkElement.StyleProperty, typeof(MenuItem));
            }
            StyleMenuItems(item);
        }
    }

    /// <summary>
    /// Adds three implicit styles to the dictionary, for ContextMenu, MenuItem and Separator, and
    /// also registers the separator style under MenuItem.SeparatorStyleKey. Colours come from the
    /// Resource helper as dynamic references, so later palette swaps re-resolve them without the
    /// styles being rebuilt.
    /// </summary>
    private static void InstallContextMenuStyles(ResourceDictionary resources)
    {
        var menu = new Style(typeof(ContextMenu));
        menu.Setters.Add(new Setter(Control.FontFamilyProperty, new FontFamily("Segoe UI")));
        menu.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
        menu.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 230.0));
        menu.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6)));
        menu.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        menu.Setters.Add(new Setter(UIElement.SnapsToDevicePixelsProperty, true));
        menu.Setters.Add(Resource(Control.BackgroundProperty, Surface));
        menu.Setters.Add(Resource(Control.ForegroundProperty, Text));
        menu.Setters.Add(Resource(Control.BorderBrushProperty, Border));

        var menuTemplate = new ControlTemplate(typeof(ContextMenu));
        // Frame template-binds the border's Background, BorderBrush, BorderThickness and Padding
        // to the menu, so the setters above, padding 6 and border 1, drive this outer border. Only
        // the corner radius of 8 is fixed.
        var menuFrame = Frame("MenuPanel", 8);
        menuFrame.AppendChild(MenuItems());
        menuTemplate.VisualTree = menuFrame;
        menu.Setters.Add(new Setter(Control.TemplateProperty, menuTemplate));
        // Keyed by Type, which makes this the implicit ContextMenu style. PrepareContextMenu both
        // tests for this key and references it.
        resources[typeof(ContextMenu)] = menu;

        // A single template serves top-level headers, submenu headers and leaf commands alike. The
        // triggers added further down show or hide the icon slot, check mark, arrow and gesture
        // for each case.
        var item = new Style(typeof(MenuItem));
        item.Setters.Add(new Setter(Control.FontFamilyProperty, new FontFamily("Segoe UI")));
        item.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
        item.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(9, 7, 9, 7)));
        item.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 34.0));
        item.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        // Transparent border and background mean the frame is invisible until the highlight
        // triggers below paint AccentSoft onto it.
        item.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
        item.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        item.Setters.Add(Resource(Control.ForegroundProperty, Text));
        item.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        item.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));

        // Template tree: a Grid holding MenuItemFrame, a DockPanel with the icon slot on the left,
        // arrow and gesture on the right and the header filling what is left, and alongside it
        // PART_Popup for the submenu.
        var itemTemplate = new ControlTemplate(typeof(MenuItem));
        var grid = Element(typeof(Grid));
        var itemFrame = Frame("MenuItemFrame", 5);
        var inner = Element(typeof(DockPanel));
        // With LastChildFill the header, appended last, takes the remaining width. Right-docked
        // children stack inward in the order they are added, so the arrow ends up outermost and
        // the gesture text sits to its left.
        inner.SetValue(DockPanel.LastChildFillProperty, true);
        // Fixed 24 by 18 cell in which the icon presenter and the check glyph overlap. Triggers
        // show at most one of them, and the slot collapses entirely when neither applies.
        var icon = Element(typeof(Grid), "MenuIconSlot");
        icon.SetValue(DockPanel.DockProperty, Dock.Left);
        icon.SetValue(FrameworkElement.WidthProperty, 24.0);
        icon.SetValue(FrameworkElement.HeightProperty, 18.0);
        icon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var presenter = Element(typeof(ContentPresenter), "MenuIcon");
        // Template-bound to MenuItem.Icon and capped at 18 by 18, so an oversized icon cannot
        // widen the slot or the row.
        Template(presenter, ContentPresenter.ContentProperty, MenuItem.IconProperty);
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        presenter.SetValue(FrameworkElement.MaxWidthProperty, 18.0);
        presenter.SetValue(FrameworkElement.MaxHeightProperty, 18.0);
        icon.AppendChild(presenter);

        var check = Element(typeof(TextBlock), "MenuCheck");
        check.SetValue(TextBlock.TextProperty, "✓");
        check.SetResourceReference(TextBlock.ForegroundProperty, Accent);
        check.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        check.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // Hidden by default. The IsChecked trigger makes it visible and collapses the icon in the
        // same slot.
        check.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        icon.AppendChild(check);
        inner.AppendChild(icon);

        var arrow = Element(typeof(Path), "MenuArrow");
        arrow.SetValue(DockPanel.DockProperty, Dock.Right);
        // Open chevron 5 units wide and 10 tall pointing right. It stays collapsed unless the
        // HasItems trigger reveals it, so only items with a submenu show it.
        arrow.SetValue(Path.DataProperty, Geometry.Parse("M 0 0 L 5 5 L 0 10"));
        arrow.SetResourceReference(Shape.StrokeProperty, Muted);
        arrow.SetValue(Shape.StrokeThicknessProperty, 1.4);
        arrow.SetValue(FrameworkElement.WidthProperty, 6.0);
        arrow.SetValue(FrameworkElement.HeightProperty, 10.0);
        arrow.SetValue(FrameworkElement.MarginProperty, new Thickness(16, 0, 2, 0));
        arrow.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        arrow.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        inner.AppendChild(arrow);

        var gesture = Element(typeof(TextBlock), "MenuGesture");
        gesture.SetValue(DockPanel.DockProperty, Dock.Right);
        // A one-way binding to the templated MenuItem's InputGestureText. The trigger that
        // compares it with string.Empty collapses this text, together with its 24 pixels of side
        // margin, on items that have no gesture.
        gesture.SetBinding(TextBlock.TextProperty, Parent(nameof(MenuItem.InputGestureText)));
        gesture.SetResourceReference(TextBlock.ForegroundProperty, Muted);
        gesture.SetValue(FrameworkElement.MarginProperty, new Thickness(20, 0, 4, 0));
        gesture.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        inner.AppendChild(gesture);

        var header = Element(typeof(ContentPresenter), "MenuHeader");
        // ContentSource "Header" makes the presenter show MenuItem.Header. RecognizesAccessKey
        // turns an underscore in a string header into an access-key underline.
        header.SetValue(ContentPresenter.ContentSourceProperty, "Header");
        header.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        header.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        inner.AppendChild(header);
        itemFrame.AppendChild(inner);
        grid.AppendChild(itemFrame);

        // PART_Popup is the template part name MenuItem looks up for its submenu. IsOpen follows
        // IsSubmenuOpen, and the popup opens to the right of the item unless the TopLevelHeader
        // trigger changes the placement to Bottom.
        var popup = Element(typeof(Popup), "PART_Popup");
        popup.SetValue(Popup.PlacementProperty, PlacementMode.Right);
        popup.SetValue(Popup.AllowsTransparencyProperty, true);
        // Not focusable, so keyboard focus stays on the menu items rather than moving to the popup
        // itself.
        popup.SetValue(UIElement.FocusableProperty, false);
        popup.SetValue(Popup.PopupAnimationProperty, PopupAnimation.None);
        popup.SetBinding(Popup.IsOpenProperty, Parent(nameof(MenuItem.IsSubmenuOpen)));
        // The placement target is the MenuItem being templated, so the submenu lines up against
        // that item.
        popup.SetBinding(Popup.PlacementTargetProperty, new Binding { RelativeSource = RelativeSource.TemplatedParent });
        // The submenu border repeats the context menu's look through resource references. There is
        // no Control here to template-bind to, so it cannot inherit the look the way Frame does.
        var submenu = Element(typeof(BorderElement), "SubmenuPanel");
        submenu.SetResourceReference(BorderElement.BackgroundProperty, Surface);
        submenu.SetResourceReference(BorderElement.BorderBrushProperty, Border);
        submenu.SetValue(BorderElement.BorderThicknessProperty, new Thickness(1));
        submenu.SetValue(BorderElement.CornerRadiusProperty, new CornerRadius(8));
        submenu.SetValue(BorderElement.PaddingProperty, new Thickness(6));
        submenu.SetValue(FrameworkElement.MinWidthProperty, 230.0);
        // MenuItems returns a factory, so every templated MenuItem gets its own scroll viewer and
        // ItemsPresenter instance for its submenu.
        submenu.AppendChild(MenuItems());
        popup.AppendChild(submenu);
        grid.AppendChild(popup);
        itemTemplate.VisualTree = grid;

        // All three conditions must hold together: no Icon, not checkable and not checked. For
        // such an item the slot collapses and the header starts right after the frame padding. A
        // checkable item that is unchecked keeps the empty slot, so its text does not jump
        // sideways when it becomes checked.
        var noIcon = new MultiTrigger();
        noIcon.Conditions.Add(new Condition(MenuItem.IconProperty, null));
        noIcon.Conditions.Add(new Condition(MenuItem.IsCheckableProperty, false));
        noIcon.Conditions.Add(new Condition(MenuItem.IsCheckedProperty, false));
        noIcon.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed, "MenuIconSlot"));
        itemTemplate.Triggers.Add(noIcon);
        // The frame's Background is template-bound to Transparent, so this TargetName setter
        // overrides it while the item is highlighted, by keyboard or by mouse.
        itemTemplate.Triggers.Add(State(MenuItem.IsHighlightedProperty, true,
            Resource(BorderElement.BackgroundProperty, AccentSoft, "MenuItemFrame")));
        // Keeps the parent item painted while its submenu is open and the pointer has moved into
        // the submenu.
        itemTemplate.Triggers.Add(State(MenuItem.IsSubmenuOpenProperty, true,
            Resource(BorderElement.BackgroundProperty, AccentSoft, "MenuItemFrame")));
        itemTemplate.Triggers.Add(State(ItemsControl.HasItemsProperty, true,
            new Setter(UIElement.VisibilityProperty, Visibility.Visible, "MenuArrow")));
        // Checked items show the check glyph and hide any icon, because both occupy the same slot.
        itemTemplate.Triggers.Add(State(MenuItem.IsCheckedProperty, true,
            new Setter(UIElement.VisibilityProperty, Visibility.Visible, "MenuCheck"),
            new Setter(UIElement.VisibilityProperty, Visibility.Collapsed, "MenuIcon")));
        itemTemplate.Triggers.Add(State(MenuItem.InputGestureTextProperty, string.Empty,
            new Setter(UIElement.VisibilityProperty, Visibility.Collapsed, "MenuGesture")));
        // Disabled items fade the whole frame to 48 percent opacity instead of recolouring the
        // text, so this works with any palette.
        itemTemplate.Triggers.Add(State(UIElement.IsEnabledProperty, false,
            new Setter(UIElement.OpacityProperty, 0.48, "MenuItemFrame")));
        // For items hosted directly in a menu bar, whose Role is TopLevelHeader, the submenu drops
        // below the item instead of opening to the right.
        itemTemplate.Triggers.Add(State(MenuItem.RoleProperty, MenuItemRole.TopLevelHeader,
            new Setter(Popup.PlacementProperty, PlacementMode.Bottom, "PART_Popup")));
        item.Setters.Add(new Setter(Control.TemplateProperty, itemTemplate));
        resources[typeof(MenuItem)] = item;

        // Height 11 is the 1-pixel line plus 5 pixels of margin above and below. The left margin
        // of 33 equals the item's left padding of 9 plus the 24-wide icon slot, so the line starts
        // roughly beneath the header text.
        var separator = new Style(typeof(Separator));
        separator.Setters.Add(new Setter(FrameworkElement.HeightProperty, 11.0));
        // Not hit-testable, so clicks on the gap between items pass through instead of landing on
        // the separator.
        separator.Setters.Add(new Setter(UIElement.IsHitTestVisibleProperty, false));
        var separatorTemplate = new ControlTemplate(typeof(Separator));
        var line = Element(typeof(BorderElement), "MenuSeparator");
        line.SetResourceReference(BorderElement.BackgroundProperty, Border);
        line.SetValue(FrameworkElement.HeightProperty, 1.0);
        line.SetValue(FrameworkElement.MarginProperty, new Thickness(33, 5, 9, 5));
        separatorTemplate.VisualTree = line;
        separator.Setters.Add(new Setter(Control.TemplateProperty, separatorTemplate));
        resources[typeof(Separator)] = separator;
        // Menus look up their Separator children's style under this key rather than by type, so
        // the style is stored under both keys.
        resources[MenuItem.SeparatorStyleKey] = separator;
    }

    /// <summary>
    /// A submenu gets its own popup host. Applying the Studio template to the
    /// top-level menu alone leaves inherited submenus in the native popup style.
    /// Site-wide item resources keep parent menu, menu-item, submenu, and
    /// command-target popups visually consistent without a workflow-specific
    /// edit at every call site. The item panel scrolls if a future command set
    /// outgrows the visible task pane, preventing clipped commands.
    /// </summary>
    private static FrameworkElementFactory MenuItems()
    {
        // MaxHeight is computed once, when this factory is built, from the current work area minus
        // 60 with a floor of 120. For example, a 1040-pixel-high work area gives 980. A later
        // change to the work area does not affect templates already built from this factory.
        var scroll = Element(typeof(ScrollViewer));
        scroll.SetValue(UIElement.FocusableProperty, false);
        scroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        scroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        scroll.SetValue(FrameworkElement.MaxHeightProperty,
            Math.Max(120, SystemParameters.WorkArea.Height - 60));
        // Item-based scrolling: the viewer scrolls by whole menu items rather than by pixels.
        scroll.SetValue(ScrollViewer.CanContentScrollProperty, true);

        var panel = Element(typeof(ItemsPresenter));
        // Cycle makes the arrow keys and Tab wrap from the last item back to the first within the
        // menu.
        panel.SetValue(KeyboardNavigation.DirectionalNavigationProperty,
            KeyboardNavigationMode.Cycle);
        panel.SetValue(KeyboardNavigation.TabNavigationProperty,
            KeyboardNavigationMode.Cycle);
        scroll.AppendChild(panel);
        return scroll;
    }

    public static bool GetIsInvalid(DependencyObject control) => (bool)control.GetValue(IsInvalidProperty);
    public static void SetIsInvalid(DependencyObject control, bool value) => control.SetValue(IsInvalidProperty, value);
    /// <summary>
    /// Returns the inherited value, so it yields the nearest themed window's mode, or Silver for
    /// elements outside any themed window.
    /// </summary>
    public static StudioThemeMode GetMode(DependencyObject control)
        => (StudioThemeMode)control.GetValue(ModeProperty);

    /// <summary>
    /// Equivalent to a DynamicResource reference in XAML. The property re-resolves whenever Apply
    /// replaces the brush under the key, and it keeps its default until the key can be found.
    /// </summary>
    public static void Bind(FrameworkElement control, DependencyProperty property, string key)
        => control.SetResourceReference(property, key);

    /// <summary>
    /// Looks the key up through the element tree and the application resources first. If nothing is
    /// found, or the result is not a Brush, it builds a new frozen brush from the palette for the
    /// element's mode. That fallback brush is a one-off snapshot that Apply will not update. A key
    /// outside the palette at that point makes the dictionary indexer throw KeyNotFoundException.
    /// </summary>
    public static System.Windows.Media.Brush GetBrush(FrameworkElement control, string key)
        => control.TryFindResource(key) as System.Windows.Media.Brush
           ?? MakeBrush(Palette(GetMode(control))[key]);

    /// <summary>
    /// Primary command surfaces use the same emphasized pair in every state.
    /// </summary>
    public static void Primary(Button button)
    {
        // These local resource references take precedence over the implicit Button style's
        // Surface, Text and Border setters. The template's hover trigger paints the frame's border
        // Accent, which here matches the border already set, so a primary button keeps its border
        // colour on hover.
        Bind(button, Control.BackgroundProperty, Accent);
        Bind(button, Control.ForegroundProperty, AccentText);
        Bind(button, Control.BorderBrushProperty, Accent);
    }

    /// <summary>
    /// Install can be called for each window. The class handlers are registered only once per
    /// process, while the window settings, palette and styles are applied to this window every
    /// time.
    /// </summary>
    public static void Install(Window window, StudioThemeMode mode = StudioThemeMode.Silver)
    {
        InstallContextMenuHandlers();
        StudioButtonHelp.Install();
        StudioWindowChrome.Install(window);
        // Layout rounding and device-pixel snapping keep the 1-pixel borders used throughout the
        // templates crisp rather than blurred across two pixels.
        window.UseLayoutRounding = true;
        window.SnapsToDevicePixels = true;
        window.FontFamily = new FontFamily("Segoe UI");
        window.FontSize = 13;
        // Apply runs before the styles are added, so an invalid mode or a wrong-thread call throws
        // before anything is installed, and the palette keys exist by the time the references on
        // the window are set.
        Apply(window, mode);
        InstallStyles(window.Resources);
        // Window background and foreground are resource references, so a later Apply repaints them
        // along with everything else.
        Bind(window, Control.BackgroundProperty, Background);
        Bind(window, Control.ForegroundProperty, Text);
    }

    /// <summary>
    /// Apply can be called again at any time to switch modes. Each call writes new frozen brushes
    /// under the same keys, which re-resolves every dynamic reference in the window, its styles and
    /// any context menu that has this window's dictionary merged in.
    /// </summary>
    public static void Apply(Window window, StudioThemeMode mode)
    {
        // Throws InvalidOperationException when called off the window's UI thread, since the
        // window's resources and properties belong to that thread.
        window.Dispatcher.VerifyAccess();
        // Rejects values that are not named members of the enum, such as a cast integer. Palette
        // would otherwise treat any non-Dark value as Silver without complaint.
        if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode));

        // These keys are owned by Studio and are the only resource identifiers
        // controls are allowed to consume. A level-three theme can replace this
        // palette without making a second round of call-site edits.
        var palette = Palette(mode);
        // Both palettes define every key constant declared above. When Apply writes into a
        // dictionary that already holds these keys, it replaces the brush objects under existing
        // keys rather than adding new ones.
        foreach (var (key, value) in palette)
        {
            window.Resources[key] = MakeBrush(value);
        }

        // Keep local Studio resources for older and newly-created surfaces, then
        // refresh the system-brush aliases so already-open tabs repaint without
        // their handlers being changed.
        window.SetValue(ModeProperty, mode);
        StudioWindowChrome.Apply(window, mode);
        // Controls that are not restyled here, or parts that still refer to system colour keys,
        // resolve these aliases from the window and so follow the palette. This loop must run
        // after the palette loop, because each alias copies whatever is currently stored under its
        // Studio key.
        foreach (var (key, source) in new[]
        {
            (SystemColors.WindowBrushKey, Surface),
            (SystemColors.WindowTextBrushKey, Text),
            (SystemColors.ControlBrushKey, Raised),
            (SystemColors.ControlTextBrushKey, Text),
            (SystemColors.ControlLightBrushKey, Surface),
            (SystemColors.ControlLightLightBrushKey, Surface),
            (SystemColors.ControlDarkBrushKey, Border),
            (SystemColors.ControlDarkDarkBrushKey, Border),
            (SystemColors.HighlightBrushKey, Selection),
            (SystemColors.HighlightTextBrushKey, Text),
            (SystemColors.InactiveSelectionHighlightBrushKey, AccentSoft),
            (SystemColors.InactiveSelectionHighlightTextBrushKey, Text),
            (SystemColors.GrayTextBrushKey, Muted),
            (SystemColors.InfoBrushKey, Raised),
            (SystemColors.InfoTextBrushKey, Text),
        })
        {
            // Stores the same frozen brush object as the Studio key, not a reference to the key.
            // Replacing a Studio brush on its own would not update the alias, so Apply always
            // rewrites both the palette and the aliases together.
            window.Resources[key] = window.Resources[source];
        }
        // Dialogs and other windows whose Owner is this window take the same mode. The recursion
        // follows the ownership chain to any depth, and each window checks its own dispatcher.
        foreach (Window owned in window.OwnedWindows)
        {
            Apply(owned, mode);
        }
    }

    /// <summary>
    /// Returns Dark only for a readable file of at most 4096 bytes that holds a JSON object with an
    /// integer schemaVersion of exactly 1 and a string theme equal to the enum name "Dark".
    /// Anything else yields Silver.
    /// </summary>
    public static StudioThemeMode ReadPreference(string workspaceRoot)
    {
        try
        {
            var path = System.IO.Path.Combine(workspaceRoot, PreferenceFileName);
            var file = new FileInfo(path);
            // The preference is a UI hint, so never let an absent,
            // malformed, or replaced settings file interfere with launch.
            if (!file.Exists || file.Length > 4096)
            {
                return StudioThemeMode.Silver;
            }

            // Malformed text makes Parse throw JsonException, which the catch below turns into
            // Silver. The using declaration returns the document's pooled buffers.
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            // The checks short-circuit from left to right. The object check comes first because
            // TryGetProperty throws on a non-object root. TryGetInt32 fails for 1.5 or for the
            // string "1". The theme comparison is ordinal and case-sensitive, so
            // {"schemaVersion":1,"theme":"dark"} gives Silver.
            return root.ValueKind is JsonValueKind.Object
                && root.TryGetProperty("schemaVersion", out var version)
                && version.TryGetInt32(out var schemaVersion)
                && schemaVersion == 1
                && root.TryGetProperty("theme", out var theme)
                && theme.ValueKind is JsonValueKind.String
                && theme.GetString() == StudioThemeMode.Dark.ToString()
                    ? StudioThemeMode.Dark
                    : StudioThemeMode.Silver;
        }
        catch (Exception ex) when (ex is IOException
                                       or UnauthorizedAccessException
                                       or JsonException
                                       or ArgumentException
                                       or InvalidOperationException)
        {
            // Only the listed exception types are converted to Silver. Any other exception type
            // propagates to the caller.
            return StudioThemeMode.Silver;
        }
    }

    /// <summary>
    /// Returns true once the preference file has been replaced and false on the listed I/O
    /// failures. The JSON is first written to a uniquely named temporary file in the same folder
    /// and then moved over the target, so the preference file is replaced by a complete file rather
    /// than being rewritten in place.
    /// </summary>
    public static bool WritePreference(
        string workspaceRoot,
        StudioThemeMode mode)
    {
        // This check sits outside the try block, so an undefined mode throws to the caller instead
        // of returning false, and it does so before anything is written.
        if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode));
        // The "N" format gives 32 hex digits without hyphens, so concurrent writers use distinct
        // temporary names. Keeping the file in the workspace folder keeps the move within one
        // directory.
        var temporaryPath = System.IO.Path.Combine(
            workspaceRoot,
            $".studio-appearance-{Guid.NewGuid():N}.tmp");
        try
        {
            // The anonymous type serialises its property names exactly as written, giving
            // {"schemaVersion":1,"theme":"Dark"} or the same with "Silver", which is the shape
            // ReadPreference checks for.
            var document = JsonSerializer.Serialize(new
            {
                schemaVersion = 1,
                theme = mode.ToString(),
            });
            // The trailing newline is whitespace after the JSON value, which JsonDocument.Parse
            // accepts on reading.
            File.WriteAllText(temporaryPath, document + Environment.NewLine);
            File.Move(temporaryPath, System.IO.Path.Combine(workspaceRoot, PreferenceFileName), overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // For example, a workspace folder that does not exist causes a
            // DirectoryNotFoundException, which is an IOException, and so the method returns
            // false.
            return false;
        }
        finally
        {
            // After a successful move the temporary path no longer exists, so nothing is deleted.
            // After a failure between the write and the move, the leftover file is removed. Errors
            // during this cleanup are swallowed so they neither replace the return value nor hide
            // the exception already in flight.
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Builds a new dictionary on every call. Dark gets the first set, and every other mode value
    /// gets the second. Both sets cover the same keys, one for each constant declared above. A new
    /// token has to be added to both, because Apply writes only the keys present, so a missing key
    /// would keep the previous mode's brush and GetBrush's fallback would throw for it.
    /// </summary>
    private static Dictionary<string, string> Palette(StudioThemeMode mode) => mode is StudioThemeMode.Dark ? new Dictionary<string, string>
    {
        [MetricEquity] = "#35DAF0",
        [MetricProfit] = "#55EDBF",
        [MetricLoss] = "#FF6788",
        [MetricSurface] = "#101D30",
        [MetricBorder] = "#294158",
        [Background] = "#101722", [Surface] = "#182231", [Raised] = "#1E2B3C",
        [Text] = "#E9EFF8", [Muted] = "#A5B5CA", [Border] = "#34465D",
        [Accent] = "#32C5D9", [AccentText] = "#082B32", [AccentSoft] = "#153C43",
        // Settings redesign tokens:
        [SectionHeading] = "#C4B5FD",
        [Progress] = "#32C5D9",
        [InvalidBackground] = "#FF8FBD",
        [InvalidText] = "#381122",
        [InvalidBorder] = "#FF4F9C",
        [Success] = "#55CDC3", [Selection] = "#1B4853",
        [ChartBackground] = "#141F2E", [ChartGrid] = "#2A3A50", [ChartText] = "#E3EAF5",
        [ChartMuted] = "#A7B7CB", [ChartCrosshair] = "#A3BED9", [ChartGuide] = "#435D79",
    } : new Dictionary<string, string>
    {
        [MetricEquity] = "#006B8F",
        [MetricProfit] = "#007A56",
        [MetricLoss] = "#BB3053",
        [MetricSurface] = "#FFFFFF",
        [MetricBorder] = "#DAE2EC",
        [Background] = "#F1F4F8", [Surface] = "#FFFFFF", [Raised] = "#F7F9FC",
        [Text] = "#17263B", [Muted] = "#607087", [Border] = "#DAE2EC",
        [Accent] = "#007581", [AccentText] = "#FFFFFF", [AccentSoft] = "#DDF4F5",
        // Settings redesign tokens:
        [SectionHeading] = "#6D28D9",
        [Progress] = "#32C5D9",
        [InvalidBackground] = "#FFB1D2",
        [InvalidText] = "#381122",
        [InvalidBorder] = "#D00062",
        [Success] = "#006F77", [Selection] = "#CCEAF0",
        [ChartBackground] = "#FBFCFE", [ChartGrid] = "#E1E8EE", [ChartText] = "#314257",
        [ChartMuted] = "#607087", [ChartCrosshair] = "#8598A9", [ChartGuide] = "#C3D1DC",
    };

    /// <summary>
    /// BrushConverter parses a "#RRGGBB" string into a SolidColorBrush, and an unparsable string
    /// throws. Freezing makes the brush immutable, so one instance can be shared by the palette
    /// key, its system-colour alias and many controls at once.
    /// </summary>
    private static Brush MakeBrush(string value)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(value)!;
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// A DynamicResourceExtension used as a setter value is resolved as a live resource reference,
    /// so the setter follows later palette swaps. A target is given only inside template triggers,
    /// where it names a template part such as "Frame".
    /// </summary>
    private static Setter Resource(DependencyProperty property, string key, string? target = null)
        => target is null
            ? new Setter(property, new DynamicResourceExtension(key))
            : new Setter(property, new DynamicResourceExtension(key), target);

    /// <summary>
    /// The optional name becomes the template part name that TargetName setters and the controls'
    /// PART_ lookups use.
    /// </summary>
    private static FrameworkElementFactory Element(Type type, string? name = null)
        => new(type, name);

    /// <summary>
    /// Adds a one-way template binding from a property of a template element to a property of the
    /// control being templated.
    /// </summary>
    private static void Template(FrameworkElementFactory target, DependencyProperty property,
        DependencyProperty source)
        => target.SetValue(property, new TemplateBindingExtension(source));

    /// <summary>
    /// Used where a TemplateBinding is not enough: for two-way links such as IsChecked with
    /// IsDropDownOpen or IsExpanded, and for reading ActualWidth from the templated control.
    /// </summary>
    private static Binding Parent(string path, BindingMode mode = BindingMode.OneWay)
        => new(path) { RelativeSource = RelativeSource.TemplatedParent, Mode = mode };

    /// <summary>
    /// The default name "Frame" is what most template triggers below target. Because Background,
    /// BorderBrush, BorderThickness and Padding are template-bound, a style's setters drive the
    /// border, while a TargetName trigger setter overrides it for one state. A later SetValue on
    /// the returned factory for one of these properties replaces its template binding.
    /// </summary>
    private static FrameworkElementFactory Frame(string name = "Frame", double radius = 6)
    {
        var border = Element(typeof(BorderElement), name);
        border.SetValue(BorderElement.CornerRadiusProperty, new CornerRadius(radius));
        Template(border, BorderElement.BackgroundProperty, Control.BackgroundProperty);
        Template(border, BorderElement.BorderBrushProperty, Control.BorderBrushProperty);
        Template(border, BorderElement.BorderThicknessProperty, Control.BorderThicknessProperty);
        Template(border, BorderElement.PaddingProperty, Control.PaddingProperty);
        return border;
    }

    /// <summary>
    /// Aligns the content according to the control's HorizontalContentAlignment and
    /// VerticalContentAlignment, and enables access-key underlining in string content.
    /// </summary>
    private static FrameworkElementFactory Presenter()
    {
        var presenter = Element(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        Template(presenter, FrameworkElement.HorizontalAlignmentProperty, Control.HorizontalContentAlignmentProperty);
        Template(presenter, FrameworkElement.VerticalAlignmentProperty, Control.VerticalContentAlignmentProperty);
        return presenter;
    }

    /// <summary>
    /// Builds a single-property Trigger. The value must match the property's type, for example
    /// Orientation.Vertical, a MenuItemRole member or string.Empty.
    /// </summary>
    private static Trigger State(DependencyProperty property, object value, params Setter[] setters)
    {
        var trigger = new Trigger { Property = property, Value = value };
        foreach (var setter in setters) trigger.Setters.Add(setter);
        return trigger;
    }

    /// <summary>
    /// Fills the dictionary with implicit, type-keyed styles plus the shared "Studio.Focus" style.
    /// Every colour is a dynamic reference to a palette key, so switching modes replaces brushes,
    /// never styles. Running it again on the same dictionary replaces each entry with a newly built
    /// style.
    /// </summary>
    private static void InstallStyles(ResourceDictionary resources)
    {
        InstallContextMenuStyles(resources);

        // One focus style instance is shared as FocusVisualStyle by Button, ComboBox, CheckBox and
        // TabItem. It is also stored under "Studio.Focus" so that other controls can reference it
        // by key.
        var focus = new Style(typeof(Control));
        var focusTemplate = new ControlTemplate(typeof(Control));
        var focusVisual = Element(typeof(BorderElement));
        focusVisual.SetValue(BorderElement.CornerRadiusProperty, new CornerRadius(8));
        focusVisual.SetValue(BorderElement.BorderThicknessProperty, new Thickness(2));
        focusVisual.SetResourceReference(BorderElement.BorderBrushProperty, Accent);
        // Keep a visible gap between the ring and control so focus never masks
        // a neighboring border or its theme contrast.
        focusVisual.SetValue(FrameworkElement.MarginProperty, new Thickness(-3));
        focusTemplate.VisualTree = focusVisual;
        focus.Setters.Add(new Setter(Control.TemplateProperty, focusTemplate));
        resources["Studio.Focus"] = focus;

        // Implicit style for every Button that has no style of its own. Primary overrides only its
        // three colours, with local values, and keeps this template.
        var button = new Style(typeof(Button));
        button.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(14, 8, 14, 8)));
        button.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 34.0));
        button.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        button.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        button.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        button.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
        button.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, focus));
        button.Setters.Add(Resource(Control.BackgroundProperty, Surface));
        button.Setters.Add(Resource(Control.ForegroundProperty, Text));
        button.Setters.Add(Resource(Control.BorderBrushProperty, Border));
        var template = new ControlTemplate(typeof(Button));
        var frame = Frame();
        frame.AppendChild(Presenter());
        template.VisualTree = frame;
        // When two triggers set the same property, the one added later wins. Hover changes only
        // the frame's border to Accent, while pressed and disabled set the frame's opacity to 0.80
        // and 0.55.
        template.Triggers.Add(State(UIElement.IsMouseOverProperty, true, Resource(BorderElement.BorderBrushProperty, Accent, "Frame")));
        template.Triggers.Add(State(ButtonBase.IsPressedProperty, true, new Setter(UIElement.OpacityProperty, 0.80, "Frame")));
        // Match the Silver disabled behavior: visible enough to answer "why is
        // this grey?" while clearly remaining non-actionable.
        template.Triggers.Add(State(UIElement.IsEnabledProperty, false, new Setter(UIElement.OpacityProperty, 0.55, "Frame")));
        button.Setters.Add(new Setter(Control.TemplateProperty, template));
        resources[typeof(Button)] = button;

        // TextBox requires a ScrollViewer named PART_ContentHost to host its editing surface. The
        // frame's Padding is set to 0 here, which replaces the template binding Frame() created,
        // so the style's 10 by 7 padding is not applied by the border.
        var text = new Style(typeof(TextBox));
        text.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 7, 10, 7)));
        text.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 34.0));
        text.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        text.Setters.Add(Resource(Control.BackgroundProperty, Surface));
        text.Setters.Add(Resource(Control.ForegroundProperty, Text));
        text.Setters.Add(Resource(Control.BorderBrushProperty, Border));
        text.Setters.Add(Resource(TextBoxBase.CaretBrushProperty, Text));
        text.Setters.Add(Resource(TextBoxBase.SelectionBrushProperty, Selection));
        text.Setters.Add(new Setter(TextBoxBase.SelectionOpacityProperty, 0.85));
        var textTemplate = new ControlTemplate(typeof(TextBox));
        var textFrame = Frame();
        textFrame.SetValue(BorderElement.PaddingProperty, new Thickness(0));
        var scroll = Element(typeof(ScrollViewer), "PART_ContentHost");
        scroll.SetValue(UIElement.FocusableProperty, false);
        textFrame.AppendChild(scroll);
        textTemplate.VisualTree = textFrame;
        // IsKeyboardFocusWithin includes focus held by the inner editing surface, so the border
        // turns Accent while the user types.
        textTemplate.Triggers.Add(State(UIElement.IsKeyboardFocusWithinProperty, true, Resource(BorderElement.BorderBrushProperty, Accent, "Frame")));
        textTemplate.Triggers.Add(State(UIElement.IsEnabledProperty, false, new Setter(UIElement.OpacityProperty, 0.6, "Frame")));
        // Added after the focus trigger, so a focused box that is invalid shows InvalidBorder
        // rather than Accent, because the later trigger wins for the same property.
        textTemplate.Triggers.Add(State(IsInvalidProperty, true,
            Resource(BorderElement.BackgroundProperty, InvalidBackground, "Frame"),
            Resource(BorderElement.BorderBrushProperty, InvalidBorder, "Frame")));
        text.Setters.Add(new Setter(Control.TemplateProperty, textTemplate));
        resources[typeof(TextBox)] = text;

        // The right padding of 30 reserves room for the chevron. The toggle button fills the whole
        // grid, so a click anywhere on the closed combo box opens it, and the selection presenter
        // above it is made non-hit-testable so that clicks pass through to the toggle.
        var combo = new Style(typeof(ComboBox));
        combo.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 7, 30, 7)));
        combo.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 34.0));
        combo.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        combo.Setters.Add(Resource(Control.BackgroundProperty, Surface));
        combo.Setters.Add(Resource(Control.ForegroundProperty, Text));
        combo.Setters.Add(Resource(Control.BorderBrushProperty, Border));
        combo.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, focus));
        var comboTemplate = new ControlTemplate(typeof(ComboBox));
        var grid = Element(typeof(Grid));
        var comboFrame = Frame();
        // WPF's native ComboBox exposes its editable field directly. The
        // styled Frame therefore supplies all visual padding and keeps this
        // inner content/toggle layout borderless to avoid a nested control.
        comboFrame.SetValue(BorderElement.PaddingProperty, new Thickness(0));
        grid.AppendChild(comboFrame);
        // Not focusable, so focus stays on the ComboBox. ClickMode.Press opens the drop-down on
        // mouse down rather than on release.
        var toggle = Element(typeof(Primitives.ToggleButton));
        toggle.SetValue(UIElement.FocusableProperty, false);
        toggle.SetValue(ButtonBase.ClickModeProperty, ClickMode.Press);
        // Two-way binding: pressing the toggle opens the drop-down, and closing the drop-down in
        // any other way unchecks the toggle.
        toggle.SetBinding(Primitives.ToggleButton.IsCheckedProperty, Parent(nameof(ComboBox.IsDropDownOpen), BindingMode.TwoWay));
        var toggleTemplate = new ControlTemplate(typeof(Primitives.ToggleButton));
        var chrome = Element(typeof(BorderElement));
        chrome.SetValue(BorderElement.BackgroundProperty, Brushes.Transparent);
        var chevron = Element(typeof(Path));
        chevron.SetValue(Path.DataProperty, Geometry.Parse("M 0 0 L 4 4 L 8 0"));
        chevron.SetResourceReference(Shape.StrokeProperty, Muted);
        chevron.SetValue(Shape.StrokeThicknessProperty, 1.4);
        chevron.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
        chevron.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        chevron.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 12, 0));
        chrome.AppendChild(chevron);
        toggleTemplate.VisualTree = chrome;
        toggle.SetValue(Control.TemplateProperty, toggleTemplate);
        grid.AppendChild(toggle);
        // The SelectionBoxItem properties are what ComboBox exposes for showing the current
        // selection in its closed state, including the item's template and string format.
        var selectedContent = Element(typeof(ContentPresenter), "SelectionPresenter");
        selectedContent.SetValue(UIElement.IsHitTestVisibleProperty, false);
        Template(selectedContent, ContentPresenter.ContentProperty, ComboBox.SelectionBoxItemProperty);
        Template(selectedContent, ContentPresenter.ContentTemplateProperty, ComboBox.SelectionBoxItemTemplateProperty);
        Template(selectedContent, ContentPresenter.ContentTemplateSelectorProperty, ItemsControl.ItemTemplateSelectorProperty);
        Template(selectedContent, ContentPresenter.ContentStringFormatProperty, ComboBox.SelectionBoxItemStringFormatProperty);
        // The margins mirror the control's 10 by 7 padding and keep the right 30 pixels clear for
        // the chevron, which sits 12 pixels in from the right edge.
        selectedContent.SetValue(FrameworkElement.MarginProperty, new Thickness(10, 6, 30, 6));
        selectedContent.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        grid.AppendChild(selectedContent);
        // PART_EditableTextBox is the part ComboBox uses for text entry when IsEditable is true.
        // Local values strip the implicit TextBox style's padding, border, background and 34-pixel
        // minimum height, so the text box fits inside the combo box's own frame.
        var editable = Element(typeof(TextBox), "PART_EditableTextBox");
        editable.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        editable.SetValue(FrameworkElement.MarginProperty, new Thickness(10, 3, 30, 3));
        editable.SetValue(Control.PaddingProperty, new Thickness(0));
        editable.SetValue(FrameworkElement.MinHeightProperty, 0.0);
        editable.SetValue(Control.BorderThicknessProperty, new Thickness(0));
        editable.SetValue(Control.BackgroundProperty, Brushes.Transparent);
        editable.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);
        Template(editable, Control.ForegroundProperty, Control.ForegroundProperty);
        // Read-only state and text colour follow the ComboBox, and the caret uses the Text token
        // directly.
        Template(editable, TextBoxBase.IsReadOnlyProperty, ComboBox.IsReadOnlyProperty);
        editable.SetResourceReference(TextBoxBase.CaretBrushProperty, Text);
        grid.AppendChild(editable);
        // In editable mode the read-only presenter is hidden and the text box takes its place in
        // the same cell.
        comboTemplate.Triggers.Add(State(ComboBox.IsEditableProperty, true,
            new Setter(UIElement.VisibilityProperty, Visibility.Collapsed, "SelectionPresenter"),
            new Setter(UIElement.VisibilityProperty, Visibility.Visible, "PART_EditableTextBox")));
        // PART_Popup is the drop-down part ComboBox looks up. Its IsOpen is template-bound one-way
        // to IsDropDownOpen.
        var popup = Element(typeof(Primitives.Popup), "PART_Popup");
        popup.SetValue(Primitives.Popup.PlacementProperty, PlacementMode.Bottom);
        popup.SetValue(Primitives.Popup.AllowsTransparencyProperty, true);
        popup.SetValue(Primitives.Popup.PopupAnimationProperty, PopupAnimation.None);
        popup.SetValue(UIElement.FocusableProperty, false);
        Template(popup, Primitives.Popup.IsOpenProperty, ComboBox.IsDropDownOpenProperty);
        var popupPanel = Element(typeof(BorderElement));
        popupPanel.SetResourceReference(BorderElement.BackgroundProperty, Surface);
        popupPanel.SetResourceReference(BorderElement.BorderBrushProperty, Border);
        popupPanel.SetValue(BorderElement.BorderThicknessProperty, new Thickness(1));
        popupPanel.SetValue(BorderElement.CornerRadiusProperty, new CornerRadius(6));
        popupPanel.SetValue(BorderElement.PaddingProperty, new Thickness(4));
        // Binding MinWidth to the ComboBox's ActualWidth keeps the list at least as wide as the
        // control. For example, a 180-pixel combo box gets a drop-down panel at least 180 pixels
        // wide.
        popupPanel.SetBinding(FrameworkElement.MinWidthProperty,
            Parent("ActualWidth"));
        var popupScroll = Element(typeof(ScrollViewer));
        // Long lists scroll inside a 320-pixel-high viewport, with item-based scrolling.
        popupScroll.SetValue(FrameworkElement.MaxHeightProperty, 320.0);
        popupScroll.SetValue(ScrollViewer.CanContentScrollProperty, true);
        popupScroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        popupScroll.AppendChild(Element(typeof(ItemsPresenter)));
        popupPanel.AppendChild(popupScroll);
        popup.AppendChild(popupPanel);
        grid.AppendChild(popup);
        comboTemplate.VisualTree = grid;
        comboTemplate.Triggers.Add(State(UIElement.IsKeyboardFocusWithinProperty, true,
            Resource(BorderElement.BorderBrushProperty, Accent, "Frame")));
        comboTemplate.Triggers.Add(State(UIElement.IsMouseOverProperty, true,
            Resource(BorderElement.BorderBrushProperty, Accent, "Frame")));
        // This trigger has no TargetName, so the whole ComboBox, popup placement area included, is
        // dimmed to 55 percent.
        comboTemplate.Triggers.Add(State(UIElement.IsEnabledProperty, false, new Setter(UIElement.OpacityProperty, 0.55)));
        // Placed after the hover and focus triggers, so an invalid combo box keeps InvalidBorder
        // even while it is hovered or focused.
        comboTemplate.Triggers.Add(State(IsInvalidProperty, true,
            Resource(BorderElement.BackgroundProperty, InvalidBackground, "Frame"),
            Resource(BorderElement.BorderBrushProperty, InvalidBorder, "Frame")));
        combo.Setters.Add(new Setter(Control.TemplateProperty, comboTemplate));
        resources[typeof(ComboBox)] = combo;

        var comboItem = new Style(typeof(ComboBoxItem));
        comboItem.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 7, 10, 7)));
        comboItem.Setters.Add(Resource(Control.ForegroundProperty, Text));
        comboItem.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        var itemTemplate = new ControlTemplate(typeof(ComboBoxItem));
        var itemFrame = Frame();
        itemFrame.AppendChild(Presenter());
        itemTemplate.VisualTree = itemFrame;
        itemTemplate.Triggers.Add(State(ComboBoxItem.IsHighlightedProperty, true,
            Resource(BorderElement.BackgroundProperty, AccentSoft, "Frame")));
        // Added after the highlight trigger, so a selected item that is also highlighted shows
        // Selection rather than AccentSoft.
        itemTemplate.Triggers.Add(State(Primitives.Selector.IsSelectedProperty, true,
            Resource(BorderElement.BackgroundProperty, Selection, "Frame")));
        comboItem.Setters.Add(new Setter(Control.TemplateProperty, itemTemplate));
        resources[typeof(ComboBoxItem)] = comboItem;

        // The frame draws the ListBox's own background, border and 5-pixel padding around an
        // item-scrolling viewer.
        var list = new Style(typeof(ListBox));
        list.Setters.Add(Resource(Control.BackgroundProperty, Surface));
        list.Setters.Add(Resource(Control.ForegroundProperty, Text));
        list.Setters.Add(Resource(Control.BorderBrushProperty, Border));
        list.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(5)));
        list.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        var listTemplate = new ControlTemplate(typeof(ListBox));
        var listFrame = Frame();
        var listScroll = Element(typeof(ScrollViewer));
        listScroll.SetValue(ScrollViewer.CanContentScrollProperty, true);
        listScroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        listScroll.AppendChild(Element(typeof(ItemsPresenter)));
        listFrame.AppendChild(listScroll);
        listTemplate.VisualTree = listFrame;
        list.Setters.Add(new Setter(Control.TemplateProperty, listTemplate));
        resources[typeof(ListBox)] = list;

        var listItem = new Style(typeof(ListBoxItem));
        listItem.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(9, 9, 9, 9)));
        // A 1-pixel margin above and below each item leaves a thin gap between adjacent rounded
        // item frames.
        listItem.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 1, 0, 1)));
        listItem.Setters.Add(Resource(Control.ForegroundProperty, Text));
        listItem.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        listItem.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        var listItemTemplate = new ControlTemplate(typeof(ListBoxItem));
        var listItemFrame = Frame();
        listItemFrame.AppendChild(Presenter());
        listItemTemplate.VisualTree = listItemFrame;
        listItemTemplate.Triggers.Add(State(UIElement.IsMouseOverProperty, true,
            Resource(BorderElement.BackgroundProperty, Raised, "Frame")));
        // Added after the hover trigger, so a selected item under the pointer keeps the Selection
        // colour instead of switching to Raised.
        listItemTemplate.Triggers.Add(State(Primitives.Selector.IsSelectedProperty, true,
            Resource(BorderElement.BackgroundProperty, Selection, "Frame")));
        listItem.Setters.Add(new Setter(Control.TemplateProperty, listItemTemplate));
        resources[typeof(ListBoxItem)] = listItem;

        // Only brushes and sizes are set here. The DataGrid keeps its default template, and row
        // backgrounds alternate between Surface and Raised.
        var dataGrid = new Style(typeof(DataGrid));
        dataGrid.Setters.Add(Resource(Control.BackgroundProperty, Surface));
        dataGrid.Setters.Add(Resource(Control.ForegroundProperty, Text));
        dataGrid.Setters.Add(Resource(Control.BorderBrushProperty, Border));
        dataGrid.Setters.Add(Resource(DataGrid.HorizontalGridLinesBrushProperty, Border));
        dataGrid.Setters.Add(Resource(DataGrid.RowBackgroundProperty, Surface));
        dataGrid.Setters.Add(Resource(DataGrid.AlternatingRowBackgroundProperty, Raised));
        dataGrid.Setters.Add(new Setter(DataGrid.RowHeightProperty, 33.0));
        dataGrid.Setters.Add(new Setter(DataGrid.ColumnHeaderHeightProperty, 36.0));
        resources[typeof(DataGrid)] = dataGrid;

        var header = new Style(typeof(Primitives.DataGridColumnHeader));
        header.Setters.Add(Resource(Control.BackgroundProperty, Raised));
        header.Setters.Add(Resource(Control.ForegroundProperty, Muted));
        header.Setters.Add(Resource(Control.BorderBrushProperty, Border));
        header.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 0, 1)));
        header.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 7, 10, 7)));
        header.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        header.Setters.Add(new Setter(Control.FontSizeProperty, 11.0));
        header.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        resources[typeof(Primitives.DataGridColumnHeader)] = header;

        // Either trigger paints the row with Selection, so a row counts as highlighted when it is
        // selected or when its LogicalSelected flag is set.
        var row = new Style(typeof(DataGridRow));
        row.Setters.Add(Resource(Control.ForegroundProperty, Text));
        row.Triggers.Add(State(DataGridRow.IsSelectedProperty, true,
            Resource(Control.BackgroundProperty, Selection),
            Resource(Control.ForegroundProperty, Text)));
        row.Triggers.Add(State(WholeListDatasetSelection.LogicalSelectedProperty, true,
            Resource(Control.BackgroundProperty, Selection),
            Resource(Control.ForegroundProperty, Text)));
        resources[typeof(DataGridRow)] = row;

        var cell = new Style(typeof(DataGridCell));
        cell.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(9, 5, 9, 5)));
        cell.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        cell.Setters.Add(Resource(Control.ForegroundProperty, Text));
        cell.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        cell.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        var cellTemplate = new ControlTemplate(typeof(DataGridCell));
        // Radius 0 gives square cells, so adjacent cells form continuous row bands.
        var cellFrame = Frame(radius: 0);
        cellFrame.AppendChild(Presenter());
        cellTemplate.VisualTree = cellFrame;
        cell.Setters.Add(new Setter(Control.TemplateProperty, cellTemplate));
        // WPF's generated editing element does not inherit TextBox padding.
        // Removing extra host padding prevents clipping of an editable decimal
        // parameter.
        cell.Triggers.Add(State(DataGridCell.IsEditingProperty, true,
            new Setter(Control.PaddingProperty, new Thickness(0)),
            new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Stretch),
            new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)));
        // The cell repeats the row's triggers so a cell selected on its own, and not only through
        // its row, is also painted with Selection.
        cell.Triggers.Add(State(DataGridCell.IsSelectedProperty, true,
            Resource(Control.BackgroundProperty, Selection),
            Resource(Control.ForegroundProperty, Text)));
        cell.Triggers.Add(State(WholeListDatasetSelection.LogicalSelectedProperty, true,
            Resource(Control.BackgroundProperty, Selection),
            Resource(Control.ForegroundProperty, Text)));
        // A focused cell gets a 1-pixel Accent border. The cell's normal border thickness is 0, so
        // the border appears only while the cell holds keyboard focus.
        cell.Triggers.Add(State(UIElement.IsKeyboardFocusWithinProperty, true,
            Resource(Control.BorderBrushProperty, Accent),
            new Setter(Control.BorderThicknessProperty, new Thickness(1))));
        resources[typeof(DataGridCell)] = cell;

        // The template draws its own 16 by 16 box at the left and places the label with a 24-pixel
        // left margin, which leaves an 8-pixel gap after the box.
        var check = new Style(typeof(CheckBox));
        check.Setters.Add(Resource(Control.ForegroundProperty, Text));
        check.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, focus));
        check.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0, 4, 0, 4)));
        var checkTemplate = new ControlTemplate(typeof(CheckBox));
        var checkGrid = Element(typeof(Grid));
        var box = Element(typeof(BorderElement), "Check");
        box.SetValue(FrameworkElement.WidthProperty, 16.0);
        box.SetValue(FrameworkElement.HeightProperty, 16.0);
        box.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        box.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        box.SetValue(BorderElement.CornerRadiusProperty, new CornerRadius(3));
        box.SetValue(BorderElement.BorderThicknessProperty, new Thickness(1));
        box.SetResourceReference(BorderElement.BackgroundProperty, Surface);
        box.SetResourceReference(BorderElement.BorderBrushProperty, Border);
        var mark = Element(typeof(TextBlock), "Mark");
        mark.SetValue(TextBlock.TextProperty, "✓");
        mark.SetValue(TextBlock.FontSizeProperty, 12.0);
        mark.SetResourceReference(TextBlock.ForegroundProperty, AccentText);
        mark.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        mark.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        box.AppendChild(mark);
        checkGrid.AppendChild(box);
        var label = Presenter();
        label.SetValue(FrameworkElement.MarginProperty, new Thickness(24, 3, 0, 3));
        checkGrid.AppendChild(label);
        checkTemplate.VisualTree = checkGrid;
        // When checked, the box is filled Accent and the check glyph, coloured AccentText, becomes
        // visible. Indeterminate and unchecked states both show the empty box.
        checkTemplate.Triggers.Add(State(Primitives.ToggleButton.IsCheckedProperty, true,
            new Setter(UIElement.VisibilityProperty, Visibility.Visible, "Mark"),
            Resource(BorderElement.BackgroundProperty, Accent, "Check"),
            Resource(BorderElement.BorderBrushProperty, Accent, "Check")));
        // The generic disabled trigger cannot reach this composite control's
        // separate inner label presenter. Scope the state to the whole control
        // instead of inheriting a stale checked colour.
        checkTemplate.Triggers.Add(State(UIElement.IsEnabledProperty, false,
            new Setter(UIElement.OpacityProperty, 0.55)));
        check.Setters.Add(new Setter(Control.TemplateProperty, checkTemplate));
        resources[typeof(CheckBox)] = check;

        // Tab headers go in a TabPanel docked at the top that hosts the items directly, with an
        // 8-pixel gap below. PART_SelectedContentHost shows the selected tab's content, and
        // setting the frame's Padding to 0 replaces the padding binding Frame() created.
        var tabs = new Style(typeof(TabControl));
        tabs.Setters.Add(Resource(Control.BackgroundProperty, Surface));
        tabs.Setters.Add(Resource(Control.ForegroundProperty, Text));
        tabs.Setters.Add(Resource(Control.BorderBrushProperty, Border));
        tabs.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        var tabTemplate = new ControlTemplate(typeof(TabControl));
        var dock = Element(typeof(DockPanel));
        var panel = Element(typeof(Primitives.TabPanel));
        panel.SetValue(DockPanel.DockProperty, Dock.Top);
        panel.SetValue(Panel.IsItemsHostProperty, true);
        panel.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 8));
        dock.AppendChild(panel);
        var contentFrame = Frame();
        contentFrame.SetValue(BorderElement.PaddingProperty, new Thickness(0));
        var tabContent = Element(typeof(ContentPresenter), "PART_SelectedContentHost");
        tabContent.SetValue(ContentPresenter.ContentSourceProperty, "SelectedContent");
        contentFrame.AppendChild(tabContent);
        dock.AppendChild(contentFrame);
        tabTemplate.VisualTree = dock;
        tabs.Setters.Add(new Setter(Control.TemplateProperty, tabTemplate));
        resources[typeof(TabControl)] = tabs;

        // Unselected tabs draw Muted text on a transparent frame. The selected trigger has no
        // TargetName for its Foreground setter, so it recolours the TabItem itself to Accent and
        // paints the frame AccentSoft.
        var tab = new Style(typeof(TabItem));
        tab.Setters.Add(Resource(Control.ForegroundProperty, Muted));
        tab.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        tab.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(14, 8, 14, 8)));
        tab.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 0)));
        tab.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, focus));
        var tabItemTemplate = new ControlTemplate(typeof(TabItem));
        var tabFrame = Frame();
        var tabPresenter = Presenter();
        tabPresenter.SetValue(ContentPresenter.ContentSourceProperty, "Header");
        tabFrame.AppendChild(tabPresenter);
        tabItemTemplate.VisualTree = tabFrame;
        tabItemTemplate.Triggers.Add(State(Primitives.Selector.IsSelectedProperty, true,
            Resource(BorderElement.BackgroundProperty, AccentSoft, "Frame"),
            Resource(Control.ForegroundProperty, Accent)));
        tab.Setters.Add(new Setter(Control.TemplateProperty, tabItemTemplate));
        resources[typeof(TabItem)] = tab;

        // The template has no named parts. A header ToggleButton is docked at the top, and the
        // content presenter beneath it stays collapsed until IsExpanded becomes true.
        var expander = new Style(typeof(Expander));
        expander.Setters.Add(Resource(Control.ForegroundProperty, Text));
        var expanderTemplate = new ControlTemplate(typeof(Expander));
        var expanderDock = Element(typeof(DockPanel));
        var toggleHeader = Element(typeof(Primitives.ToggleButton));
        toggleHeader.SetValue(DockPanel.DockProperty, Dock.Top);
        toggleHeader.SetValue(Control.PaddingProperty, new Thickness(3, 8, 3, 8));
        toggleHeader.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left);
        // A local resource reference on the header, so section headings use SectionHeading while
        // the body keeps the Expander's Text colour.
        toggleHeader.SetResourceReference(Control.ForegroundProperty, SectionHeading);
        // Two-way with IsExpanded, so clicking the header expands or collapses the section, and
        // setting IsExpanded from code updates the toggle.
        toggleHeader.SetBinding(Primitives.ToggleButton.IsCheckedProperty, Parent(nameof(Expander.IsExpanded), BindingMode.TwoWay));
        toggleHeader.SetBinding(ContentControl.ContentProperty, Parent(nameof(Expander.Header)));
        var headerTemplate = new ControlTemplate(typeof(Primitives.ToggleButton));
        var headerGrid = Element(typeof(Grid));
        var arrow = Element(typeof(TextBlock), "Arrow");
        arrow.SetValue(TextBlock.TextProperty, "›");
        arrow.SetResourceReference(TextBlock.ForegroundProperty, Muted);
        arrow.SetValue(TextBlock.FontSizeProperty, 16.0);
        arrow.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        headerGrid.AppendChild(arrow);
        var headerContent = Presenter();
        headerContent.SetValue(FrameworkElement.MarginProperty, new Thickness(20, 6, 0, 6));
        headerGrid.AppendChild(headerContent);
        headerTemplate.VisualTree = headerGrid;
        // The arrow glyph is swapped by changing its Text when the header is checked, rather than
        // by rotating it.
        headerTemplate.Triggers.Add(State(Primitives.ToggleButton.IsCheckedProperty, true,
            new Setter(TextBlock.TextProperty, "⌄", "Arrow")));
        toggleHeader.SetValue(Control.TemplateProperty, headerTemplate);
        expanderDock.AppendChild(toggleHeader);
        var body = Presenter();
        // The name lets the IsExpanded trigger below target this presenter. Without a
        // ContentSource it presents the Expander's Content.
        body.Name = "Body";
        body.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        expanderDock.AppendChild(body);
        expanderTemplate.VisualTree = expanderDock;
        expanderTemplate.Triggers.Add(State(Expander.IsExpandedProperty, true,
            new Setter(UIElement.VisibilityProperty, Visibility.Visible, "Body")));
        expander.Setters.Add(new Setter(Control.TemplateProperty, expanderTemplate));
        resources[typeof(Expander)] = expander;

        var scrollBar = new Style(typeof(Primitives.ScrollBar));
        scrollBar.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        var scrollTemplate = new ControlTemplate(typeof(Primitives.ScrollBar));
        // Global native scroll chrome is neutral by default.
        var track = Element(typeof(StudioScrollTrack), "PART_Track");
        // The whole ScrollBar template is a single element named PART_Track, which is the part
        // name ScrollBar looks up for its track.
        scrollTemplate.VisualTree = track;
        scrollBar.Setters.Add(new Setter(Control.TemplateProperty, scrollTemplate));
        // The orientation triggers give vertical bars an 11-pixel width and horizontal bars an
        // 11-pixel height.
        scrollBar.Triggers.Add(State(Primitives.ScrollBar.OrientationProperty, Orientation.Vertical,
            new Setter(FrameworkElement.WidthProperty, 11.0)));
        scrollBar.Triggers.Add(State(Primitives.ScrollBar.OrientationProperty, Orientation.Horizontal,
            new Setter(FrameworkElement.HeightProperty, 11.0)));
        resources[typeof(Primitives.ScrollBar)] = scrollBar;

        // Only colours and padding are set, so ToolTip keeps its default template.
        var tip = new Style(typeof(ToolTip));
        tip.Setters.Add(Resource(Control.BackgroundProperty, Raised));
        tip.Setters.Add(Resource(Control.ForegroundProperty, Text));
        tip.Setters.Add(Resource(Control.BorderBrushProperty, Border));
        tip.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 7, 10, 7)));
        resources[typeof(ToolTip)] = tip;

        var progress = new Style(typeof(ProgressBar));
        // Foreground fills the determinate range and Background remains the
        // inactive track.
        progress.Setters.Add(Resource(Control.ForegroundProperty, Progress));
        // The inactive part of the bar uses AccentSoft, which is defined in both palettes.
        progress.Setters.Add(Resource(Control.BackgroundProperty, AccentSoft));
        resources[typeof(ProgressBar)] = progress;
    }
}
