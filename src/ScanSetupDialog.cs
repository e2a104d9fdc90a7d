/*
 * Builds a WPF dialog in code where the user picks a scanner and its settings, and on confirmation
 * packs them into a ScanProfile. The constructor fills the fixed choice lists and defaults and
 * lays out a two-column grid of labelled controls. It then loads devices through
 * WiaScanner.ListDevices and finally applies any initial profile. The refresh button re-queries
 * devices, and the scan button validates input before setting Profile and closing with
 * DialogResult true.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace WelsaTec.Scan
{
    internal sealed class ScanSetupDialog : Window
    {
        /// <summary>
        /// Stays null until the scan button passes validation, because it is assigned just before
        /// DialogResult is set to true.
        /// </summary>
        public ScanProfile Profile { get; private set; }
        private readonly ComboBox device = Combo(), source = Combo(), dpi = Combo(), color = Combo(), paperSize = Combo();
        private readonly CheckBox duplex = new CheckBox { FontSize = 16, MinHeight = 34 };
        private readonly TextBox maximumPages = new TextBox { FontSize = 16, MinHeight = 42, Margin = new Thickness(4,6,0,6) };
        private readonly TextBlock deviceStatus = new TextBlock { FontSize = 16, TextWrapping = TextWrapping.Wrap };

        public ScanSetupDialog(Window owner, ScanProfile initial = null)
        {
            Owner = owner; Title = L.T("scan_setup");
            // The size is capped at 680 by 620 but shrinks to the work area minus 32 pixels, so a
            // 600-pixel-wide work area gives a width of 568.
            Width = Math.Min(680, SystemParameters.WorkArea.Width - 32); Height = Math.Min(620, SystemParameters.WorkArea.Height - 32);
            MinWidth = 380; MinHeight = 340; WindowStartupLocation = WindowStartupLocation.CenterOwner; FontFamily = new FontFamily("Segoe UI"); FontSize = 16; Background = Brushes.White;
            source.Items.Add("Flatbed"); source.Items.Add("Feeder"); source.SelectedIndex = 0;
            // The items are boxed int values, which lets the scan handler cast SelectedItem
            // straight back to int.
            foreach (int value in new[] { 150, 200, 300, 400, 600, 1200 }) dpi.Items.Add(value); dpi.SelectedItem = 300;
            color.Items.Add("Color"); color.Items.Add("Grayscale"); color.Items.Add("BlackWhite"); color.SelectedIndex = 0;
            paperSize.Items.Add("A4"); paperSize.Items.Add("Letter"); paperSize.SelectedIndex = 0;
            duplex.Content = L.T("duplex"); maximumPages.Text = "200";
            var grid = new Grid { Margin = new Thickness(22) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) }); grid.ColumnDefinitions.Add(new ColumnDefinition());
            // Ten auto-height rows hold the seven labelled fields, the status text, the refresh
            // button and the action buttons.
            for (int i = 0; i < 10; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Add(grid, 0, L.T("scanner_device"), device); Add(grid, 1, L.T("scan_source"), source); Add(grid, 2, L.T("resolution"), dpi); Add(grid, 3, L.T("color_mode"), color); Add(grid, 4, L.T("page_size"), paperSize); Add(grid, 5, L.T("duplex"), duplex); Add(grid, 6, L.T("maximum_pages"), maximumPages);
            Grid.SetRow(deviceStatus, 7); Grid.SetColumnSpan(deviceStatus, 2); deviceStatus.Margin = new Thickness(0, 10, 0, 10); grid.Children.Add(deviceStatus);
            var refresh = Button(L.T("refresh"), false); refresh.Click += delegate { RefreshDevices(); }; Grid.SetRow(refresh, 8); grid.Children.Add(refresh);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var cancel = Button(L.T("cancel"), false); var ok = Button(L.T("scan"), true);
            cancel.Click += delegate { DialogResult = false; };
            ok.Click += delegate {
                if (device.SelectedItem == null) { deviceStatus.Text = L.T("device_unavailable"); return; }
                // Only whole numbers from 1 to 1000 are accepted, so "0", "1001" or "abc" keep the
                // dialog open, show the message and return focus to the box.
                int pages; if (!int.TryParse(maximumPages.Text, out pages) || pages < 1 || pages > 1000) { deviceStatus.Text = "Maximum pages must be between 1 and 1000."; maximumPages.Focus(); return; }
                // When an initial profile exists, its Name and OcrLanguage carry over, otherwise
                // the device name and L.Language are used. Source, color and paper size always
                // hold an item because the constructor selects index 0.
                Profile = new ScanProfile { Name = initial == null ? device.SelectedItem.ToString() : initial.Name, Device = device.SelectedItem.ToString(), Source = source.SelectedItem.ToString(), Dpi = (int)dpi.SelectedItem, ColorMode = color.SelectedItem.ToString(), PageSize = paperSize.SelectedItem.ToString(), Duplex = duplex.IsChecked == true, MaximumPages = pages, OcrLanguage = initial == null ? L.Language : initial.OcrLanguage };
                DialogResult = true;
            };
            actions.Children.Add(cancel); actions.Children.Add(ok); Grid.SetRow(actions, 9); Grid.SetColumnSpan(actions, 2); grid.Children.Add(actions);
            // RefreshDevices runs before ApplyInitial because it clears the device list. Applying
            // the profile afterwards means a saved device is re-added and selected rather than
            // wiped.
            Content = new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; RefreshDevices(); ApplyInitial(initial);
        }

        private void ApplyInitial(ScanProfile profile)
        {
            if (profile == null) return;
            // A saved device missing from the current list (compared ignoring case) is added, so
            // an edited profile still shows it when that scanner is not listed.
            if (!string.IsNullOrWhiteSpace(profile.Device) && !device.Items.Cast<object>().Any(x => string.Equals(x.ToString(), profile.Device, StringComparison.OrdinalIgnoreCase))) device.Items.Add(profile.Device);
            // A value that matches no item leaves that combo unchanged, so a saved Dpi of 250
            // keeps the default 300. MaximumPages is copied unchecked and validated only when the
            // scan button is pressed.
            Select(device, profile.Device); Select(source, profile.Source); Select(dpi, profile.Dpi); Select(color, profile.ColorMode); Select(paperSize, profile.PageSize); duplex.IsChecked = profile.Duplex; maximumPages.Text = profile.MaximumPages.ToString();
        }
        /// <summary>
        /// Matches by ToString text, ignoring case, and selects the first match. A null value
        /// matches only an item whose text is empty.
        /// </summary>
        private static void Select(ComboBox box, object value)
        { var item = box.Items.Cast<object>().FirstOrDefault(x => string.Equals(x.ToString(), value == null ? "" : value.ToString(), StringComparison.OrdinalIgnoreCase)); if (item != null) box.SelectedItem = item; }
        private void RefreshDevices()
        {
            // The previous selection text is saved before clearing so it can be reselected. This
            // match is exact and case-sensitive, unlike Select.
            var selected = device.SelectedItem == null ? null : device.SelectedItem.ToString(); device.Items.Clear();
            foreach (string item in WiaScanner.ListDevices()) device.Items.Add(item);
            // Falls back to the first device when the old one is gone. The status reads the count
            // followed by the translated label, for example "2 " plus that label.
            if (device.Items.Count > 0) { device.SelectedItem = device.Items.Cast<object>().FirstOrDefault(x => x.ToString() == selected) ?? device.Items[0]; deviceStatus.Text = device.Items.Count + " " + L.T("scanner_device"); }
            else deviceStatus.Text = L.T("device_unavailable");
        }
        private static ComboBox Combo() { return new ComboBox { FontSize = 16, MinHeight = 42, Margin = new Thickness(4, 6, 0, 6) }; }
        /// <summary>
        /// The primary button gets a filled teal background with white text. The button text is
        /// also set as its automation name.
        /// </summary>
        private static Button Button(string text, bool primary) { var b = new Button { Content = text, FontSize = 16, MinHeight = 46, MinWidth = 130, Margin = new Thickness(8, 6, 0, 6), Padding = new Thickness(15, 7, 15, 7), Background = primary ? new SolidColorBrush(Color.FromRgb(16, 125, 103)) : Brushes.White, Foreground = primary ? Brushes.White : Brushes.Black }; AutomationProperties.SetName(b, text); return b; }
        /// <summary>
        /// Places the label in column 0 and the control in column 1 of the same row. The label text
        /// becomes the control's automation name.
        /// </summary>
        private static void Add(Grid grid, int row, string label, Control control) { var lab = new TextBlock { Text = label, FontSize = 16, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap }; Grid.SetRow(lab, row); grid.Children.Add(lab); Grid.SetRow(control, row); Grid.SetColumn(control, 1); AutomationProperties.SetName(control, label); grid.Children.Add(control); }
    }
}
