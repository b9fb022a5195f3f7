/*
 * Builds an editable WPF view of a scales configuration inside MainWindow's ConfigEditorContent
 * panel, with every control bound two-way to a working copy held in WorkConfig. Fill copies the
 * config, saves the window's Grid resources as XAML strings, and then builds one block per line,
 * each with an odd and an even device block. LoadChannelData and the format combo-box handler
 * build sensor rows from those saved strings, so Fill must have run first. Deleting a line removes
 * it from WorkConfig, renumbers the remaining lines and calls Fill again. FindElementByName walks
 * the visual tree to find the named parts inside each template copy.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Markup;

using System.Xml;
using static Calibrator.ScalesConfigLoader;

namespace Calibrator
{
    public static class ConfigPage
    {
        /// <summary>
        /// Fill replaces this with a copy of its argument, so the bindings write into the copy and
        /// not into the object the caller passed.
        /// </summary>
        public static ScalesConfig WorkConfig = new();

        /// <summary>
        /// These hold the resource templates as XAML text, and stay null until Fill reaches the
        /// point where it saves them. LoadChannelData reads SensorSettingsTemplateXaml, so it
        /// depends on an earlier Fill.
        /// </summary>
        public static string LineSettingsTemplateXaml  = null;
        public static string DeviceSettingsTemplateXaml = null;
        public static string FastDeviceSettingsTemplateXaml = null;
        public static string SideHeaderTemplateRightXaml = null;
        public static string SideHeaderTemplateLeftXaml = null;
        public static string SensorSettingsTemplateXaml = null;

        public static void Fill(ScalesConfig conf)
        {
            if(conf == null) return;

            // onDelLineClick passes WorkConfig itself back in, so the working config is copied
            // again and every rebuilt control binds to that fresh copy.
            WorkConfig = ScalesConfigLoader.Copy(conf);

            StackPanel ConfigEditorContent = null;
            Grid lineTemplate = null;
            Grid deviceTemplate = null;
            Grid sideRightTemplate = null;
            Grid sideLeftTemplate = null;
            Grid sensorTemplate = null;
            // Only the first open MainWindow is used. If there is none, ConfigEditorContent stays
            // null and Fill logs a message and returns before anything is cleared.
            foreach (System.Windows.Window win in Application.Current.Windows)
                if (win.GetType() == typeof(MainWindow))
                {
                    ConfigEditorContent = (win as MainWindow).ConfigEditorContent;
                    lineTemplate = (Grid)(win as MainWindow).FindResource("LineSettingsTemplate");
                    deviceTemplate = (Grid)(win as MainWindow).FindResource("DeviceSettingsTemplate");
                    sideRightTemplate = (Grid)(win as MainWindow).FindResource("SideHeaderTemplateRight");
                    sideLeftTemplate = (Grid)(win as MainWindow).FindResource("SideHeaderTemplateLeft");
                    sensorTemplate = (Grid)(win as MainWindow).FindResource("SensorSettingsTemplate");
                    break;
                }

            if (ConfigEditorContent == null)
            {
                Log.Show("ConfigEditorContent not found in XAML");
                return;
            }

            if (lineTemplate == null)
            {
                Log.Show("LineSettingsTemplate not found in resources");
                return;
            }
            // Each template is turned into a string so that XamlReader.Load can make a separate
            // element tree for every line, device and sensor. A single resource Grid instance can
            // have only one parent, so it cannot be placed more than once.
            LineSettingsTemplateXaml = XamlWriter.Save(lineTemplate);
            DeviceSettingsTemplateXaml = XamlWriter.Save(deviceTemplate);
            SideHeaderTemplateRightXaml = XamlWriter.Save(sideRightTemplate);
            SideHeaderTemplateLeftXaml = XamlWriter.Save(sideLeftTemplate);
            SensorSettingsTemplateXaml = XamlWriter.Save(sensorTemplate);
            // The panel is emptied before rebuilding, so repeated calls to Fill (for example after
            // a delete) replace the blocks instead of adding duplicates.
            ConfigEditorContent.Children.Clear();

            for (int line_i = 0; line_i < WorkConfig.lines.Count; line_i++)
            {
                LineConfig line = WorkConfig.lines[line_i];
                // The list index is shown unless the line's id is positive. For example, the line
                // at index 2 with id 0 shows "2", and with id 5 it shows "5".
                int print_line_id = line_i;
                if(line.id>0) print_line_id = line.id;
                Grid lineItem = (Grid)XamlReader.Load(XmlReader.Create(new StringReader(LineSettingsTemplateXaml)));

                Grid LineHeaderGrid = FindElementByName<Grid>(lineItem, "LineHeaderGrid");
                if(LineHeaderGrid != null)
                    {
                        TextBlock LineName = FindElementByName<TextBlock>(LineHeaderGrid, "LineName");
                        if(LineName != null) LineName.Text = LineName.Text.Replace("{line_id}", print_line_id.ToString());
                        CheckBox LineEnabled = FindElementByName<CheckBox>(LineHeaderGrid, "LineEnabled");
                        if (LineEnabled != null) BindConfToField(LineEnabled, "enabled", WorkConfig.lines[line_i], ToggleButton.IsCheckedProperty);
                        Button DelLine = FindElementByName<Button>(LineHeaderGrid, "DelLine");
                        if(DelLine != null)
                        { 
                            DelLine.Click += onDelLineClick;
                            // The button stores the line's list index, which onDelLineClick reads
                            // back to know which entry to remove.
                            DelLine.Tag = line_i;
                        }
                    }

                ConfigEditorContent.Children.Add(lineItem);

                // Index 0 is the odd side and index 1 is the even side. These indexes match the
                // template panel names DeviceGrid0 and DeviceGrid1 and the side label chosen
                // below.
                DeviceConfig[] devices_data = { line.devices.odd, line.devices.even };
                for (int device_i = 0; device_i < devices_data.Length; device_i++)
                {
                    StackPanel DeviceGrid = FindElementByName<StackPanel>(lineItem, "DeviceGrid" + device_i.ToString());

                    if(DeviceGrid!=null)
                    {

                    // If the format string matches neither known name and is not null, this stays
                    // 0 and the device is treated as normal. A null format gives -1, which skips
                    // building the sensor rows.
                    int dataformat_num = 0;
                    DeviceGrid.Children.Clear();

                    Grid deviceItem = (Grid)XamlReader.Load(XmlReader.Create(new StringReader(DeviceSettingsTemplateXaml)));
                    DeviceGrid.Children.Add(deviceItem);

                        if(devices_data[device_i].dataformat == DATAFORMATS.normal.ToString())
                        {
                            dataformat_num = (int)DATAFORMATS.normal;
                        }
                        else if (devices_data[device_i].dataformat == DATAFORMATS.fast_1ch.ToString())
                        {
                            dataformat_num = (int)DATAFORMATS.fast_1ch;
                        }
                        else if (devices_data[device_i].dataformat == null)
                        {
                            dataformat_num = -1;
                        }

                    TextBlock SideId = FindElementByName<TextBlock>(DeviceGrid, "SideId");

                        // Index 0 gets the odd-side label text and index 1 gets the even-side
                        // label text, placed into the template's {side} placeholder.
                        if (SideId != null) SideId.Text = SideId.Text.Replace("{side}", device_i % 2 == 0 ? "Нечетная" : "Четная");

                        StackPanel SideHeaderLeft = FindElementByName<StackPanel>(DeviceGrid, "SideHeaderLeft");
                        if (SideHeaderLeft != null)
                        {
                            SideHeaderLeft.Children.Clear();

                            Grid SideHeaderLeftItem = (Grid)XamlReader.Load(XmlReader.Create(new StringReader(SideHeaderTemplateLeftXaml)));
                            SideHeaderLeft.Children.Add(SideHeaderLeftItem);
                            CheckBox DeviceEnabled = FindElementByName<CheckBox>(SideHeaderLeftItem, "DeviceEnabled");
                            if (DeviceEnabled != null) BindConfToField(DeviceEnabled, "enabled", devices_data[device_i], ToggleButton.IsCheckedProperty);
                            TextBox DeviceFrequency = FindElementByName<TextBox>(SideHeaderLeftItem, "DeviceFrequency");
                            if (DeviceFrequency != null) BindConfToField(DeviceFrequency, "frequency", devices_data[device_i], TextBox.TextProperty);
                            ComboBox DeviceFormat = FindElementByName<ComboBox>(SideHeaderLeftItem, "DeviceFormat");
                            if (DeviceFormat != null)
                            {
                                // The format string is bound to SelectedIndex through the
                                // converter. The device config goes into Tag so the change handler
                                // knows which device to rebuild sensor rows for.
                                BindConfToField(DeviceFormat, "dataformat", devices_data[device_i], System.Windows.Controls.Primitives.Selector.SelectedIndexProperty, new DeviceFormatToComboBoxConverter());
                                DeviceFormat.Tag = devices_data[device_i];
                                DeviceFormat.SelectionChanged += OnDeviceFormatComboBoxChanged;
                            }
                        }

                        StackPanel SideHeaderRight = FindElementByName<StackPanel>(DeviceGrid, "SideHeaderRight");

                        if (SideHeaderRight != null)
                        {
                            SideHeaderRight.Children.Clear();

                            Grid SideHeaderRightItem = (Grid)XamlReader.Load(XmlReader.Create(new StringReader(SideHeaderTemplateRightXaml)));
                            SideHeaderRight.Children.Add(SideHeaderRightItem);
                            TextBox DeviceUID = FindElementByName<TextBox>(SideHeaderRightItem, "DeviceUID");
                            if (DeviceUID != null) BindConfToField(DeviceUID, "uid", devices_data[device_i], TextBox.TextProperty);

                            TextBox DeviceIP = FindElementByName<TextBox>(SideHeaderRightItem, "DeviceIP");
                            if (DeviceIP != null) BindConfToField(DeviceIP, "host", devices_data[device_i], TextBox.TextProperty);
                            TextBox DevicePort = FindElementByName<TextBox>(SideHeaderRightItem, "DevicePort");
                            if (DevicePort != null) BindConfToField(DevicePort, "port", devices_data[device_i], TextBox.TextProperty);
                        }      

                        // Sensor rows are built here only for a recognised or defaulted format. A
                        // device whose format is null gets them only after the user picks a
                        // format.
                        if (dataformat_num >= 0) LoadChannelData(devices_data[device_i], DeviceGrid, dataformat_num);
                    }
                }
            }
        }
        /// <summary>
        /// Converts between the dataformat string and the combo-box index: the normal name gives 0,
        /// fast_1ch gives 1, and anything else, including null, gives null. ConvertBack does the
        /// reverse: 0 and 1 map to the names, and any other index (such as -1 for no selection)
        /// gives null.
        /// </summary>
        public class DeviceFormatToComboBoxConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                string val_name_0 = DATAFORMATS.normal.ToString();
                string val_name_1 = DATAFORMATS.fast_1ch.ToString();
                if (value != null)
                {
                    if (value.ToString() == val_name_0) return 0;
                    if (value.ToString() == val_name_1) return 1;
                }
                return null;
            }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                string val_name_0 = DATAFORMATS.normal.ToString();
                string val_name_1 = DATAFORMATS.fast_1ch.ToString();
                switch ((int)value)
                {
                    case (0):
                        return val_name_0;
                    case (1):
                        return val_name_1;
                    default:
                        return null;
                }
            }
        }
        /// <summary>
        /// Rebuilds a device's sensor rows when its format combo box changes. Any index other than
        /// fast_1ch's value, including -1, is handled like normal and shows all four channels.
        /// </summary>
        private static void OnDeviceFormatComboBoxChanged(object sender, RoutedEventArgs e)
        {
            int newformat = (sender as ComboBox).SelectedIndex;
            // Starts at the combo box and climbs through the side-header Grid, the SideHeaderLeft
            // StackPanel and two Grids, then takes the next parent, which should be the DeviceGrid
            // panel holding the SensorSetting slots. If the fourth ancestor is not a Grid, null is
            // passed as the parent.
            LoadChannelData((ScalesConfigLoader.DeviceConfig)(sender as ComboBox).Tag, ((((sender as ComboBox).Parent as Grid).Parent as StackPanel).Parent as Grid).Parent as Grid == null ? null : (((((sender as ComboBox).Parent as Grid).Parent as StackPanel).Parent as Grid).Parent as Grid).Parent, newformat);
        }

        private static void onDelLineClick(object sender, RoutedEventArgs e)
        {
            int remove_line_id = (int)(sender as Button).Tag;

            // Tags on the remaining buttons still hold the old indexes, so the full rebuild below
            // is what keeps them valid.
            WorkConfig.lines.RemoveAt(remove_line_id);
            int new_id = 0;
            // Ids are reset to match list positions. For example, removing index 1 from three
            // lines leaves ids 0 and 1.
            foreach (LineConfig line in WorkConfig.lines)
            {
                line.id = new_id;
                new_id++;
            }
            Fill(WorkConfig);
        }

        /// <summary>
        /// Creates a TwoWay binding whose path names a member of source, so user edits go straight
        /// into that config object. A null converter means values pass through unchanged.
        /// </summary>
        public static void BindConfToField(Control element, string path, object source, DependencyProperty dp, IValueConverter converter = null)
        {
            Binding b = new Binding(path);
            b.Mode = BindingMode.TwoWay;
            b.Source = source;
            b.Converter = converter;
            element.SetBinding(dp, b);
        }

        public static void LoadChannelData(DeviceConfig device, object parent, int dataformat_num)
        {
            // Pads the sensor list to four entries with disabled sensors whose channel equals
            // their index. For example, a device with 2 sensors gets channels 2 and 3 added.
            int sensor_count = 4;
            if (device.sensors.Count() < sensor_count)
                for (int channel_i = device.sensors.Count(); channel_i < sensor_count; channel_i++)
                    device.sensors.Add(new SensorConfig { channel = (ushort)channel_i, enabled = false });

            // After padding the count is at least four, so for fast_1ch this removes entries 1 to
            // 3 and keeps only sensor 0. Their settings are dropped from the config, so switching
            // back to normal re-pads with disabled defaults.
            if (dataformat_num == (int)DATAFORMATS.fast_1ch)
                if (device.sensors.Count() > 1)
                    device.sensors.RemoveRange(1, sensor_count - 1);

            // All four SensorSetting slots are cleared. In fast_1ch only slot 0 gets a row again,
            // so sensors[channel_i] is read only for entries that exist.
            for (int channel_i = 0; channel_i < sensor_count; channel_i++)
            {
                bool channel_enable = true;
                if (dataformat_num == (int)DATAFORMATS.fast_1ch)
                    if (channel_i > 0) channel_enable = false;

                StackPanel SensorSetting = FindElementByName<StackPanel>((StackPanel)parent, "SensorSetting" + channel_i.ToString());

                if (SensorSetting != null)
                {
                    SensorSetting.Children.Clear();
                    if (channel_enable)
                    {
                        Grid SensorSettingsItem = (Grid)XamlReader.Load(XmlReader.Create(new StringReader(SensorSettingsTemplateXaml)));
                        SensorSetting.Children.Add(SensorSettingsItem);
                        TextBlock SensorId = FindElementByName<TextBlock>(SensorSettingsItem, "SensorId");
                        // Puts the channel index (0 to 3) into the template's {channel}
                        // placeholder.
                        if (SensorId != null) SensorId.Text = SensorId.Text.Replace("{channel}", channel_i.ToString());
                        CheckBox SensorEnabled = FindElementByName<CheckBox>(SensorSettingsItem, "SensorEnabled");
                        if (SensorEnabled != null) BindConfToField(SensorEnabled, "enabled", device.sensors[channel_i], ToggleButton.IsCheckedProperty);
                        ComboBox SensorSide = FindElementByName<ComboBox>(SensorSettingsItem, "SensorSide");
                        // The sensor's side value is bound directly to the combo box's selected
                        // index, with no converter.
                        if (SensorSide != null) BindConfToField(SensorSide, "side", device.sensors[channel_i], System.Windows.Controls.Primitives.Selector.SelectedIndexProperty);
                        TextBox SensorCoeff = FindElementByName<TextBox>(SensorSettingsItem, "SensorCoeff");
                        if (SensorCoeff != null) BindConfToField(SensorCoeff, "coeff", device.sensors[channel_i], TextBox.TextProperty);
                        TextBox SensorVelCoeff = FindElementByName<TextBox>(SensorSettingsItem, "SensorVelCoeff");
                        if (SensorVelCoeff != null) BindConfToField(SensorVelCoeff, "vel_coeff", device.sensors[channel_i], TextBox.TextProperty);
                    }
                }
            }
        }

        public static void OnFormatDataChange(int value)
        {  }

        /// <summary>
        /// Searches depth-first in pre-order: each child is checked and then its whole subtree is
        /// searched before moving to the next sibling, and the first match is returned, or null if
        /// there is none. A match needs both type T and the exact Name. A same-named element of
        /// another type is passed over, but its descendants are still searched.
        /// </summary>
        public static T FindElementByName<T>(FrameworkElement element, string sChildName) where T : FrameworkElement
        {
            T childElement = null;
            var nChildCount = VisualTreeHelper.GetChildrenCount(element);
            for (int i = 0; i < nChildCount; i++)
            {
                FrameworkElement child = VisualTreeHelper.GetChild(element, i) as FrameworkElement;

                if (child == null)
                    continue;

                if (child is T && child.Name.Equals(sChildName))
                {
                    childElement = (T)child;
                    break;
                }

                childElement = FindElementByName<T>(child, sChildName);

                if (childElement != null)
                    break;
            }
            return childElement;
        }
    }
}
