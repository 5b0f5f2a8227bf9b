/*
 * Builds a WPF card that summarizes a high-availability cluster. It has a summary column with the
 * title, the cluster name and address, and a health chip. It also draws the active and passive
 * nodes, and adds a strip of heartbeat figures. Build is the entry point: it calls Topology for
 * the drawing, State for the chip and HealthValue for heartbeat text. Topology uses Center for its
 * captions. The stale flag is passed down every path, so old readings show a stale-data label and
 * lose their accent colors instead of looking live.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace NasDesk;

internal static class ClusterOverviewView
{
    /// <summary>
    /// At a width of 700 or more, the topology sits to the right in star columns of 1 to 1.65. At
    /// 800, that gives roughly 302 and 498 before margins. Below 700 it stacks under the summary in
    /// two auto rows, and the card padding shrinks from 22 to 14.
    /// </summary>
    internal static Border Build(HaCluster cluster, double width, bool stale)
    {
        var side = width >= 700;
        var summary = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = Theme.Label(MonitoringText.Get("HaTitle"), 14, Theme.Accent);
        title.FontWeight = FontWeights.SemiBold;
        summary.Children.Add(title);
        if (!string.IsNullOrEmpty(cluster.Name))
        {
            var name = Theme.Label(cluster.Name, 23);
            name.FontWeight = FontWeights.SemiBold;
            summary.Children.Add(name);
        }
        if (!string.IsNullOrEmpty(cluster.Address))
            summary.Children.Add(Theme.Label(cluster.Address, 13, Theme.Muted));
        summary.Children.Add(State(MonitoringText.Get("HaClusterStatus"), cluster.Health, stale));

        var content = new Grid();
        content.Children.Add(summary);
        // With neither node known, the grid holds only the summary and gets no column or row
        // definitions.
        if (cluster.Active is not null || cluster.Passive is not null)
        {
            var topology = Topology(cluster, stale);
            if (side) { content.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) }); content.ColumnDefinitions.Add(new() { Width = new GridLength(1.65, GridUnitType.Star) }); summary.Margin = new Thickness(0, 0, 18, 0); Grid.SetColumn(topology, 1); }
            else { content.RowDefinitions.Add(new() { Height = GridLength.Auto }); content.RowDefinitions.Add(new() { Height = GridLength.Auto }); topology.Margin = new Thickness(0, 14, 0, 0); Grid.SetRow(topology, 1); }
            content.Children.Add(topology);
        }

        var body = new StackPanel();
        body.Children.Add(content);
        var facts = new List<(string Label, string Value, Brush Brush)>();
        // The && binds tighter than ||, so the heartbeat appears when its health is known or when
        // both nodes exist. With both nodes and HaHealth.None, HealthValue yields the Unknown
        // label in a muted brush.
        if (cluster.Heartbeat != HaHealth.None || cluster.Active is not null && cluster.Passive is not null)
        {
            var (heartbeat, color) = HealthValue(cluster.Heartbeat, stale);
            facts.Add((MonitoringText.Get("HaHeartbeat"), heartbeat, color));
        }
        // Rate and latency are added only when the cluster reports them, so the strip can hold one
        // to three entries.
        if (cluster.HeartbeatBytesPerSecond is { } rate) facts.Add((MonitoringText.Get("HaTransferRate"), $"{Display.Bytes(rate)}/s", Theme.Text));
        if (cluster.HeartbeatLatencyMs is { } latency) facts.Add((MonitoringText.Get("HaLatency"), MonitoringText.Format("HaMilliseconds", latency), Theme.Text));
        if (facts.Count > 0)
        {
            var metrics = new Grid { Margin = new Thickness(0, 7, 0, 0) };
            metrics.RowDefinitions.Add(new() { Height = GridLength.Auto });
            metrics.RowDefinitions.Add(new() { Height = GridLength.Auto });
            // Each fact gets its own equal-width column, with the caption in row 0 and the value
            // in row 1. Three facts therefore split the strip into thirds.
            for (var i = 0; i < facts.Count; i++)
            {
                metrics.ColumnDefinitions.Add(new ColumnDefinition());
                var (label, value, brush) = facts[i];
                var labelText = Theme.Label(label, 11, Theme.Muted);
                labelText.Margin = new Thickness(0, 2, 5, 2);
                Grid.SetColumn(labelText, i); metrics.Children.Add(labelText);
                var valueText = Theme.Label(value, 15, brush); Grid.SetColumn(valueText, i); Grid.SetRow(valueText, 1); metrics.Children.Add(valueText);
            }
            // The strip is only added when there is at least one fact, with a top rule separating
            // it from the summary.
            body.Children.Add(new Border { BorderBrush = Theme.Line, BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(0, 12, 0, 0), Child = metrics });
        }
        var panel = new Border { Background = Theme.Card, BorderBrush = Theme.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(side ? 22 : 14, 14, side ? 22 : 14, 14), Margin = new Thickness(0, 2, 0, 12), Child = body };
        // The automation id lets UI automation locate the card.
        AutomationProperties.SetAutomationId(panel, "HighAvailabilityOverview");
        return panel;
    }

    /// <summary>
    /// Nodes are collected active first, so the active node always takes column 0. A cluster with
    /// only a passive node gets a single column and no connector or badge.
    /// </summary>
    private static Grid Topology(HaCluster cluster, bool stale)
    {
        var nodes = new List<(HaNode Node, bool Active)>();
        if (cluster.Active is { } activeNode) nodes.Add((activeNode, true));
        if (cluster.Passive is { } passiveNode) nodes.Add((passiveNode, false));
        var grid = new Grid { MaxWidth = 620 };
        foreach (var _ in nodes) grid.ColumnDefinitions.Add(new ColumnDefinition());
        for (var column = 0; column < nodes.Count; column++)
        {
            var (node, active) = nodes[column];
            var nodePanel = new StackPanel();
            var cell = new Grid { Height = 53 };
            // With two nodes, each node's cell is split into halves. The line is drawn in the half
            // facing the other node: column 1 for the left node and column 0 for the right. The
            // two segments then meet at the boundary between the node columns.
            if (nodes.Count == 2)
            {
                cell.ColumnDefinitions.Add(new ColumnDefinition());
                cell.ColumnDefinitions.Add(new ColumnDefinition());
                // The link is drawn solid in accent only for a healthy heartbeat on fresh data.
                // Otherwise it is muted and dashed 3 on, 4 off.
                var connected = !stale && cluster.Heartbeat == HaHealth.Healthy;
                var segment = new Line { X2 = 1, Stretch = Stretch.Fill, VerticalAlignment = VerticalAlignment.Center, Stroke = connected ? Theme.Accent : Theme.Muted, StrokeThickness = 1 };
                if (!connected) segment.StrokeDashArray = [3, 4];
                Grid.SetColumn(segment, column == 0 ? 1 : 0);
                cell.Children.Add(segment);
            }
            // Only the active node on fresh data is tinted in accent and given the selected
            // background; a passive or stale node stays muted.
            var tint = active && !stale ? Theme.Accent : Theme.Muted;
            var iconCell = new Grid();
            iconCell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(7) });
            iconCell.ColumnDefinitions.Add(new ColumnDefinition());
            iconCell.Children.Add(new Border { Width = 2, Height = 8, Background = tint, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(2, 4, 0, 0), CornerRadius = new CornerRadius(1) });
            var icon = new Viewbox { Child = new NasSculpture { IsTabIcon = true, Width = 26, Height = 22 } };
            Grid.SetColumn(icon, 1);
            iconCell.Children.Add(icon);
            var chassis = new Border { Width = 64, Height = 39, Background = active && !stale ? Theme.Selected : Theme.Background, BorderBrush = tint, BorderThickness = new Thickness(1.25), CornerRadius = new CornerRadius(4), Padding = new Thickness(2), Child = iconCell };
            // The 43-high device holds the 39-high chassis pinned to its top, plus two 3-high feet
            // at the bottom corners.
            var device = new Grid { Width = 64, Height = 43 };
            foreach (var alignment in new[] { HorizontalAlignment.Left, HorizontalAlignment.Right })
                device.Children.Add(new Border { Background = tint, Width = 9, Height = 3, Margin = new Thickness(7, 0, 7, 1), HorizontalAlignment = alignment, VerticalAlignment = VerticalAlignment.Bottom, CornerRadius = new CornerRadius(1) });
            chassis.VerticalAlignment = VerticalAlignment.Top;
            device.Children.Add(chassis);
            // Spanning both cell columns keeps the device centred over the point where the
            // connector ends.
            Grid.SetColumnSpan(device, 2);
            cell.Children.Add(device);
            nodePanel.Children.Add(cell);
            var role = Center(MonitoringText.Get(active ? "HaActive" : "HaPassive"), 11, tint);
            nodePanel.Children.Add(role);
            if (!string.IsNullOrEmpty(node.Name))
            {
                var name = Center(node.Name, 15, Theme.Text);
                name.FontWeight = FontWeights.SemiBold;
                nodePanel.Children.Add(name);
            }
            if (!string.IsNullOrEmpty(node.Address))
                nodePanel.Children.Add(Center(node.Address, 12, Theme.Muted));
            // The metrics line lists only the values present, joined by a middle dot, so a node
            // with only CPU shows a single entry.
            if (node.Cpu is not null || node.Memory is not null)
            {
                var metrics = new List<string>();
                if (node.Cpu is { } cpuUse) metrics.Add(MonitoringText.Format("HaNodeCpu", Display.Percent(cpuUse)));
                if (node.Memory is { } memory) metrics.Add(MonitoringText.Format("HaNodeRam", Display.Percent(memory)));
                nodePanel.Children.Add(Center(string.Join("  ·  ", metrics), 11, Theme.Muted));
            }
            Grid.SetColumn(nodePanel, column);
            grid.Children.Add(nodePanel);
        }
        // This uses the same condition as the solid connector. The 18-high badge with a top margin
        // of 17 spans 17 to 35, centred on the 53-high cell's line at about 26. It masks the joint
        // with the card background and a pulse glyph. Hit testing is off so it does not catch
        // clicks.
        if (nodes.Count == 2 && !stale && cluster.Heartbeat == HaHealth.Healthy)
        {
            var link = new Polyline { Stroke = Theme.Accent, StrokeThickness = 1.4, StrokeLineJoin = PenLineJoin.Round,
                Points = [new Point(2, 9), new Point(8, 9), new Point(11, 3), new Point(15, 15), new Point(18, 9), new Point(25, 9)] };
            var badge = new Border { Background = Theme.Card, Width = 27, Height = 18, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 17, 0, 0), Child = link, IsHitTestVisible = false };
            Grid.SetColumnSpan(badge, 2); grid.Children.Add(badge);
        }
        return grid;
    }

    private static TextBlock Center(string text, double size, Brush color)
    {
        var block = Theme.Label(text, size, color);
        block.TextAlignment = TextAlignment.Center;
        block.Margin = new Thickness(3, 1, 3, 0);
        return block;
    }

    /// <summary>
    /// The WrapPanel lets the coloured dot and text drop below the caption when the summary column
    /// is narrow.
    /// </summary>
    private static WrapPanel State(string label, HaHealth health, bool stale)
    {
        var (text, color) = HealthValue(health, stale);
        var panel = new WrapPanel { Margin = new Thickness(0, 10, 18, 0) };
        panel.Children.Add(Theme.Label(label, 12, Theme.Muted));
        var chip = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(7, 0, 0, 0) };
        chip.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = color, Margin = new Thickness(0, 0, 5, 0) });
        chip.Children.Add(Theme.Label(text, 12, color));
        panel.Children.Add(chip);
        return panel;
    }

    /// <summary>
    /// Stale data overrides every health value and returns the shared stale label in the warning
    /// brush. Otherwise each named state maps to a MonitoringText key and a brush. Any other value,
    /// including None, gets an empty key that becomes the generic Unknown text with the muted
    /// brush.
    /// </summary>
    private static (string, Brush) HealthValue(HaHealth health, bool stale)
    {
        if (stale) return (UiText.Get("StaleData"), Theme.Warning);
        var (key, brush) = health switch
        {
            HaHealth.Healthy => ("HaHealthy", Theme.Success),
            HaHealth.Warning => ("HaWarning", Theme.Warning),
            HaHealth.Critical => ("HaCritical", Theme.Danger),
            HaHealth.Processing => ("HaProcessing", Theme.Accent),
            HaHealth.Updating => ("HaUpdating", Theme.Accent),
            HaHealth.Abnormal => ("HaAbnormal", Theme.Warning),
            HaHealth.Disconnected => ("HaDisconnected", Theme.Danger),
            _ => ("", Theme.Muted),
        };
        return (key.Length == 0 ? UiText.Get("Unknown") : MonitoringText.Get(key), brush);
    }
}
