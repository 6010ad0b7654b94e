using System.Text.Json;

namespace BelneRio;

/// <summary>
/// Edits a copy of the preferences, with a preview panel of a fixed sample under the copy. The
/// caller takes Preferences when the dialog closes with OK.
/// </summary>
sealed class SettingsForm : Form {
  static readonly FlightData Sample = new() {
    Altitude = 1250, Agl = 650, GroundAltitude = 600, Heading = 245, Track = 240, GroundSpeed = 31, Tas = 33, Ias = 31,
    VerticalSpeed = 1.4, WindX = 3, WindY = 0.6, WindZ = -4, Weight = 480, FlapIndex = 2, FlapCount = 5,
    Temperature = 14, Pressure = 1003, Wingspan = 18, SimRate = 1
  };
  readonly TelemetryPanel preview = new() { Preview = true };
  readonly ToolTip tip = new();
  readonly Button ok = new() { Text = "OK", DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat };
  readonly Button cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat };

  public FeederPreferences Preferences { get; }

  public SettingsForm(FeederPreferences preferences, Palette palette) {
    Preferences = JsonSerializer.Deserialize<FeederPreferences>(JsonSerializer.Serialize(preferences))!;
    Text = "Settings";
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = MinimizeBox = false;
    StartPosition = FormStartPosition.CenterParent;
    BackColor = palette.Background;
    ForeColor = palette.Text;
    preview.Palette = palette;
    preview.Preferences = Preferences;
    preview.FlapCount = Sample.FlapCount;

    int y = 12;
    foreach (var (property, allowed) in FeederPreferences.Units) {
      // The combo box takes the property's name, as Normalize does.
      var info = typeof(FeederPreferences).GetProperty(property)!;
      var units = new ComboBox { Name = property, DropDownStyle = ComboBoxStyle.DropDownList };
      units.Items.AddRange(allowed);
      units.SelectedItem = info.GetValue(Preferences);
      units.SelectedIndexChanged += (_, _) => { info.SetValue(Preferences, units.SelectedItem); Redraw(); };
      AddRow(property, units, ref y);
    }
    var scale = new ComboBox { Name = "PanelScale", DropDownStyle = ComboBoxStyle.DropDownList };
    for (int percent = 75; percent <= 175; percent += 25) scale.Items.Add(percent);
    scale.SelectedItem = Preferences.PanelScale;
    scale.SelectedIndexChanged += (_, _) => { Preferences.PanelScale = (int)scale.SelectedItem!; Redraw(); };
    AddRow("Panel scale %", scale, ref y);
    var includeUnits = new CheckBox { Name = "IncludeUnits", Text = "Units in text files", Checked = Preferences.IncludeUnits, Bounds = new(12, y, 200, 24) };
    includeUnits.CheckedChanged += (_, _) => Preferences.IncludeUnits = includeUnits.Checked;
    var minimized = new CheckBox { Name = "StartMainMinimized", Text = "Start minimized", Checked = Preferences.StartMainMinimized, Bounds = new(12, y + 28, 200, 24) };
    minimized.CheckedChanged += (_, _) => Preferences.StartMainMinimized = minimized.Checked;
    Controls.AddRange(new Control[] { includeUnits, minimized, preview, ok, cancel });
    AddChannels("TextChannels", "Text files", 224, () => Preferences.TextChannels, ids => Preferences.TextChannels = ids);
    AddChannels("PanelChannels", "Panel rows", 406, () => Preferences.PanelChannels, ids => Preferences.PanelChannels = ids);
    ok.BackColor = cancel.BackColor = palette.Button;
    AcceptButton = ok;
    CancelButton = cancel;
    preview.Location = new(588, 12);
    Redraw();
  }

  void AddRow(string label, ComboBox input, ref int y) {
    input.SetBounds(112, y, 100, 24);
    input.ForeColor = SystemColors.WindowText;
    input.BackColor = SystemColors.Window;
    Controls.Add(new Label { Text = label, Bounds = new(12, y, 100, 24), TextAlign = ContentAlignment.MiddleLeft });
    Controls.Add(input);
    y += 30;
  }

  /// <summary>
  /// A checked list over all channels. Newly checked ones go to the end of the list, so the saved
  /// order of the others stays.
  /// </summary>
  void AddChannels(string name, string title, int x, Func<string[]> get, Action<string[]> set) {
    var list = new CheckedListBox { Name = name, CheckOnClick = true, Bounds = new(x, 36, 170, 300), BackColor = BackColor };
    foreach (var channel in Channels.All) list.Items.Add(channel.Name, get().Contains(channel.Id));
    list.ItemCheck += (_, e) => {
      var id = Channels.All[e.Index].Id;
      var others = get().Where(other => other != id);
      set((e.NewValue == CheckState.Checked ? others.Append(id) : others).ToArray());
      Redraw();
    };
    int shown = -1;
    list.MouseMove += (_, e) => {
      int index = list.IndexFromPoint(e.Location);
      if (index == shown) return;
      shown = index;
      tip.SetToolTip(list, index >= 0 ? Channels.All[index].Description : "");
    };
    Controls.Add(new Label { Text = title, Bounds = new(x, 12, 170, 20) });
    Controls.Add(list);
  }

  void Redraw() {
    preview.Readings = Readings.Create(Sample, Preferences);
    preview.RefreshSize();
    preview.Invalidate();
    // The dialog grows and shrinks with the preview.
    int bottom = Math.Max(336, preview.Bottom);
    cancel.SetBounds(preview.Right - 88, bottom + 12, 88, 28);
    ok.SetBounds(cancel.Left - 96, bottom + 12, 88, 28);
    ClientSize = new(preview.Right + 12, cancel.Bottom + 12);
  }

  protected override void Dispose(bool disposing) {
    if (disposing) tip.Dispose();
    base.Dispose(disposing);
  }
}
