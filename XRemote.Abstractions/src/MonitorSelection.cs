namespace XRemote.Abstractions;

/// <summary>
/// Validates physical desktop coordinates for explicit RDP multi-monitor spans.
/// </summary>
/// <remarks>
/// Coordinates are the same virtual-desktop coordinates that the Windows RDP monitor enumeration
/// uses, including negative left/top positions on monitors left of or above the primary display.
/// </remarks>
public static class MonitorSelection
{
    /// <summary>
    /// Calculates the inclusive width and height of a physical-monitor union.
    /// </summary>
    /// <param name="monitors">Selected monitors. An empty list returns an empty bounds with origin zero.</param>
    public static MonitorSelectionBounds Union(IReadOnlyList<MonitorGeometry> monitors)
    {
        // An empty list returns all-zero bounds rather than throwing, because Min and Max throw on
        // an empty sequence.
        ArgumentNullException.ThrowIfNull(monitors);
        if (monitors.Count == 0) return new MonitorSelectionBounds(0, 0, 0, 0);
        // Takes the extremes over all monitors. For example, (0,0,1920,1080) and
        // (1920,0,3840,1080) give bounds (0,0,3840,1080), and a monitor at left -1280 moves the
        // left edge to -1280.
        int left = monitors.Min(m => m.Left);
        int top = monitors.Min(m => m.Top);
        int right = monitors.Max(m => m.Right);
        int bottom = monitors.Max(m => m.Bottom);
        return new MonitorSelectionBounds(left, top, right, bottom);
    }

    /// <summary>
    /// Detects whether two monitors have positive edge overlap rather than corner-only contact.
    /// </summary>
    public static bool AreAdjacent(MonitorGeometry a, MonitorGeometry b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        int overlapWidth = Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left);
        int overlapHeight = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top);
        // Monitors whose areas overlap also count as adjacent.
        if (overlapWidth > 0 && overlapHeight > 0) return true;
        // A shared vertical edge counts only with positive vertical overlap. Corner contact, such
        // as a.Bottom 1080 against b.Top 1080, gives an overlapHeight of 0 and is rejected.
        if ((a.Right == b.Left || b.Right == a.Left) && overlapHeight > 0) return true;
        if ((a.Bottom == b.Top || b.Bottom == a.Top) && overlapWidth > 0) return true;
        return false;
    }

    /// <summary>
    /// Indicates that every selected monitor belongs to one edge-sharing component.
    /// </summary>
    public static bool IsContiguous(IReadOnlyList<MonitorGeometry> monitors)
    {
        ArgumentNullException.ThrowIfNull(monitors);
        // Zero or one monitor is trivially contiguous.
        if (monitors.Count <= 1) return true;
        // Breadth-first search from index 0. If every index is reached, all monitors form one
        // edge-sharing component.
        var visited = new HashSet<int> { 0 };
        var queue = new Queue<int>();
        queue.Enqueue(0);
        while (queue.Count > 0)
        {
            int current = queue.Dequeue();
            for (int i = 0; i < monitors.Count; i++)
                if (!visited.Contains(i) && AreAdjacent(monitors[current], monitors[i]))
                {
                    visited.Add(i);
                    queue.Enqueue(i);
                }
        }
        return visited.Count == monitors.Count;
    }

    /// <summary>
    /// Validates concrete Windows monitor IDs against FreeRDP <c>/monitors</c> and returns their selected bounds.
    /// </summary>
    public static Result<MonitorSelectionBounds> Validate(IReadOnlyList<MonitorGeometry> available, IReadOnlyList<int> selectedIds)
    {
        ArgumentNullException.ThrowIfNull(available);
        ArgumentNullException.ThrowIfNull(selectedIds);
        if (selectedIds.Count == 0) return Result<MonitorSelectionBounds>.Fail(FailureKind.InvalidInput, "사용할 모니터를 하나 이상 선택하세요.");
        // Duplicates are rejected before the lookup, so each selected monitor appears once in the
        // union.
        if (selectedIds.Distinct().Count() != selectedIds.Count) return Result<MonitorSelectionBounds>.Fail(FailureKind.InvalidInput, "선택 모니터 ID가 중복되었습니다.");
        // ToDictionary throws ArgumentException if available repeats an Id.
        var byId = available.ToDictionary(m => m.Id);
        // All unknown IDs are collected so one failure message lists every one of them.
        int[] missing = selectedIds.Where(id => !byId.ContainsKey(id)).ToArray();
        if (missing.Length > 0) return Result<MonitorSelectionBounds>.Fail(FailureKind.CapabilityUnsupported, "선택 모니터 ID를 현재 Windows 모니터 열거(/l)에서 찾을 수 없습니다: " + string.Join(',', missing));
        var selected = selectedIds.Select(id => byId[id]).ToArray();
        // Only the selected monitors are tested. An unselected monitor between two selected ones
        // does not make the selection contiguous.
        if (!IsContiguous(selected)) return Result<MonitorSelectionBounds>.Fail(FailureKind.InvalidInput, "선택한 모니터는 서로 맞닿아 있어야 합니다. 떨어져 있거나 모서리만 닿는 조합은 RDP가 지원하지 않습니다.");
        return Result<MonitorSelectionBounds>.Success(Union(selected));
    }
}
