/*
 * Splits the viewport into three full-height columns: build menu on the left, stats panel on the
 * right, and the game area between them.
 */
using Godot;

/// <summary>
/// 布局辅助類 - 處理螢幕與遊戲區域的比例換算
/// </summary>
public static class LayoutHelper
{
    // 側邊欄固定寬度
    public const float SidePanelWidth = 240f;
    
    // 取得遊戲區域矩形 (螢幕寬度減去兩個側邊欄)
    public static Rect2 GetGameAreaRect(Vector2 viewportSize)
    {
        // For a 1280-wide viewport the area starts at x 240 and is 800 wide; a viewport under 480
        // wide gives a negative width.
        return new Rect2(
            SidePanelWidth,
            0,
            viewportSize.X - (SidePanelWidth * 2),
            viewportSize.Y
        );
    }
    
    // 取得建築選單區域矩形
    public static Rect2 GetBuildMenuRect(Vector2 viewportSize)
    {
        return new Rect2(
            0,
            0,
            SidePanelWidth,
            viewportSize.Y
        );
    }
    
    // 取得數值顯示區域矩形
    public static Rect2 GetStatsPanelRect(Vector2 viewportSize)
    {
        // Starts one panel width from the right edge, so it ends at viewportSize.X.
        return new Rect2(
            viewportSize.X - SidePanelWidth,
            0,
            SidePanelWidth,
            viewportSize.Y
        );
    }
}
