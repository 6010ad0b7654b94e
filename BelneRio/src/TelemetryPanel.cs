/*
 * Paints a scaled telemetry card with a header of status and aircraft name, one 23-unit row per
 * visible channel, and a footer naming the data source. Callers set the public properties; because
 * they are plain auto-properties, nothing repaints or resizes until Invalidate or RefreshSize
 * runs. OnPaint lays everything out in 96-DPI units under one scale transform. Directional
 * channels get a rotated arrow, flaps get a segmented selector when the position count is known,
 * and other channels get a colored rail from GaugeScales.
 */
namespace BelneRio;

sealed class TelemetryPanel : Control {
  public AircraftMetadata? Metadata { get; set; }
  public bool Preview { get; set; }
  public Palette Palette { get; set; } = Palette.Night;
  /// <summary>
  /// The number of flap positions; below 2 the flaps row shows plain text instead of segments.
  /// </summary>
  public double FlapCount { get; set; }
  public FeederPreferences Preferences { get; set; } = new();
  /// <summary>
  /// Keyed by channel id; the wind row also reads wind_direction, and a missing entry paints as
  /// N/A.
  /// </summary>
  public Dictionary<string, Reading> Readings { get; set; } = new();
  public string Aircraft { get; set; } = "Your glider";
  public string State { get; set; } = "WAITING FOR SIMULATOR";

  public TelemetryPanel() {
    DoubleBuffered = true;
    ResizeRedraw = true;
    AccessibleName = "Glider telemetry capture panel";
    AccessibleRole = AccessibleRole.Graphic;
  }

  private IEnumerable<string> VisibleChannels => PanelPresentation.Rows(Preferences.PanelChannels, Metadata?.HasFlaps);
  /// <summary>
  /// Combines the user percentage with the monitor DPI: 150 at 144 DPI gives 1.5 × 1.5 = 2.25.
  /// The DPI is read from a Graphics of this control, which Mono offers where DeviceDpi is missing.
  /// </summary>
  private float ContentScale { get { using var graphics = CreateGraphics(); return Preferences.PanelScale / 100f * graphics.DpiX / 96f; } }

  /// <summary>
  /// Height is 72 units of header and footer plus 23 per row, with at least one row so the
  /// empty-selection hint fits: five channels at scale 1 give 280 × 187.
  /// </summary>
  public Size ContentSize => new(
    (int)Math.Ceiling(280 * ContentScale),
    (int)Math.Ceiling((72 + Math.Max(1, VisibleChannels.Count()) * 23) * ContentScale));

  // The panel's contribution to the minimum window width at the current scale.
  public int MinimumContentWidth => (int)Math.Ceiling(240 * ContentScale);

  public void RefreshSize() => Size = ContentSize;

  protected override void OnPaint(PaintEventArgs e) {
    base.OnPaint(e);
    var graphics = e.Graphics;
    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
    graphics.Clear(Palette.Background);
    float contentScale = ContentScale;
    // All geometry below is laid out in 96 DPI pixels and scaled at once;
    // font point sizes likewise grow with it.
    graphics.ScaleTransform(contentScale, contentScale);
    // Dividing by the scale turns device pixels back into layout units: 630 pixels wide at scale
    // 2.25 leaves 280.
    float unscaledHeight = Height / contentScale, unscaledWidth = Width / contentScale;
    float right = unscaledWidth - 10;
    // Shrinking by one keeps the outline's right and bottom edges inside the control.
    using var border = RoundedShape.Create(new(0, 0, (int)unscaledWidth - 1, (int)unscaledHeight - 1), 8);
    using var sidebarBrush = new SolidBrush(Palette.Sidebar);
    using var linePen = new Pen(Palette.Line);
    graphics.FillPath(sidebarBrush, border);
    graphics.DrawPath(linePen, border);
    using var title = new Font("Segoe UI", 10, FontStyle.Bold);
    using var small = new Font("Segoe UI", 8); using var value = new Font("Segoe UI", 9, FontStyle.Bold);
    using var status = new Font("Segoe UI", 7, FontStyle.Bold);
    DrawText(graphics, "MIRINOR", status, Palette.Accent, new(10, 5, 32, 15));
    DrawText(graphics, Preview ? "PREVIEW • PANEL ONLY" : State, status, Preview ? Palette.Focus : Palette.Muted, new(45, 5, right - 45, 15), true);
    DrawText(graphics, PanelPresentation.AircraftName(Aircraft, Metadata?.DisplayName), title, Palette.Text, new(10, 20, right - 10, 23));
    graphics.DrawLine(linePen, 10, 47, right, 47);
    float y = 51;
    foreach (string channel in VisibleChannels) {
      // A channel without a reading still gets a row, showing N/A with no value for the gauge.
      Readings.TryGetValue(channel, out var reading); reading ??= new(null, "N/A", "");
      DrawText(graphics, PanelPresentation.Label(channel), small, Palette.Muted, new(10, y, 52, 23));
      var rail = new RectangleF(66, y + 3, right - 66, 17);
      if (channel is "wind" or "heading" or "track") {
        string text = channel == "wind" ? PanelPresentation.Wind(Readings) : (reading.Value == null ? "N/A" : reading.Text + "°");
        double? angle = channel == "wind" ? Readings.GetValueOrDefault("wind_direction")?.Value : reading.Value;
        float numberWidth = graphics.MeasureString(text, value).Width;
        // The number is right-aligned, and the arrow sits 10 units left of where the number
        // starts, but never left of 86, so long text cannot push it into the label column.
        float arrowX = Math.Max(86, right - 2 - numberWidth);
        if (PanelPresentation.ArrowBearing(channel, angle) is { } bearing) {
          // The arrow is drawn pointing up around the origin, so translating to its midpoint and
          // rotating by the bearing turns it in place; Save and Restore keep the rotation out of
          // later rows.
          var oldTransform = graphics.Save(); graphics.TranslateTransform(arrowX - 10, y + 11.5f); graphics.RotateTransform((float)bearing);
          using var arrow = new Pen(Color.FromArgb(125, 211, 252), 1.8f); graphics.DrawLine(arrow, 0, 7, 0, -7); graphics.DrawLine(arrow, 0, -7, -4, -2); graphics.DrawLine(arrow, 0, -7, 4, -2);
          graphics.Restore(oldTransform);
        }
        DrawText(graphics, text, value, Palette.Text, new(arrowX, y, right - 2 - arrowX, 23), right: true);
      } else {
        GaugeScale? scale = GaugeScales.Calculate(channel, reading.Value, Preferences, Metadata);
        if (scale is not null) PaintRail(graphics, rail, channel, scale);
        // Segments appear only for a reading from 0 to FlapCount − 1, which becomes a one-based
        // position: reading 2 of 4 highlights position 3. Otherwise the text is drawn, in white
        // over a warning rail.
        if (channel == "flaps" && FlapCount >= 2 && reading.Value is { } flap and >= 0 && flap < FlapCount) {
          PaintFlaps(graphics, rail, (int)reading.Value.Value + 1, (int)FlapCount, status);
        } else DrawText(graphics, reading.Display, value, scale?.Warning == true ? Color.White : Palette.Text, new(66, y, right - 68, 23), right: true);
      }
      y += 23;
    }
    // An empty selection shows a hint instead of rows.
    if (!VisibleChannels.Any()) DrawText(graphics, "Choose values in Settings", small, Palette.Muted, new(10, y, right - 10, 23));
    DrawText(graphics, Preview ? "MIRINOR / SAMPLE DATA" : Metadata is null ? "Aircraft limits unavailable" : "MIRINOR / LIVE TELEMETRY", status, Palette.Muted, new(10, unscaledHeight - 19, right - 10, 15), center: false);
  }
  // Vertical speed and netto diverge from the rail's center; the pointer is
  // white with a black halo.
  private void PaintRail(Graphics g, RectangleF rail, string id, GaugeScale scale) {
    using var back = new SolidBrush(Palette.Dark ? Color.FromArgb(4, 10, 18) : Color.FromArgb(223, 233, 240));
    using var outline = new Pen(Palette.Line);
    g.FillRectangle(back, rail);
    // Position is a fraction of the rail width: 0.25 on a 200-wide rail starting at 66 puts the
    // pointer at 116. Only the marker below is clamped to the rail.
    float pointer = rail.Left + rail.Width * (float)scale.Position;
    var safe = Color.FromArgb(42, 169, 101); var caution = Color.FromArgb(232, 161, 36); var danger = Color.FromArgb(216, 58, 58);
    // Fills run from the center toward the pointer, red when below the center and green when
    // above.
    if (id is "vspeed" or "netto") {
      float center = rail.Left + rail.Width / 2;
      if (Math.Abs(pointer - center) > 0.01) {
        var active = pointer < center ? danger : safe;
        // The gradient spans the whole rail, so the color is strongest at the outer edge and fades
        // toward the center; only the slice between center and pointer is painted.
        using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(new PointF(rail.Left, 0), new PointF(rail.Right, 0),
          pointer < center ? active : Color.Transparent, pointer < center ? Color.Transparent : active);
        g.FillRectangle(brush, Math.Min(center, pointer), rail.Top, Math.Abs(pointer - center), rail.Height);
      }
      g.DrawLine(outline, center, rail.Top, center, rail.Bottom);
    } else {
      // These channels, and tas once it warns, get one solid fill up to the pointer, blue normally
      // and red on warning.
      if (id is "weight" or "ias" or "speed" || (id == "tas" && scale.Warning)) {
        using var solid = new SolidBrush(scale.Warning ? danger : Color.FromArgb(37, 139, 210));
        g.FillRectangle(solid, rail.Left, rail.Top, pointer - rail.Left, rail.Height);
      } else {
        // Bands are filled only up to the pointer. For tas, green runs to 9/11, amber to 10/11 and
        // red beyond; other channels run red to √0.1 ≈ 0.316, amber to 0.5 and green beyond. A
        // pointer at 0.4 shows red, then amber to 0.4.
        double[] stops = id == "tas" ? new[] { 0d, 9d / 11, 10d / 11, 1d } : new[] { 0d, Math.Sqrt(.1), .5, 1d };
        var colors = id == "tas" ? new[] { safe, caution, danger } : new[] { danger, caution, safe };
        for (int index = 0; index < 3; index++) {
          float start = rail.Left + rail.Width * (float)stops[index];
          float end = Math.Min(pointer, rail.Left + rail.Width * (float)stops[index + 1]);
          if (end > start) using (var solid = new SolidBrush(colors[index])) g.FillRectangle(solid, start, rail.Top, end - start, rail.Height);
        }
      }
    }
    g.DrawRectangle(outline, rail.X, rail.Y, rail.Width, rail.Height);
    // Marks 1/1.1 = 10/11 of the rail, where the red band for tas begins.
    if (id == "tas") g.DrawLine(outline, rail.Left + rail.Width / 1.1f, rail.Top, rail.Left + rail.Width / 1.1f, rail.Bottom);
    // Weight shows only its fill, with no pointer or overflow arrows.
    if (id == "weight") return;
    float marker = Math.Clamp(pointer, rail.Left + 1, rail.Right - 1);
    using var black = new Pen(Color.Black, 4); using var white = new Pen(Color.White, 2);
    g.DrawLine(black, marker, rail.Top + 1, marker, rail.Bottom - 1); g.DrawLine(white, marker, rail.Top + 1, marker, rail.Bottom - 1);
    using var arrow = new SolidBrush(Palette.Text);
    // The triangles at either end flag values beyond the rail's range.
    if (scale.LowOverflow) g.FillPolygon(arrow, new[] { new PointF(rail.Left, rail.Top + rail.Height / 2), new PointF(rail.Left + 5, rail.Top + 2), new PointF(rail.Left + 5, rail.Bottom - 2) });
    if (scale.HighOverflow) g.FillPolygon(arrow, new[] { new PointF(rail.Right, rail.Top + rail.Height / 2), new PointF(rail.Right - 5, rail.Top + 2), new PointF(rail.Right - 5, rail.Bottom - 2) });
  }
  private void PaintFlaps(Graphics g, RectangleF rail, int position, int count, Font font) {
    using var back = new SolidBrush(Palette.Panel); using var selected = new SolidBrush(Color.FromArgb(38, 117, 216)); using var pen = new Pen(Palette.Line);
    g.FillRectangle(back, rail);
    // Cells run from highest to lowest, left to right: with 4 positions the cells read 4, 3, 2, 1,
    // and position 3 lights the second. Labels come from metadata when present, otherwise the
    // number.
    if (count <= 12) {
      float width = rail.Width / count;
      for (int index = 0; index < count; index++) {
        int displayedFlap = count - index;
        var cell = new RectangleF(rail.Left + index * width, rail.Top, width, rail.Height);
        if (displayedFlap == position) g.FillRectangle(selected, cell);
        g.DrawRectangle(pen, cell.X, cell.Y, cell.Width, cell.Height);
        string label = Metadata?.FlapLabels?.GetValueOrDefault(displayedFlap) ?? displayedFlap.ToString();
        DrawText(g, label, font, displayedFlap == position ? Color.White : Palette.Muted, cell, center: true);
      }
    } else {
      // The highest position sits leftmost; lower positions move to the right.
      float width = rail.Width / 12;
      // The block slides across the free width: position = count lands leftmost and 1 lands
      // rightmost; 11 of 21 gives 10/20 and sits mid-rail.
      float start = rail.Left + ((float)(count - position) / (count - 1) * (rail.Width - width));
      g.FillRectangle(selected, start, rail.Top, width, rail.Height);
      DrawText(g, (Metadata?.FlapLabels?.GetValueOrDefault(position) ?? position.ToString()) + $" · {position}/{count}", font, Palette.Text, rail, right: true);
    }
    g.DrawRectangle(pen, rail.X, rail.Y, rail.Width, rail.Height);
  }
  /// <summary>
  /// Center takes precedence over right alignment; text stays on one line, vertically centered, and
  /// is cut with an ellipsis when it overflows.
  /// </summary>
  private static void DrawText(Graphics g, string text, Font font, Color color, RectangleF rectangle, bool right = false, bool center = false) {
    using var brush = new SolidBrush(color);
    using var format = new StringFormat { Alignment = center ? StringAlignment.Center : right ? StringAlignment.Far : StringAlignment.Near,
      LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
    g.DrawString(text, font, brush, rectangle, format);
  }
}
