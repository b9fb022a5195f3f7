/*
 * Keeps a live health picture of the scale lines and draws it in the main window.
 * InitDiagnosticStatus builds a tree of lines, devices and sensors from the config. Three timers
 * then share that tree: the ping and HTTP checks stamp device results by port, and external
 * callers report device activity, sensor activity and sensor samples through the Update methods.
 * Every five seconds DiagnosticWriter rebuilds the status text and the per-line icon panels from
 * the tree. All lookups go through the device port, so a device is only tracked if its port
 * matches one loaded from the config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Threading;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;
using System.IO;
using System.Xml;

namespace Calibrator
{
    public static class Diagnostic
    {
        /// <summary>
        /// Per-channel state; lastActive starts at DateTime.MinValue, so a sensor that never
        /// reported shows as lost rather than OK.
        /// </summary>
        public class SensorDiagnostics
        {
            public bool enabled { get; set; } = true;
            public bool dataValid { get; set; }
            public DateTime lastActive { get; set; }
            public SensorDiagnostics()
            {}

        }
        /// <summary>
        /// Status of one device; port is the key every Update method uses to find it, and side is
        /// its position (0 or 1) within the line.
        /// </summary>
        public class DeviceDiagnostics
        {
            public int id { get; set; }
            public int dataformat { get; set; }
            public string host { get; set; }
            public ushort port { get; set; }
            public bool enabled { get; set; }
            public List<SensorDiagnostics> sensors { get; set; } = new List<SensorDiagnostics>();
            public int side { get; set; }

            /// <summary>
            /// Stamped by UpdateDeviceActive; the writer treats a device as receiving data while
            /// this is under 20 seconds old.
            /// </summary>
            public DateTime lastActive { get; set; }

            /// <summary>
            /// Ping and HTTP results and their attempt times are written by the timer checks; only
            /// the results affect what is shown.
            /// </summary>
            public bool lastPingResult { get; set; }
            public DateTime lastPingAttemp { get; set; }
            public bool lastHttpResult { get; set; }
            public DateTime lastHttpAttemp { get; set; }
            public DeviceDiagnostics()
            { }

        }
        public class LineDiagnostics
        {
            public int id { get; set; }
            public bool enabled { get; set; } = true;
            public List<DeviceDiagnostics> devices { get; set; } = new List<DeviceDiagnostics>();
            public LineDiagnostics()
            { }
        }
        /// <summary>
        /// Root of the tree; InitDiagnosticStatus replaces the whole instance rather than editing
        /// it.
        /// </summary>
        public class ScalesDiagnostics
        {
            public List<LineDiagnostics> lines { get; set; } = new List<LineDiagnostics>();
            public ScalesDiagnostics()
            { }
        }
        /// <summary>
        /// Sliding window size: each sensor keeps at most its 50 most recent samples for the
        /// variation check.
        /// </summary>
        private static int DataLimit = 50;
        public static ScalesDiagnostics diagnosticStatus = new ScalesDiagnostics();
        public static Ping ping = new Ping();
        private static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Until this is assigned, DiagnosticWriter does nothing on each tick.
        /// </summary>
        public static MainWindow mainWindow = null;
        /// <summary>
        /// An icon image path plus its offset on a line canvas, measured from the left for side 0
        /// and mirrored for side 1.
        /// </summary>
        public class coords
        {
            public string path;
            public int x, y;
        }

        private static readonly coords converter_not_available = new coords() { path = "Img/cross.png", x = 27, y = 20 };
        private static readonly coords converter_http_available = new coords() { path = "Img/alert.png", x = 27, y = 45 };
        private static readonly coords converter_ping_available = new coords() { path = "Img/alert.png", x = 27, y = 70 };
        private static readonly coords sensor_data_error = new coords() { path = "Img/alert.png", x = 360, y = 119 };
        private static readonly coords sensor_lost = new coords() { path = "Img/cross.png", x = 370, y = 119 };

        /// <summary>
        /// System.Timers.Timer raises Elapsed on pool threads, so the handlers run off the UI
        /// thread. The HTTP check first fires after 1 s and the ping check after 2 s. The writer
        /// first fires after the default 100 ms. Each handler then raises its own interval.
        /// </summary>
        public static void InitDiagnostics()
        {
            CheckDeviceHttpTimer = new System.Timers.Timer(1000);
            CheckDeviceHttpTimer.Elapsed += CheckDeviceHttp;
            CheckDeviceHttpTimer.AutoReset = true;
            CheckDeviceHttpTimer.Enabled = true;

            CheckDevicePingTimer = new System.Timers.Timer(2000);
            CheckDevicePingTimer.Elapsed += CheckDevicePing;
            CheckDevicePingTimer.AutoReset = true;
            CheckDevicePingTimer.Enabled = true;

            DiagnosticWriterTimer = new System.Timers.Timer();
            DiagnosticWriterTimer.Elapsed += DiagnosticWriter;
            DiagnosticWriterTimer.AutoReset = true;
            DiagnosticWriterTimer.Enabled = true;

        }
        /// <summary>
        /// Must run before the timers or Update methods are used, since they all walk
        /// diagnosticStatus and CheckSensorData indexes Val_array.
        /// </summary>
        public static void InitDiagnosticStatus(ScalesConfigLoader.ScalesConfig config)
        {
            int maxId = 0;
            diagnosticStatus = new ScalesDiagnostics();
            foreach (var line in config.lines)
            {
                LineDiagnostics lineDiagnostics = new LineDiagnostics();
                lineDiagnostics.id = line.id;
                lineDiagnostics.enabled = line.enabled;

                // Odd device first, then even, so the odd device gets side 0 and the even one side
                // 1.
                var devices = new[] { line.devices.odd, line.devices.even};
                int side = 0;
                foreach (var device in devices)
                {
                    var deviceDiagnostics = new DeviceDiagnostics();
                    deviceDiagnostics.enabled = device.enabled;
                    deviceDiagnostics.id = device.id;
                    // A string matching an enum name stores that value and null stores -1; any
                    // other string leaves the property at its default of zero.
                    if (device.dataformat == DATAFORMATS.normal.ToString())
                        deviceDiagnostics.dataformat = (int)DATAFORMATS.normal;
                    else if (device.dataformat == DATAFORMATS.fast_1ch.ToString())
                        deviceDiagnostics.dataformat = (int)DATAFORMATS.fast_1ch;
                    else if (device.dataformat == null)
                        deviceDiagnostics.dataformat = -1;
                    deviceDiagnostics.host = device.host;
                    deviceDiagnostics.port = device.port;
                    deviceDiagnostics.side = side;
                    maxId = Math.Max(maxId, device.id);
                    // One entry per configured sensor, in config order, so list index equals the
                    // channel number used by the Update methods.
                    foreach (var deviceSensor in device.sensors)
                    {
                        var sensorDiagnostics = new SensorDiagnostics() { enabled = deviceSensor.enabled };
                        deviceDiagnostics.sensors.Add(sensorDiagnostics);
                    }
                    side++;
                    lineDiagnostics.devices.Add(deviceDiagnostics);
                }
                diagnosticStatus.lines.Add(lineDiagnostics);
            }
            // Four sample slots per device, e.g. a highest id of 3 gives 16 slots.
            Val_array = new List<int>[(maxId + 1) * 4];

        }
        /// <summary>
        /// Clears and refills the text and icon panel on the UI thread. Each enabled line gets a
        /// copy of the LineDiag template with device shadows, the fast-format marker, address
        /// labels and alert icons. Each device and sensor also gets a text entry.
        /// </summary>
        private static void DiagnosticWriter(object source, System.Timers.ElapsedEventArgs e)
        {
            // The first tick uses the timer's short default interval; from then on it repeats
            // every 5 seconds.
            DiagnosticWriterTimer.Interval = 5000;
            if (diagnosticStatus == null)
                return;
            if (mainWindow == null)
                return;
            StackPanel diagStackPanel = null;
            TextBlock diagnosticText = null;
            Grid LineDiagTemplate = null;
            // WPF elements belong to the dispatcher thread, so all reads and edits of window
            // controls happen inside this Invoke.
            Application.Current.Dispatcher.Invoke(() =>
            {
                diagnosticText = mainWindow.diagnosticText;
                diagStackPanel = mainWindow.DiagnosticImages;
                LineDiagTemplate = (Grid)mainWindow.FindResource("LineDiag");
                // A WPF element can have only one parent, so the template is serialized once and
                // reparsed into a fresh Grid for every line.
                string xamlString = XamlWriter.Save(LineDiagTemplate);
                if (diagStackPanel == null)
                {
                    Log.Show("LineDiag not found in XAML");
                    return;
                }
                if (diagnosticText == null)
                {
                    Log.Show("diagnosticText not found in XAML");
                    return;
                }
                diagStackPanel.Children.Clear();
                diagnosticText.Text = "";
                foreach (var lineDiagnostic in diagnosticStatus.lines)
                {
                    if (lineDiagnostic.enabled)
                    {
                        int line_id = lineDiagnostic.id;
                        var lineDiagnosticGridClone = (Grid)XamlReader.Load(XmlReader.Create(new StringReader(xamlString)));


                        TextBlock linediagGridHeaderClone = ConfigPage.FindElementByName<TextBlock>(lineDiagnosticGridClone, "LineDiagHeader");
                        if (linediagGridHeaderClone != null)
                        {
                            linediagGridHeaderClone.Text = "Линия " + line_id.ToString() + "";
                        }

                        Canvas lineDiagCanvasClone = ConfigPage.FindElementByName<Canvas>(lineDiagnosticGridClone, "LineCanvas");

                        // The lookups assume the template names its parts Shadow0/1, FastShadow0/1
                        // and Description0/1, matching device sides 0 and 1.
                        Image[] Shadow = new Image[2];
                        for (int i = 0; i < 2; i++)
                            Shadow[i] = ConfigPage.FindElementByName<Image>(lineDiagCanvasClone, "Shadow" + i.ToString());
                        Image[] FastShadow = new Image[2];
                        for (int i = 0; i < 2; i++)
                        {
                            FastShadow[i] = ConfigPage.FindElementByName<Image>(lineDiagCanvasClone, "FastShadow" + i.ToString());
                            // Hidden by default; shown below only for a device in the fast_1ch
                            // format.
                            FastShadow[i].Visibility = Visibility.Hidden;
                        }
                        TextBlock[] description = new TextBlock[2];
                        for (int i = 0; i < 2; i++)
                            description[i] = ConfigPage.FindElementByName<TextBlock>(lineDiagnosticGridClone, "Description" + i.ToString());
                        diagStackPanel.Children.Add(lineDiagnosticGridClone);

                        // Starts at -1 so the first increment gives index 0 before any early
                        // continue, keeping it equal to the device's side.
                        int gpu_num = -1;
                        foreach (var deviceDiagnostic in lineDiagnostic.devices)
                        {
                            gpu_num++;
                            if (!deviceDiagnostic.enabled)
                            {
                                // A disabled device only gets its shadow overlay; it adds no text
                                // and no icons.
                                Shadow[gpu_num].Visibility = Visibility.Visible;
                                continue;
                            }
                            Shadow[gpu_num].Visibility = Visibility.Hidden;
                            if (deviceDiagnostic.dataformat == (int)DATAFORMATS.fast_1ch)
                            {
                                FastShadow[gpu_num].Visibility = Visibility.Visible;
                            }
                            TimeSpan shiftTime = DateTime.Now - deviceDiagnostic.lastActive;
                            // Duration makes the age positive even if the stored time is in the
                            // future, so a clock change cannot flip the comparison sign.
                            shiftTime = shiftTime.Duration();
                            int activeShiftSeconds = (int)shiftTime.TotalSeconds;

                            shiftTime = DateTime.Now - deviceDiagnostic.lastPingAttemp;
                            shiftTime = shiftTime.Duration();
                            int pingShiftSeconds = (int)shiftTime.TotalSeconds;

                            shiftTime = DateTime.Now - deviceDiagnostic.lastHttpAttemp;
                            shiftTime = shiftTime.Duration();
                            int httpShiftSeconds = (int)shiftTime.TotalSeconds;

                            diagnosticText.Text += "Линия " + line_id.ToString() + ", ГПУ  " + deviceDiagnostic.id.ToString() + " (" + deviceDiagnostic.host + ":" + deviceDiagnostic.port.ToString() + "): ";
                            description[gpu_num].Text = deviceDiagnostic.host + ":" + deviceDiagnostic.port.ToString();

                            // Under 20 seconds since last data counts as receiving; e.g. last data
                            // at 12:00:05 checked at 12:00:30 is 25 s, so it goes to the no-data
                            // branch.
                            if (activeShiftSeconds < 20)
                            {

                                if (!deviceDiagnostic.lastPingResult)
                                {
                                    diagnosticText.Text += "(!?)нет ответа ping; ";

                                    showIconOnCoords(lineDiagCanvasClone, converter_ping_available, gpu_num);
                                }
                                if (!deviceDiagnostic.lastHttpResult)
                                {
                                    diagnosticText.Text += "(!?)нет ответа HTTP; ";
                                    showIconOnCoords(lineDiagCanvasClone, converter_http_available, gpu_num);
                                }
                                // OK is written only when data is arriving and both probes
                                // succeeded; a single failed probe shows a warning icon instead.
                                if (deviceDiagnostic.lastPingResult && deviceDiagnostic.lastHttpResult)
                                {
                                    diagnosticText.Text += "ОК";
                                }

                            }
                            else
                            {
                                // With no data, a failed ping and a failed HTTP probe together add
                                // the device-lost cross on top of both warning icons.
                                diagnosticText.Text += "(!!)Данные не приходят; ";
                                if (!deviceDiagnostic.lastPingResult)
                                {
                                    diagnosticText.Text += "(!?)нет ответа ping; ";
                                    showIconOnCoords(lineDiagCanvasClone, converter_ping_available, gpu_num);
                                }
                                if (!deviceDiagnostic.lastHttpResult)
                                {
                                    diagnosticText.Text += "(!?)нет ответа HTTP; ";
                                    showIconOnCoords(lineDiagCanvasClone, converter_http_available, gpu_num);
                                }
                                if (!deviceDiagnostic.lastPingResult && !deviceDiagnostic.lastHttpResult)
                                {
                                    diagnosticText.Text += "(!!!)устройство потеряно ";
                                    showIconOnCoords(lineDiagCanvasClone, converter_not_available, gpu_num);
                                }
                            }
                            diagnosticText.Text += "\n";
                            // Counts every sensor, including disabled ones, so icon rows stay
                            // aligned with channel numbers.
                            int sensor_num = 0;
                            foreach (var sensor in deviceDiagnostic.sensors)
                            {
                                diagnosticText.Text += "\t";
                                shiftTime = DateTime.Now - sensor.lastActive;
                                shiftTime = shiftTime.Duration();
                                int sensorActiveShiftSeconds = (int)shiftTime.TotalSeconds;

                                // A disabled sensor gets only blank spacing in the text and no
                                // icon.
                                if (sensor.enabled)
                                {
                                    diagnosticText.Text += "Датчик " + sensor_num.ToString() + ": ";
                                    if (sensorActiveShiftSeconds < 20)
                                    {
                                        if (!sensor.dataValid)
                                        {
                                            diagnosticText.Text += "(!)данные некорректны; ";
                                            showIconSensorOnCoords(lineDiagCanvasClone, sensor_data_error, gpu_num, sensor_num);
                                        }
                                        else
                                        {
                                            diagnosticText.Text += "OK";
                                        }
                                    }
                                    else
                                    {
                                        diagnosticText.Text += "(!!)потерян; ";
                                        showIconSensorOnCoords(lineDiagCanvasClone, sensor_lost, gpu_num, sensor_num);
                                    }
                                }
                                diagnosticText.Text += "\n\n";
                                sensor_num++;
                            }
                        }
                    }
                }
            });
        }
        /// <summary>
        /// Places a 30×30 icon for a device, mirrored for side 1. For a canvas 400 wide, the cross
        /// at x 27 lands at 400 − 27 − 30 = 343, so it sits 27 from the right edge.
        /// </summary>
        private static void showIconOnCoords(Canvas lineDiagCanvas, coords icon, int side)
        {
            ImageSource imageSource = new BitmapImage(new Uri(icon.path, UriKind.Relative));
            Image Ico = new Image
            {
                Source = imageSource
            };
            Ico.Width = 30;
            Ico.Height = 30;
            Application.Current.Dispatcher.Invoke(() =>
            {
                int total_width = (int)lineDiagCanvas.Width;
                // Subtracting the icon width keeps the same gap from the right edge that side 0
                // has from the left.
                int x = (side == 0) ? icon.x : (total_width - icon.x - 30);
                Canvas.SetTop(Ico, icon.y);
                Canvas.SetLeft(Ico, x);
                lineDiagCanvas.Children.Add(Ico);
            });
        }
        /// <summary>
        /// Like showIconOnCoords, but shifted down one 49-unit row per channel; channel 2 of
        /// sensor_data_error sits at y = 119 + 98 = 217.
        /// </summary>
        private static void showIconSensorOnCoords(Canvas lineDiagCanvas, coords icon, int side, int sensor)
        {
            ImageSource imageSource = new BitmapImage(new Uri(icon.path, UriKind.Relative));
            Image Ico = new Image
            {
                Source = imageSource
            };
            Ico.Width = 30;
            Ico.Height = 30;
            Application.Current.Dispatcher.Invoke(() =>
            {
                int total_width = (int)lineDiagCanvas.Width;
                int x = (side == 0) ? icon.x : (total_width - icon.x - 30);

                int y = icon.y + sensor * 49;

                Canvas.SetTop(Ico, y);
                Canvas.SetLeft(Ico, x);
                lineDiagCanvas.Children.Add(Ico);
            });
        }
        /// <summary>
        /// Pings each device's host synchronously with a 1 s timeout, one after another, and
        /// records each result under the device's port.
        /// </summary>
        private static void CheckDevicePing(object source, System.Timers.ElapsedEventArgs e)
        {
            CheckDevicePingTimer.Interval = 10000;
            foreach (var lineDiagnostic in diagnosticStatus.lines)
            {
                foreach (var deviceDiagnostic in lineDiagnostic.devices)
                {
                    // An empty or unresolvable host makes Send throw; that counts as a failed ping.
                    PingReply reply;
                    try
                    {
                        reply = ping.Send(deviceDiagnostic.host, 1000);
                    }
                    catch (Exception)
                    {
                        UpdateDevicePing(deviceDiagnostic.port, false);
                        continue;
                    }
                    // Only IPStatus.Success counts; timeouts and other replies record failure.
                    UpdateDevicePing(deviceDiagnostic.port, reply.Status == IPStatus.Success);

                }
            }
        }
        /// <summary>
        /// Starts one HTTP probe per device and does not wait for it; each probe writes its result
        /// when it completes.
        /// </summary>
        private static void CheckDeviceHttp(object source, System.Timers.ElapsedEventArgs e)
        {
            CheckDeviceHttpTimer.Interval = 10000;
            foreach (var lineDiagnostic in diagnosticStatus.lines)
            {
                foreach (var deviceDiagnostic in lineDiagnostic.devices)
                {
                    var t = CheckHttp("http://" + deviceDiagnostic.host, deviceDiagnostic.port);
                }
            }


        }
        /// <summary>
        /// Sends a GET with a Basic Authorization header through the shared HttpClient. Any
        /// exception, such as a refused connection or a timeout, records failure.
        /// </summary>
        private static async Task CheckHttp(string URI, ushort port)
        {
            string username = "admin", password = "<password>";
            var userNamePasword = username + ":" + password; 
            // Basic credentials are "user:password" as ASCII bytes, Base64-encoded.
            var base64EncodedPassword = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(userNamePasword));
            HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get, URI);
            message.Headers.Authorization = new AuthenticationHeaderValue("Basic", base64EncodedPassword);
            HttpResponseMessage response;
            try
            {
                response = await client.SendAsync(message);
            }
            catch (Exception)
            {
                UpdateDeviceHttp(port, false);
                return;
            }
            // Only status 200 counts as reachable; redirects and 401 responses are recorded as
            // failures.
            UpdateDeviceHttp(port, response.StatusCode == HttpStatusCode.OK);
        }
        /// <summary>
        /// Marks a channel as active now; unknown ports and channels beyond the configured sensor
        /// list are ignored.
        /// </summary>
        public static void UpdateSensorActive(ushort _device_port, ushort _channel)
        {
            DeviceDiagnostics deviceDiagnostics = GetDeviceDiagnosticsByPort(_device_port);
            if (deviceDiagnostics != null)
            {
                if (deviceDiagnostics.sensors.Count() > _channel)
                    deviceDiagnostics.sensors[_channel].lastActive = DateTime.Now;
            }
        }
        /// <summary>
        /// Adds a sample to the channel's window and stores whether the window shows any variation.
        /// </summary>
        public static void UpdateSensorDataValid(ushort _device_port, ushort _channel, int val)
        {
            // The sample slot comes from the port's offset from PORT_BASE, four slots per device,
            // e.g. offset 2, channel 1 gives slot 9.
            int _device_num = _device_port - ScalesConfigLoader.PORT_BASE;
            DeviceDiagnostics deviceDiagnostics = GetDeviceDiagnosticsByPort(_device_port);
            if (deviceDiagnostics != null)
            {
                if (deviceDiagnostics.sensors.Count() > _channel)
                    deviceDiagnostics.sensors[_channel].dataValid = CheckSensorData(_device_num * 4 + _channel, val);
            }
        }


        private static List<int>[] Val_array;

        /// <summary>
        /// Appends val to slot v, trims the oldest entries down to DataLimit, and reports valid
        /// only when Calc is above zero. A constant signal, or a single sample, is therefore
        /// invalid.
        /// </summary>
        private static bool CheckSensorData(int v, int val)
        {
            if (Val_array[v] == null)
                Val_array[v] = new List<int>();
            Val_array[v].Add(val);
            while (Val_array[v].Count() > DataLimit)
            {
                Val_array[v].RemoveAt(0);
            }
            double diff = Calc(Val_array[v]);
            return diff > 0;
        }

        /// <summary>
        /// Averages an Allan-deviation-style measure over block sizes t from 1 to num/2. For each
        /// t, the samples are split into n = num/t block means, and the result is
        /// sqrt(Σ(f[j+1]−f[j])² / (2(n−1))). Fewer than two samples run no loop and return 0.
        /// </summary>
        public static double Calc(List<int> storageMath)
        {
            int num = storageMath.Count;
            double summa;
            int n, t, j, k;
            double[] f = new double[num];
            List<double> dispersion = new List<double>();
            // Since t ≤ num/2, n is at least 2, so n − 1 is never zero in the division below;
            // leftover samples past n·t are ignored.
            for (t = 1; t <= num / 2; t++)
            {
                n = num / t;
                for (j = 0; j <= n - 1; j++)
                {
                    summa = 0;
                    for (k = j * t; k < j * t + t; k++)
                    {
                        summa += storageMath[k];
                    }
                    f[j] = summa / t;
                }
                summa = 0;
                for (j = 0; j < (n - 1); j++)
                {
                    summa += Math.Pow((f[j + 1] - f[j]), 2);
                }
                // Example: samples [1,3] give t = 1, f = [1,3], and sqrt(4/2) ≈ 1.414, so the
                // average is 1.414.
                dispersion.Add(Math.Sqrt(summa / (2 * (n - 1))));
            }
            double average = 0;
            if (dispersion.Count > 0)
            {
                average = dispersion.Average();
            }
            return average;
        }
        /// <summary>
        /// Called when data arrives from a device; the writer compares this stamp against its
        /// 20-second window.
        /// </summary>
        public static void UpdateDeviceActive(ushort _device_port)
        {
            DeviceDiagnostics deviceDiagnostics = GetDeviceDiagnosticsByPort(_device_port);
            if (deviceDiagnostics != null)
            {
                deviceDiagnostics.lastActive = DateTime.Now;
            }
        }
        public static void UpdateDevicePing(ushort _device_port, bool result)
        {
            DeviceDiagnostics deviceDiagnostics = GetDeviceDiagnosticsByPort(_device_port);
            if (deviceDiagnostics != null)
            {
                deviceDiagnostics.lastPingAttemp = DateTime.Now;
                deviceDiagnostics.lastPingResult = result;
            }
        }
        public static void UpdateDeviceHttp(ushort _device_port, bool result)
        {
            DeviceDiagnostics deviceDiagnostics = GetDeviceDiagnosticsByPort(_device_port);
            if (deviceDiagnostics != null)
            {
                deviceDiagnostics.lastHttpAttemp = DateTime.Now;
                deviceDiagnostics.lastHttpResult = result;
            }
        }

        /// <summary>
        /// Linear search by port across all lines; the first match wins, and null means no
        /// configured device uses that port.
        /// </summary>
        public static DeviceDiagnostics GetDeviceDiagnosticsByPort(ushort _device_port)
        {
            foreach (var lineDiagnostic in diagnosticStatus.lines)
            {
                foreach (var deviceDiagnostic in lineDiagnostic.devices)
                {
                    if (deviceDiagnostic.port == _device_port)
                        return deviceDiagnostic;

                }
            }
            return null;
        }

        /// <summary>
        /// Assigned by InitDiagnostics; each handler adjusts its own timer's interval on every
        /// tick.
        /// </summary>
        public static System.Timers.Timer CheckDeviceHttpTimer;
        public static System.Timers.Timer CheckDevicePingTimer;
        public static System.Timers.Timer DiagnosticWriterTimer;


    }
}
