/*
 * Runs the calibration window: it loads the scales config, sends a heartbeat to the master, and
 * plots live tenzo readings for one selected device. Data arrives by one of two paths, depending
 * on the capture mode. In direct mode a ScalesReceiver is opened per enabled device port and only
 * every tenth message is kept. In spy mode the window listens to commands relayed by
 * MasterInterface. Both paths hop to the UI thread and feed the single shared Plotter in pltr,
 * which the device combo box rebuilds on each selection. Saving or accepting the config restarts
 * the current mode so receivers follow new ports, and exitSystem, set on exit, stops the heartbeat
 * and drops late receiver messages.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using OxyPlot;
using OxyPlot.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Calibrator
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Name field of every heartbeat command sent to the master.
        /// </summary>
        const String SLAVE_NAME = "ScalesServiceUtil";

        /// <summary>
        /// Read once from the executing assembly; logged at startup and sent in each slave_status
        /// heartbeat.
        /// </summary>
        static Version version = Assembly.GetExecutingAssembly().GetName().Version;
        /// <summary>
        /// Set only in the exit handler; the heartbeat loop checks it on each pass, and receiver
        /// callbacks return early once it is true.
        /// </summary>
        private bool exitSystem = false;

        /// <summary>
        /// Holds the plotter for the device selected in DeviceList; it is null until a selection is
        /// made and replaced on every selection, so callers that may run earlier check it first.
        /// </summary>
        public Plotter pltr = null;
        /// <summary>
        /// Last mode chosen by the radio buttons; the config save and accept buttons reuse it to
        /// restart capture.
        /// </summary>
        public CAPTUREMODES current_capture_mode;
        /// <summary>
        /// Receivers opened in direct mode; it is emptied whenever capture restarts, so old ports
        /// are released before new receivers are made.
        /// </summary>
        public List<ScalesReceiver> receivers = new List<ScalesReceiver>();

        public MainWindow()
        {
            InitializeComponent();
            // No data context; every binding later gets an explicit source in
            // CreatePlottersOnConfig.
            DataContext = null;
        }

        /// <summary>
        /// exitSystem is set first so the heartbeat loop ends and late receiver callbacks are
        /// dropped; then the master is ended and each receiver is unhooked before its End.
        /// </summary>
        private void Application_ApplicationExit(object sender, EventArgs e)
        {
            exitSystem = true;
            MasterInterface.End();

            foreach (var r in receivers)
            {
                r.onParseComplete -= receiver_parseComplete;
                r.End();
            }

            pltr?.End();
            Log.Show("Good bye!");
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            // The splash stays up for the whole startup sequence and is closed only after the
            // heartbeat thread starts.
            Splash splash = new Splash();
            splash.Show();
            // Hooked before anything is started, so master, receivers and plotter are all ended on
            // exit.
            Application.Current.Exit += new ExitEventHandler(Application_ApplicationExit);

            {
                Log.logfile = "./calibrator.log";

                Log.Show("Starting Calibrator v. " + version.ToString());


                Log.Show("Init DB");
                // The handler is attached before Init, so any message raised during Init is shown
                // in a message box.
                DB.onLog += DB_onLog;
                DB.Init("localhost", 3396, "root", "", "train");
            }

            // scales config: 
            Log.Show("Init ScalesConfigLoader");
            ScalesConfigLoader.Filename = "..\\configs\\scales.json.conf";
            // Subscribed before Load so that a notification raised from this Load call is not
            // missed.
            ScalesConfigLoader.onLoad += config_onLoad;

            if (!ScalesConfigLoader.Load())
            {
                Log.Show("Scales config file not found or has erroneous format!");
                // On failure the path is cleared rather than kept, unlike btnOpenConf_Click, which
                // restores the previous one.
                ScalesConfigLoader.Filename = "";
            }
            else
            {
                Log.Show("Scales config file loaded from " + ScalesConfigLoader.Filename);
            }

            Diagnostic.mainWindow = this;
            Diagnostic.InitDiagnostics();

            Log.Show("Init MasterInterface");
            MasterInterface.Init();

            // Until exitSystem becomes true, once a second it sends a slave_status command with
            // name and version, then a slave_ui command whose single value is a JSON object
            // marking the calibrator as active.
            Thread heartbeat = new Thread(() =>
            {
                while (!exitSystem)
                {
                    MasterInterface.Send(new SlaveCommand()
                    {
                        cmd = "slave_status",
                        name = SLAVE_NAME,
                        id = 0,
                        version = version.ToString()
                    });


                    MasterInterface.Send(new SlaveCommand()
                    {
                        cmd = "slave_ui",
                        name = SLAVE_NAME,
                        id = 0,
                        values =
                        {
                            "{" + String.Format("\"cmd\":\"calibrator_status\",\"active\":1") + "}"
                        }
                    });

                    Thread.Sleep(1000);
                }
            });

            heartbeat.Start();
            splash.Close();
        }

        /// <summary>
        /// Handles both mode radio buttons by their Name; any other name changes nothing, and each
        /// check restarts capture in the chosen mode.
        /// </summary>
        private void Mode_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton b = (RadioButton)sender;
            Log.Show("Change mode to " + b.Name);

            if (b.Name == "spyMode")
            {
                current_capture_mode = CAPTUREMODES.spy;
                StartCapture(current_capture_mode);
            }
            else if (b.Name == "directMode")
            {
                current_capture_mode = CAPTUREMODES.direct;
                StartCapture(current_capture_mode);
            }
        }

        /// <summary>
        /// Both branches first end and drop every receiver and purge the plot, so switching modes
        /// never mixes data from two sources.
        /// </summary>
        private void StartCapture(CAPTUREMODES mode)
        {
            switch(mode)
            {
                case CAPTUREMODES.direct:
                    // занимают порт, нельзы запускать в spy mode
                    foreach (var r in receivers)
                    {
                        r.onParseComplete -= receiver_parseComplete;
                        r.End();
                    }
                    receivers.Clear();
                    MasterInterface.onCommand -= MasterInterface_onCommand; // don't read from updates, when we have own input
                    pltr?.PurgePlot();

                    // Receivers are rebuilt only when a config is loaded; with none, direct mode
                    // has no input at all.
                    if (ScalesConfigLoader.scalesConfig != null)
                    {
                        CreateReceivers(ScalesConfigLoader.scalesConfig);
                    }
                    break;
                case CAPTUREMODES.spy:
                    // читаем трафик проходящий через master
                    MasterInterface.onCommand -= MasterInterface_onCommand;

                    foreach (var r in receivers)
                    {
                        r.onParseComplete -= receiver_parseComplete;
                        r.End();
                    }
                    receivers.Clear();
                    pltr?.PurgePlot();

                    // Removing the handler just before adding it keeps exactly one subscription
                    // even when spy mode is started repeatedly, for example after each config
                    // accept.
                    MasterInterface.onCommand += MasterInterface_onCommand;
                    break;
                default: break;
            }
        }

        private void ClearPlot(object sender, RoutedEventArgs e)
        {
            pltr?.PurgePlot();
        }

        private void SavePlotAs(object sender, RoutedEventArgs e)
        {
            // Nothing to save before a device has been selected.
            if (pltr == null) return;

            var saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "png files (*.png)|*.png";
            saveFileDialog.FilterIndex = 2;
            saveFileDialog.RestoreDirectory = true;

            if (saveFileDialog.ShowDialog() == true)
            {
                // The current model is exported at 1920 by 1080 pixels, whatever the window size.
                var exporter = new PngExporter { Width = 1920, Height = 1080 };
                exporter.ExportToFile(pltr.MyModel, saveFileDialog.FileName);
            }
        }

        /// <summary>
        /// Opens one ScalesReceiver per device that is enabled and has a nonzero port, visiting
        /// each line's even device before its odd one; it returns quietly on a null config or null
        /// line list.
        /// </summary>
        public void CreateReceivers(ScalesConfigLoader.ScalesConfig config)
        {
            if ( config == null) return;
            if (config.lines == null) return;
            foreach (var line in config.lines)
            {
                ScalesConfigLoader.DeviceConfig[] devices = { line.devices.even, line.devices.odd };
                foreach (var device in devices)
                {
                    if (device.enabled)
                    {
                        if (device.port != 0)
                        {
                            // The second argument is true only when the device's dataformat text
                            // equals "normal", the name of DATAFORMATS.normal; "fast_1ch" or any
                            // other text gives false.
                            ScalesReceiver r = new ScalesReceiver(device.port, device.dataformat == DATAFORMATS.normal.ToString());

                            // Unhooked again in StartCapture and on exit before the receiver is
                            // ended.
                            r.onParseComplete += receiver_parseComplete;

                            receivers.Add(r);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs for each parsed receiver message and repacks the four tenzo values and temperature
        /// into a ScalesDebugData for the plotter.
        /// </summary>
        public void receiver_parseComplete(ushort id, ScalesReceiver.normalMsg msg, uint counter, uint lost)
        {
            int density = 10;
            if (exitSystem == true) return;

            // Thinning by density: counter 30 passes because 30 % 10 == 0, while counter 25 is
            // dropped, so one counter value in ten reaches the plot.
            if ((counter % density) != 0)
            {
                return;
            }

            ScalesDebugData data = new ScalesDebugData();

            data.density = density;
            data.counter = counter;
            data.id = id.ToString();
            data.uid = "";

            WeightData weight = new WeightData();

            float temp = ScalesReceiver.convertTemp(msg.Temp0);

            // Temperature is sent as tenths in an int, so 23.4 becomes 234; the cast truncates
            // toward zero, so 23.47 also gives 234.
            weight.temp = new int[] { (int)(temp * 10) };
            // Each tenzo channel becomes a one-element array, holding one sample per message.
            weight.w0 = new int[] { msg.Tenzo0 };
            weight.w1 = new int[] { msg.Tenzo1 };
            weight.w2 = new int[] { msg.Tenzo2 };
            weight.w3 = new int[] { msg.Tenzo3 };

            data.data = weight;

            // WPF controls may only be touched on the dispatcher thread, so plotting and
            // visibility changes are queued there; pltr is read inside the queued call, so a
            // plotter replaced in the meantime gets the point.
            Application.Current.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new ThreadStart(delegate ()
                {
                    if (pltr != null)
                    {
                        // With doCapture unchecked the point is dropped, but channel control
                        // visibility still updates.
                        if (doCapture.IsChecked == true)
                        {
                           pltr.PlotUpdate(data);
                        }

                        // A channel's checkbox and text are shown once the plotter has seen a
                        // nonzero value on that channel; nothing here hides them again.
                        if (Val0Ckb.Visibility == System.Windows.Visibility.Hidden && pltr.gotNonZero[0])
                        {
                                Val0Ckb.Visibility = System.Windows.Visibility.Visible;
                                Val0Txb.Visibility = System.Windows.Visibility.Visible;
                        }
                        if (Val1Ckb.Visibility == System.Windows.Visibility.Hidden && pltr.gotNonZero[1])
                        {
                                Val1Ckb.Visibility = System.Windows.Visibility.Visible;
                                Val1Txb.Visibility = System.Windows.Visibility.Visible;
                        }
                        if (Val2Ckb.Visibility == System.Windows.Visibility.Hidden && pltr.gotNonZero[2])
                        {
                                Val2Ckb.Visibility = System.Windows.Visibility.Visible;
                                Val2Txb.Visibility = System.Windows.Visibility.Visible;
                        }
                        if (Val3Ckb.Visibility == System.Windows.Visibility.Hidden && pltr.gotNonZero[3])
                        {
                                Val3Ckb.Visibility = System.Windows.Visibility.Visible;
                                Val3Txb.Visibility = System.Windows.Visibility.Visible;
                        }
                    }
                }));
        }

        /// <summary>
        /// Receives the loaded config or null; on success it fills the config page, the diagnostics
        /// status and the device list, and the device list then selects a device and so builds the
        /// plotter.
        /// </summary>
        public void config_onLoad(ScalesConfigLoader.ScalesConfig config)
        {
            if (config != null)
            {
                statusText.Text = "Конфиг загружен из " +  ScalesConfigLoader.Filename;
                ConfigPage.Fill(config);
                Diagnostic.InitDiagnosticStatus(config);

                FillComboBoxWithDevices(config);
            }
            else
            {
                statusText.Text = "Конфиг не был загружен из " + ScalesConfigLoader.Filename;
            }
        }

        /// <summary>
        /// Lists every device with a nonzero port, including disabled ones with a marker, odd
        /// before even on each line; each item is tagged with its DeviceConfig for
        /// DeviceList_SelectionChanged.
        /// </summary>
        private void FillComboBoxWithDevices(ScalesConfigLoader.ScalesConfig config)
        {
            // Clearing raises a selection change with no selected item, which
            // DeviceList_SelectionChanged skips.
            DeviceList.Items.Clear();

            int index = 0;
            foreach (var line in config.lines)
            {
                bool lineEnabled = line.enabled;
                int lineId = line.id;

                ScalesConfigLoader.DeviceConfig[] devices = { line.devices.odd, line.devices.even };
                foreach (var device in devices)
                {
                    bool deviceEnabled = device.enabled;
                    int deviceId = device.id;
                    int devicePort = device.port;

                    if (devicePort == 0) continue;

                    ComboBoxItem item = new ComboBoxItem()
                    {
                        Content = "Линия " + lineId.ToString() + (lineEnabled ? ": " : "<выкл.>: ") + "ГПУ " + deviceId.ToString() + (deviceEnabled ? ":" : "<выкл.>:") + " (порт " + devicePort.ToString() + ")",
                        Tag = device
                    };

                    DeviceList.Items.Add(item);
                    index++;

                }
            }

            // The last listed device is selected: with two lines and all ports set, four items are
            // added and index 3, the second line's even device, is chosen, which fires
            // SelectionChanged and builds the plotter.
            if (index > 0) DeviceList.SelectedIndex = index - 1;

        }


        /// <summary>
        /// Replaces the plotter with one for the device whose id is _id and shows only its plot
        /// view; the device is looked up through GetDeviceConfigById, and the config argument is
        /// only checked for null and for having lines.
        /// </summary>
        public void CreatePlottersOnConfig(ScalesConfigLoader.ScalesConfig config, int _id)
        {
            pltr?.PurgePlot();

            if (config == null) return;
            if (config.lines.Count == 0) return;

            ScalesConfigLoader.DeviceConfig device = ScalesConfigLoader.GetDeviceConfigById(_id);
            if ( device == null)
            {
                Log.Show("Device id " + _id.ToString() + " not found");
            }
            
            {
                // The new model goes to the Plotter first; the Axes[0] and Axes[1] set below must
                // exist on it by then, or indexing throws.
                PlotModel model = new PlotModel();
                pltr = new Plotter(device, model);

                PlotView plotView = new PlotView();
                plotView.Model = model;

                // The X axis spans the first 60 seconds; the Y axis covers raw ADC values from 0
                // to 15000.
                model.Axes[0].Title = "Время, сек.";
                model.Axes[0].Minimum = 0;
                model.Axes[0].Maximum = 60;

                model.Axes[1].Title = "АЦП";
                model.Axes[1].Minimum = 0;
                model.Axes[1].Maximum = 15000;


                // The previous device's plot view goes, so only one plot is shown.
                PlotGrid.Children.Clear();
                PlotGrid.Children.Add(plotView);

                // Each text block is bound one way to a property of the new plotter; setting a
                // binding replaces the one to the old plotter, so the text follows only the
                // current device.
                Binding b = new Binding("Temp");
                b.Mode = BindingMode.OneWay;
                b.Source = pltr;
                TempTxb.SetBinding(TextBlock.TextProperty, b);

                b = new Binding("Freq");
                b.Mode = BindingMode.OneWay;
                b.Source = pltr;
                FreqTxb.SetBinding(TextBlock.TextProperty, b);

                b = new Binding("Val0");
                b.Mode = BindingMode.OneWay;
                b.Source = pltr;
                Val0Txb.SetBinding(TextBlock.TextProperty, b);

                b = new Binding("Val1");
                b.Mode = BindingMode.OneWay;
                b.Source = pltr;
                Val1Txb.SetBinding(TextBlock.TextProperty, b);

                b = new Binding("Val2");
                b.Mode = BindingMode.OneWay;
                b.Source = pltr;
                Val2Txb.SetBinding(TextBlock.TextProperty, b);

                b = new Binding("Val3");
                b.Mode = BindingMode.OneWay;
                b.Source = pltr;
                Val3Txb.SetBinding(TextBlock.TextProperty, b);

                Log.Show("Create plotter");
            }
        }

        /// <summary>
        /// Receives commands only while spy mode is subscribed: scales_debug+service carries plot
        /// data in param, train_info is only logged, and other commands are ignored.
        /// </summary>
        private void MasterInterface_onCommand(SlaveCommand command, String host, int rport, int lport)
        {
            String cmd = command.cmd;

            if ( cmd == "scales_debug+service")
            {
                // Takes the same UI-thread path as receiver_parseComplete, but param is plotted as
                // received, with no thinning.
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new ThreadStart(delegate ()
                {
                    if (pltr != null)
                    {
                        if (doCapture.IsChecked == true)
                        {
                            pltr.PlotUpdate(command.param);
                        }

                        if (Val0Ckb.Visibility == System.Windows.Visibility.Hidden && pltr.gotNonZero[0])
                        {
                            Val0Ckb.Visibility = System.Windows.Visibility.Visible;
                            Val0Txb.Visibility = System.Windows.Visibility.Visible;
                        }
                        if (Val1Ckb.Visibility == System.Windows.Visibility.Hidden && pltr.gotNonZero[1])
                        {
                            Val1Ckb.Visibility = System.Windows.Visibility.Visible;
                            Val1Txb.Visibility = System.Windows.Visibility.Visible;
                        }
                        if (Val2Ckb.Visibility == System.Windows.Visibility.Hidden && pltr.gotNonZero[2])
                        {
                            Val2Ckb.Visibility = System.Windows.Visibility.Visible;
                            Val2Txb.Visibility = System.Windows.Visibility.Visible;
                        }
                        if (Val3Ckb.Visibility == System.Windows.Visibility.Hidden && pltr.gotNonZero[3])
                        {
                            Val3Ckb.Visibility = System.Windows.Visibility.Visible;
                            Val3Txb.Visibility = System.Windows.Visibility.Visible;
                        }
                    }
                }));

                return;
            }

            if (cmd == "train_info")
            {
                
                Log.Show("train_info: " + command.param);
                return;
            }
        }

        /// <summary>
        /// On a failed load the previous path is restored, so a bad pick leaves the earlier file
        /// name in place.
        /// </summary>
        private void btnOpenConf_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();

            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }

            String oldFilename = ScalesConfigLoader.Filename;
            ScalesConfigLoader.Filename = openFileDialog.FileName;

            if (!ScalesConfigLoader.Load())
            {
                Log.Show("Scales config file not found or has erroneous format!");
                ScalesConfigLoader.Filename = oldFilename;
            }
            else
            {
                Log.Show("Scales config file loaded from " + ScalesConfigLoader.Filename);
            }
        }

        /// <summary>
        /// Dispatches by button Name: select_train_button loads the carriages of a chosen train,
        /// and save_train_button calls SaveChanges.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;

            switch (button.Name)
            {
                case "select_train_button":
                    // Cleared before the dialog opens, so a dialog closed without a pick leaves no
                    // carriages from an earlier train.
                    carriages_list_view.ItemsSource = null;
                    selected_train_name.Text = "";

                    TrainSelectWindow trainSelectWindow = new TrainSelectWindow();
                    trainSelectWindow.ShowDialog();

                    // Null when the dialog closed without a pick.
                    TrainItem ti = trainSelectWindow.selectedTrainItem;

                    if (ti is not null)
                    {
                        selected_train_name.Text = ti.BeginTimestampString;

                        // Carriages are loaded by the train's begin timestamp, the same train
                        // shown in selected_train_name.
                        List<CarriageItem> lct = TrainActions.LoadTrainCarriages(ti.BeginTimestamp);

                        carriages_list_view.ItemsSource = lct;
                    }
                    break;
                
                
                case "save_train_button":
                    SaveChanges();
                    break;
            }
        }

        /// <summary>
        /// Requires a loaded carriage list, otherwise a message box reports it as empty; each row's
        /// NewWeight is then written to the log.
        /// </summary>
        private void SaveChanges()
        {
            if (carriages_list_view.ItemsSource == null)
            {
                MessageBox.Show("Пустой список");
                return;
            }

            foreach (var item in carriages_list_view.Items)
            {
                // The cast holds because ItemsSource is only ever set from a List<CarriageItem>.
                var typedItem = (CarriageItem)item;

                Log.Show(typedItem.NewWeight.ToString());

            }
        }

        /// <summary>
        /// Copies the edited config from the config page into the loader, writes and accepts it,
        /// then restarts the current capture so receivers use the new ports.
        /// </summary>
        private void btnSaveConf_Click(object sender, RoutedEventArgs e)
        {
            ScalesConfigLoader.scalesConfig = ConfigPage.WorkConfig;
            ScalesConfigLoader.Save();
            ScalesConfigLoader.Accept();
            // apply current capture setup
            StartCapture(current_capture_mode);
        }

        /// <summary>
        /// Same as saving but without writing the file: the edited config takes effect for capture
        /// at once.
        /// </summary>
        private void btnAcceptConf_Click(object sender, RoutedEventArgs e)
        {
            ScalesConfigLoader.scalesConfig = ConfigPage.WorkConfig;
            ScalesConfigLoader.Accept();
            StartCapture(current_capture_mode);
        }

        /// <summary>
        /// The new line gets an id equal to the current line count, so with 3 lines it gets id 3;
        /// it starts disabled, and the page is refilled to show it.
        /// </summary>
        private void AddNewLine_Click(object sender, RoutedEventArgs e)
        {
            ConfigPage.WorkConfig.lines.Add(new ScalesConfigLoader.LineConfig()
            {
                id = ConfigPage.WorkConfig.lines.Count(),
                enabled = false
            });

            ConfigPage.Fill(ConfigPage.WorkConfig);
        }

        /// <summary>
        /// Starts an empty working config on the config page; nothing is applied until Accept or
        /// Save.
        /// </summary>
        private void btnCreateConf_Click(object sender, RoutedEventArgs e)
        {
            ConfigPage.WorkConfig = new ScalesConfigLoader.ScalesConfig();
            ConfigPage.Fill(ConfigPage.WorkConfig);
        }

        /// <summary>
        /// Rebuilds the plotter for the device stored in the selected item's Tag; a null selection,
        /// as after the list is cleared, is skipped.
        /// </summary>
        private void DeviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as ComboBox;
            var item = (ComboBoxItem)comboBox.SelectedItem;
            
            if (item is not null)
            {
                int id = (((ScalesConfigLoader.DeviceConfig)item.Tag)).id;
                CreatePlottersOnConfig(ScalesConfigLoader.scalesConfig, id);
            }
       }

        /// <summary>
        /// Each channel checkbox, 0 to 3, sets the matching v*_plot flag on the current plotter.
        /// </summary>
        private void Val0Ckb_Checked(object sender, RoutedEventArgs e)
        {
            pltr.v0_plot = (sender as CheckBox).IsChecked.Value;
        }

        private void Val1Ckb_Checked(object sender, RoutedEventArgs e)
        {
            pltr.v1_plot = (sender as CheckBox).IsChecked.Value;
        }

        private void Val2Ckb_Checked(object sender, RoutedEventArgs e)
        {
            pltr.v2_plot = (sender as CheckBox).IsChecked.Value;
        }

        private void Val3Ckb_Checked(object sender, RoutedEventArgs e)
        {
            pltr.v3_plot = (sender as CheckBox).IsChecked.Value;
        }

        /// <summary>
        /// Spline and xShift changes are ignored while no plotter exists, and the checkbox state is
        /// not copied into a plotter created later.
        /// </summary>
        private void Spline_Checked(object sender, RoutedEventArgs e)
        {
            if (pltr != null) pltr.spline_plot = (sender as CheckBox).IsChecked.Value;
        }

        private void xShift_Checked(object sender, RoutedEventArgs e)
        {
            if (pltr != null) pltr.xShift = (sender as CheckBox).IsChecked.Value;
        }

        /// <summary>
        /// Creates a signature for the currently loaded config file from a certificate file and
        /// key.
        /// </summary>
        private void btnSignConf_Click(object sender, RoutedEventArgs e)
        {
            String key = "<CERTIFICATE_PIN>";
            Certificates.CreateSign(ScalesConfigLoader.Filename, "test 25.05.2023", @"D:\test.p12", key);
        }

        /// <summary>
        /// VerifySign fills auth through ref; a false result gets one message that covers both a
        /// bad signature and an unauthorised change.
        /// </summary>
        private void btnValidateConf_Click(object sender, RoutedEventArgs e)
        {
            String auth = "";
            // The signer's auth line is shown on success, as extra detail.
            if (Certificates.VerifySign(ScalesConfigLoader.Filename, ref auth) == true)
            {
                confStatus.Text = "Подпись верна: " + auth;
            }
            else
            {
                confStatus.Text = "Подпись НЕ верна или файл изменен без авторизации";
            }
        }

        /// <summary>
        /// Each DB log message is shown as a modal message box, which blocks the calling thread
        /// until it is dismissed.
        /// </summary>
        private void DB_onLog(string message)
        {
            MessageBox.Show(message);
        }

    }
}
