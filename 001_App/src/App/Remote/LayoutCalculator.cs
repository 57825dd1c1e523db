/*
 * Computes pixel rectangles for each overlay element from a frame size w and h and a Config.
 * BuildLayout first sets the rectangles that depend on the chosen layout kind, then runs shared
 * passes that fill in whatever is still unset in a fixed order: goal and events, corner chat,
 * viewers, and finally captions and alerts. Each pass reads rectangles placed earlier, so
 * reordering them changes the result. Collisions are tested with Intersect and Union, which ignore
 * rectangles that are not IsShown, so elements left at default take no part in overlap checks.
 * Most sizes pass through Px, which rounds to an even number with Math.Round's to-even midpoint
 * rule and floors negatives at 0.
 */
using System;
using System.Linq;

namespace App.Remote;

/// 配信オーバーレイの各要素の配置結果。
public sealed record OverlayLayout(
    Rect Screen, Rect Bubble, Rect Camera, Rect Chat, bool ChatInColumn,
    Rect Name, Rect Viewers, Rect Captions, Rect Alerts, Rect Column)
{
    /// <summary>
    /// Goal and Events are init-only and are set through the object initializer in BuildLayout
    /// rather than through the positional constructor.
    /// </summary>
    public Rect Goal { get; init; }

    public Rect Events { get; init; }
}

/// オーバーレイの幾何を画面サイズと設定から算定する。
public static class LayoutCalculator
{
    /// <summary>
    /// SideColumn takes this share of w for its column, and FullFrame and layout 100 take
    /// NarrowColumnRatio; at w = 1920 that is Px(499.2) = 500 and Px(576) = 576.
    /// </summary>
    public const double WideColumnRatio = 0.26;
    public const double NarrowColumnRatio = 0.3;

    /// <summary>
    /// Lower limit for the bubble's width and height in the default layout, so a tiny frame still
    /// gets a visible camera bubble.
    /// </summary>
    const int MinBubbleSize = 16;

    public static OverlayLayout BuildLayout(int w, int h, Config c)
    {
        // u is the margin used for insets and, halved, for gaps between stacked elements.
        int u = MarginFor(w, h);
        // Heights scale with h; at h = 1080 they are nameH 66, viewersH 54, goalH 92 and eventsH
        // 152 (for example 91.8 / 2 = 45.9, rounded to 46, times 2 is 92).
        int nameH = Px(h * 0.062);
        int viewersH = Px(h * 0.05);
        int goalH = Px(h * 0.085);
        int eventsH = Px(h * 0.14);
        Rect goal = default;
        Rect events = default;
        // Layout 100 is kept without asking LayoutCatalog; any other unsupported value becomes
        // None and goes to the default branch.
        int layout = c.Layout == 100 || LayoutCatalog.IsSupported(c.Layout) ? c.Layout : LayoutKind.None;
        Rect screen = default;
        Rect bubble = default;
        Rect camera = default;
        Rect chat = default;
        Rect name = default;
        Rect viewers = default;
        Rect column = default;
        bool chatInColumn = false;
        // Main region not taken by a column; every branch assigns it, and the later goal/events,
        // viewers, captions and alerts passes place themselves inside it.
        Rect area;

        switch (layout)
        {
            // The column stacks camera, name and goal down from the top, stacks viewers and events
            // up from the bottom, and gives chat the gap between them.
            case LayoutKind.SideColumn:
            {
                int colW = Px(w * WideColumnRatio);
                int colX = c.ColumnOnLeft ? 0 : w - colW;
                column = new(colX, 0, colW, h);
                area = new(c.ColumnOnLeft ? colW : 0, 0, w - colW, h);
                screen = FitInArea(area, c.ScreenAspect, u);
                int innerW = colW - 2 * u;
                // The camera is 16:9 across the inner width: with colW 500 and u 32, innerW is 436
                // and the height is Px(245.25) = 246.
                camera = new(colX + u, u, innerW, Px(innerW * 9d / 16d));
                int top = camera.Bottom + u / 2;
                if (c.Name)
                {
                    name = new(colX + u, top, innerW, nameH);
                    top = name.Bottom + u / 2;
                }

                if (c.Goal)
                {
                    goal = new(colX + u, top, innerW, goalH);
                    top = goal.Bottom + u / 2;
                }

                int bottom = h - u;
                if (c.Viewers)
                {
                    viewers = new(colX + u, bottom - viewersH, innerW, viewersH);
                    bottom = viewers.Y - u / 2;
                }

                if (c.Events)
                {
                    events = new(colX + u, bottom - eventsH, innerW, eventsH);
                    bottom = events.Y - u / 2;
                }

                // Chat goes in the column only if the gap is taller than nameH; otherwise
                // chatInColumn stays false and the later corner pass places chat instead.
                if (c.Chat && bottom - top > nameH)
                {
                    chat = new(colX + u, top, innerW, bottom - top);
                    chatInColumn = true;
                }
                break;
            }
            case LayoutKind.FullFrame:
            case 100:
            {
                int colW = Px(w * NarrowColumnRatio);
                int colX = c.ColumnOnLeft ? 0 : w - colW;
                area = new(c.ColumnOnLeft ? colW : 0, 0, w - colW, h);
                // FullFrame always gets a column, but layout 100 gets one only when chat or
                // viewers need it; otherwise its area covers the whole frame.
                bool needsColumn = c.Chat || c.Viewers || layout == LayoutKind.FullFrame;
                if (layout == 100 && !needsColumn)
                {
                    area = new(0, 0, w, h);
                }
                else
                {
                    column = new(colX, 0, colW, h);
                }

                if (layout == LayoutKind.FullFrame)
                {
                    // The FullFrame camera fills the area, and the name sits at its bottom-left,
                    // no wider than 0.32 w or the area width minus both margins.
                    camera = area;
                    if (c.Name)
                    {
                        name = new(area.X + u, h - u - nameH, Math.Min(Px(w * 0.32), area.Width - 2 * u), nameH);
                    }
                }

                // Unlike SideColumn, viewers go at the top here and chat fills the gap with no
                // minimum-height check.
                if (column.IsShown)
                {
                    int innerW = colW - 2 * u;
                    int top = u;
                    if (c.Viewers)
                    {
                        viewers = new(colX + u, top, innerW, viewersH);
                        top = viewers.Bottom + u / 2;
                    }

                    if (c.Goal)
                    {
                        goal = new(colX + u, top, innerW, goalH);
                        top = goal.Bottom + u / 2;
                    }

                    int bottom = h - u;
                    if (c.Events)
                    {
                        events = new(colX + u, bottom - eventsH, innerW, eventsH);
                        bottom = events.Y - u / 2;
                    }

                    if (c.Chat)
                    {
                        chat = new(colX + u, top, innerW, bottom - top);
                        chatInColumn = true;
                    }
                }
                break;
            }
            // Strip makes the camera cover the whole frame and sets no screen, while Split does
            // the reverse.
            case LayoutKind.Strip:
                area = new(0, 0, w, h);
                camera = area;
                name = c.Name ? new Rect(u, h - u - nameH, Px(w * 0.32), nameH) : default;
                break;
            case LayoutKind.Split:
                area = new(0, 0, w, h);
                screen = area;
                name = c.Name ? new Rect(u, h - u - nameH, Px(w * 0.3), nameH) : default;
                break;
            // None and any unrecognised kind show the screen full-frame, with the camera as a
            // bubble sized as a percentage of w.
            default:
            {
                area = new(0, 0, w, h);
                screen = area;
                int cameraPercent = Math.Clamp(c.CameraSizePercent, 10, 50);
                int bubbleW = Math.Max(MinBubbleSize, Px(w * cameraPercent / 100d));
                int bubbleH = c.CameraRound
                    ? bubbleW
                    : Math.Max(MinBubbleSize, Px(bubbleW * 9d / 16d));
                // The anchor is read as a 3×3 grid (column = anchor % 3, row = anchor / 3). At
                // 1920×1080 with 20 percent and anchor 8, the bubble is 384×216 at (1504, 832).
                // The name follows the bubble's column alignment, is clamped inside the margins,
                // and sits below the bubble except in the bottom row, where it goes above.
                int cameraAnchor = Math.Clamp(c.CameraPlace, 0, 8);
                (int cameraX, int cameraY) = ResolveAnchor(cameraAnchor, w, h, bubbleW, bubbleH, u);
                bubble = new(cameraX, cameraY, bubbleW, bubbleH);
                if (c.Name)
                {
                    int nameWidth = Math.Min(w - 2 * u, Math.Max(bubbleW, Px(w * 0.18)));
                    int nameX = Math.Clamp(cameraAnchor % 3 == 2 ? bubble.Right - nameWidth : cameraAnchor % 3 == 1 ? bubble.X + (bubbleW - nameWidth) / 2 : bubble.X, u, w - u - nameWidth);
                    int nameY = cameraAnchor / 3 == 2 ? bubble.Y - u / 2 - nameH : bubble.Bottom + u / 2;
                    name = new(nameX, nameY, nameWidth, nameH);
                }
                break;
            }
        }

        // 右カラムが無い時は目標/イベントを上端に積む（カメラが左上ならその反対側へ）
        if (!column.IsShown)
        {
            // The stack is 0.24 w wide with goal above events; the right side is chosen only when
            // the bubble's top-left corner lies in the frame's top-left quadrant.
            if (c.Goal || c.Events)
            {
                int sideW = Px(w * 0.24);
                int sideX = bubble.IsShown && bubble.X < w / 2 && bubble.Y < h / 2
                    ? area.Right - u - sideW
                    : area.X + u;
                int sideY = u;
                if (c.Goal)
                {
                    goal = new(sideX, sideY, sideW, goalH);
                    sideY = goal.Bottom + u / 2;
                }

                if (c.Events)
                {
                    events = new(sideX, sideY, sideW, eventsH);
                }
            }
        }

        // Layout 100 never gets corner chat. Viewers are not yet placed here, so they are not part
        // of what chat avoids.
        if (!chatInColumn && c.Chat && layout != 100)
        {
            chat = PlaceChat(w, h, u, c.ChatCorner, bubble, name, goal, events);
        }

        if (c.Viewers && !viewers.IsShown)
        {
            int viewersW = Px(h * 0.2);
            // The top-right is free when chat is absent, in the lower half or starting in the left
            // half, and when goal and events, if shown, do not start right of centre.
            bool rightFree = (!chat.IsShown || chat.Y >= h / 2 || chat.X <= w / 2)
                             && (!goal.IsShown || goal.X <= w / 2)
                             && (!events.IsShown || events.X <= w / 2);
            Rect slot = rightFree
                ? new(area.Right - u - viewersW, u, viewersW, viewersH)
                : new(area.X + u, u, viewersW, viewersH);
            // If the chosen slot overlaps the combined bubble and name box, it moves to the other
            // side; the new slot is not checked again.
            if (Intersect(slot, Union(bubble, name)))
            {
                slot = slot with { X = rightFree ? area.X + u : area.Right - u - viewersW };
            }

            viewers = slot;
        }

        // 字幕は名前タグの上に、アラートは上端中央に置く
        int captionW = Px(area.Width * 0.78);
        int captionH = Px(h * 0.17);
        int captionBottom = h - u;
        // The captions are raised only when the name lies in the lower half and overlaps the
        // captions' centred horizontal span.
        if (name.IsShown && name.Y > h / 2
                         && name.X < area.X + (area.Width + captionW) / 2
                         && name.Right > area.X + (area.Width - captionW) / 2)
        {
            captionBottom = Math.Min(captionBottom, name.Y - u / 2);
        }

        Rect captions = new(area.X + (area.Width - captionW) / 2, captionBottom - captionH, captionW, captionH);
        // The alert width is the smaller of the area width minus both margins and half of w; the
        // alerts sit 2u from the top.
        int alertW = Px(Math.Min((double)(area.Width - 2 * u), w * 0.5));
        Rect alerts = new(area.X + (area.Width - alertW) / 2, u * 2, alertW, Px(h * 0.12));
        return new(screen, bubble, camera, chat, chatInColumn, name, viewers,
            captions, alerts, column){Goal = goal, Events = events};
    }

    /// <summary>
    /// Three percent of the shorter side, rounded; 1920×1080 gives 32.
    /// </summary>
    public static int MarginFor(int w, int h)
        => (int)Math.Round(Math.Min(w, h) * 0.03);

    /// <summary>
    /// Fits an aspect ratio inside w×h and centres it with even offsets. For 1920×1080 at 4:3, the
    /// height is capped at 1080, so the width is 1440 and x is 240. Non-positive input returns a
    /// rectangle at the origin at least 2 pixels on each side.
    /// </summary>
    public static Rect FitAspect(int w, int h, int aspectW, int aspectH)
    {
        if (w <= 0 || h <= 0 || aspectW <= 0 || aspectH <= 0)
        {
            return new(0, 0, Math.Max(2, w), Math.Max(2, h));
        }

        double ratio = (double)aspectW / aspectH;
        int fitW = w;
        int fitH = Px(fitW / ratio);
        if (fitH > h)
        {
            fitH = h;
            fitW = Px(fitH * ratio);
        }

        // The upper bounds w / 2 * 2 and h / 2 * 2 round odd sizes down to even, and the offsets
        // are also truncated to even values.
        fitW = Math.Clamp(fitW, 2, w / 2 * 2);
        fitH = Math.Clamp(fitH, 2, h / 2 * 2);
        return new((w - fitW) / 2 / 2 * 2, (h - fitH) / 2 / 2 * 2, fitW, fitH);
    }

    /// <summary>
    /// Anchor 5 gives column 2 and row 1, so the item sits at the right margin and is centred
    /// vertically; anchors outside 0..8 are clamped first.
    /// </summary>
    public static (int X, int Y) ResolveAnchor(int anchor, int w, int h, int itemW, int itemH, int margin)
    {
        int col = Math.Clamp(anchor, 0, 8) % 3;
        int row = Math.Clamp(anchor, 0, 8) / 3;
        int x = col switch
        {
            0 => margin,
            1 => (w - itemW) / 2,
            _ => w - itemW - margin,
        };
        int y = row switch
        {
            0 => margin,
            1 => (h - itemH) / 2,
            _ => h - itemH - margin,
        };
        // Items larger than the frame would get a negative position, so both coordinates are
        // floored at 0.
        return (Math.Max(0, x), Math.Max(0, y));
    }

    // ───────────── helpers

    static Rect FitInArea(Rect area, double aspect, int u)
    {
        // An aspect of 0.1 or less falls back to 16:9. In a 1420×1080 area with u 32, the fit is
        // 1356 wide and Px(762.75) = 762 high, centred in the area.
        aspect = aspect > 0.1 ? aspect : 16d / 9d;
        int fitW = Px(area.Width - 2 * u);
        int fitH = Px(fitW / aspect);
        if (fitH > area.Height - 2 * u)
        {
            fitH = Px(area.Height - 2 * u);
            fitW = Px(fitH * aspect);
        }

        return new(area.X + (area.Width - fitW) / 2, area.Y + (area.Height - fitH) / 2,
            Math.Max(2, fitW), Math.Max(2, fitH));
    }

    /// チャットを指定の角から順に試し、他の要素と重ならない最初の角へ置く。
    static Rect PlaceChat(int w, int h, int u, int corner, params Rect[] avoid)
    {
        // The chat box is always 0.28 w by 0.42 h; only its corner changes.
        int chatW = Px(w * 0.28);
        int chatH = Px(h * 0.42);
        int first = Math.Clamp(corner, 0, 3);
        // XOR gives each corner exactly once, starting with the preferred one; first = 2 (TopLeft)
        // tries 2, 3, 0, 1.
        foreach (int candidateCorner in new[] { first, first ^ 1, first ^ 2, first ^ 3 })
        {
            Rect candidate = Slot(candidateCorner);
            if (!avoid.Any(r => Intersect(candidate, r)))
            {
                return candidate;
            }
        }

        // If every corner overlaps something, chat takes the preferred corner anyway.
        return Slot(first);

        // Even corners are on the left and corners below 2 are at the bottom, which matches the
        // ChatCorner constants.
        Rect Slot(int slotCorner)
            => new(slotCorner % 2 == 0 ? u : w - u - chatW,
                   slotCorner < 2 ? h - u - chatH : u,
                   chatW, chatH);
    }

    /// <summary>
    /// A hidden rectangle never intersects, and rectangles that only share an edge do not count as
    /// overlapping.
    /// </summary>
    static bool Intersect(Rect a, Rect b)
        => a.IsShown && b.IsShown &&
           a.X < b.Right && b.X < a.Right && a.Y < b.Bottom && b.Y < a.Bottom;

    /// <summary>
    /// A hidden operand is ignored, so combining with an unset rectangle returns the other one
    /// unchanged.
    /// </summary>
    static Rect Union(Rect a, Rect b)
    {
        if (!a.IsShown)
        {
            return b;
        }

        if (!b.IsShown)
        {
            return a;
        }

        int x = Math.Min(a.X, b.X);
        int y = Math.Min(a.Y, b.Y);
        return new(x, y,
            Math.Max(a.Right, b.Right) - x,
            Math.Max(a.Bottom, b.Bottom) - y);
    }

    /// 偶数 px へ丸める（負は 0）。
    static int Px(double v)
        => Math.Max(0, (int)Math.Round(v / 2d) * 2);
}
