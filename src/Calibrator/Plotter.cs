/*
 * Turns debug samples from scale devices into a live four-channel time plot and bindable text
 * labels. Each sample, given as JSON text or as a parsed object, goes through doPlot, which
 * reports every device to Diagnostic but plots, labels and redraws only for the device whose id
 * matches CurrentDevice. Time comes from the sample counter divided by the configured frequency,
 * minus the whole seconds of the selected device's first sample. In spline mode Average holds
 * values averaged over 0.5 s windows; otherwise raw values are plotted and redraws come at most
 * every 0.1 s, with last_interval and need_to_redraw shared by both modes.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Text.RegularExpressions;

namespace Calibrator
{
    public class Plotter : INotifyPropertyChanged
    {
        /// <summary>
        /// One series per channel; index gr matches the sample field named "w" plus gr.
        /// </summary>
        public LineSeries[] lines = new LineSeries[4];
        /// <summary>
        /// Set for a channel when any device reports a positive value on it; nothing in this class
        /// clears it.
        /// </summary>
        public bool[] gotNonZero = new bool[4];

        public PlotModel MyModel;

        /// <summary>
        /// Channel toggles: a cleared flag stops new points and label updates for that channel, but
        /// existing points stay.
        /// </summary>
        public bool v0_plot = true;
        public bool v1_plot = true;
        public bool v2_plot = true;
        public bool v3_plot = true;

        private string _temp;
        public string Temp
        {
            get { return _temp; }
            set { _temp = value; OnPropertyChanged("Temp"); }
        }

        private string _freq;
        public string Freq
        {
            get { return _freq; }
            set { _freq = value; OnPropertyChanged("Freq"); }
        }


        private string _val0;
        public string Val0
        {
            get { return _val0; }
            set { _val0 = value; OnPropertyChanged("Val0"); }
        }
        private string _val1;
        public string Val1
        {
            get { return _val1; }
            set { _val1 = value; OnPropertyChanged("Val1"); }
        }
        private string _val2;
        public string Val2
        {
            get { return _val2; }
            set { _val2 = value; OnPropertyChanged("Val2"); }
        }
        private string _val3;
        public string Val3
        {
            get { return _val3; }
            set { _val3 = value; OnPropertyChanged("Val3"); }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(property));
        }

        ScalesConfigLoader.DeviceConfig CurrentDevice = new ScalesConfigLoader.DeviceConfig();



        double interval = 0;
        /// <summary>
        /// Averaging window and redraw interval in seconds for spline mode; timespan below is the
        /// redraw interval for raw mode.
        /// </summary>
        double timespan_spline = 0.5;
        double timespan = 0.1;
        double last_interval = 0;
        double timespan_now;

        bool need_to_redraw = false;
        /// <summary>
        /// Last averaged value per channel in spline mode; 0 means the channel has not been seeded
        /// yet.
        /// </summary>
        int[] lastdata=new int[4];
        /// <summary>
        /// Per-channel samples, already divided by 10, collected during the current averaging
        /// window.
        /// </summary>
        List<List<int>> collectedData;

        long firstTime = 0;
        long firstInterval = 0;

        public float freq;

        public bool xShift = true;
        public bool spline_plot = true;
        public Plotter(ScalesConfigLoader.DeviceConfig _device, PlotModel _model)
        {
            CurrentDevice = _device;
            MyModel = _model;
            // Axes[0] is the time axis and Axes[1] the ADC axis.
            MyModel.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom });
            MyModel.Axes.Add(new LinearAxis { Position = AxisPosition.Left });
            collectedData = new List<List<int>>();
            for (ushort gr = 0; gr < 4; gr++)
            {
                lines[gr] = new LineSeries();
                MyModel.Series.Add(lines[gr]);
                collectedData.Add(new List<int>());
                lastdata[gr] = 0;
                lines[gr].StrokeThickness = 0.8;
            }
            MyModel.InvalidatePlot(true);

            interval = 0;
            // freq stays 0 when no device is given.
            freq = (float?)_device?.frequency ?? 0;
            firstTime = GetMills();
        }
        public void End()
        {
            Log.Show("killing plotter");
            // Drops the model, the series and every PropertyChanged subscriber, so this instance
            // stops feeding the view.
            MyModel = null;
            lines = null;
            PropertyChanged = null;
        }
        public void PurgePlot()
        {
            for (ushort gr = 0; gr < 4; gr++)
            {
                lines[gr].Points.Clear();
                collectedData[gr].Clear();
                lastdata[gr] = 0;
            }
            // Zeroing these makes the next selected sample rebase the time axis and restart the
            // averaging or redraw timing.
            firstInterval = 0;
            last_interval = 0;

            Temp = "";
            Freq = "";
            Val0 = "";
            Val1 = "";
            Val2 = "";
            Val3 = "";
            MyModel.InvalidatePlot(true);
        }
        public void PlotUpdate(string scales_debugString)
        {
            ScalesDebugData scalesData = null;
            try
            {
                // Strips every space and backslash, then one quote at each end, so a quoted and
                // escaped payload such as "{\"id\": \"3\"}" becomes {"id":"3"}.
                scales_debugString = scales_debugString.Replace(" ", "");
                scales_debugString = scales_debugString.Replace("\\", "");
                scales_debugString = System.Text.RegularExpressions.Regex.Replace(scales_debugString, "^\"|\"$", "");
                
                scalesData = Newtonsoft.Json.JsonConvert.DeserializeObject<ScalesDebugData>(scales_debugString);
                doPlot(scalesData);
            }
            catch (Exception e)
            {
                Log.Show(scales_debugString);
                Log.Show("Error in scales_debugString Deserialize" + e.ToString());
                return;
            }
        }

        /// <summary>
        /// Unlike the string overload, exceptions from doPlot reach the caller here.
        /// </summary>
        public void PlotUpdate(ScalesDebugData scalesData)
        {
            doPlot(scalesData);
        }
        void doPlot(ScalesDebugData scalesData)
        {
            ushort deviceId = 254;
            ushort.TryParse(scalesData.id, out deviceId);
            // Diagnostic gets the device's port; the display checks compare against the device
            // id.
            ushort devicePort = (ushort)(deviceId + ScalesConfigLoader.PORT_BASE);
            // Runs for every device, before the selected-device checks below.
            Diagnostic.UpdateDeviceActive(devicePort);



            // Time in seconds since the selected device's first sample. At 100 Hz, counter 5025
            // gives 50.25; firstInterval truncates that to 50, so x starts at 0.25.
            interval = scalesData.counter / freq;
            if(firstInterval == 0 && (CurrentDevice != null) && (CurrentDevice.id == deviceId))
            {
                // Set once for the selected device; while it is 0, later samples try again, and
                // PurgePlot resets it.
                firstInterval = (long)interval;
            }
            interval -= firstInterval;

            if ((CurrentDevice != null) && (CurrentDevice.id == deviceId))
            {
                // temp[0] is divided by 10 for display, so 235 shows as "23.5° C".
                Temp = (scalesData.data.temp[0] / 10.0).ToString() + "° C";
            }
            // Taken from the configured frequency, not from the sample, and updated for every
            // device.
            Freq = freq.ToString() + " Hz";


            int data_decimation = 10;  // grouping by 10
            int[] data_new = new int[4];

            for (ushort gr = 0; gr < 4; gr++)
            {
                // Reads the array field "w0".."w3" by reflection and uses its first element.
                int data_orig = ((int[])scalesData.data.GetType().GetField("w" + gr.ToString())?.GetValue(scalesData.data))[0];
                Diagnostic.UpdateSensorDataValid(devicePort, gr, data_orig);

                // Other devices' samples only feed the diagnostics below, and stay out of the
                // averaging and the redraw timing of the selected device.
                if ((CurrentDevice == null) || (CurrentDevice.id != deviceId))
                {
                    // Integer division truncates toward zero: 12345 becomes 12340 and -12345
                    // becomes -12340.
                    data_new[gr] = data_orig / data_decimation * data_decimation;
                }
                else if (spline_plot)
                {
                    // Average gets 1234 for 12345 and returns a value on the same divided scale,
                    // which is multiplied back by 10.
                    data_new[gr] = Average(data_orig / data_decimation, gr) * data_decimation;   // averaging group
                    timespan_now = timespan_spline;
                }

                else
                {
                    data_new[gr] = data_orig / data_decimation * data_decimation;  // original
                    timespan_now = timespan;

                    // last_interval is shared by all four channels, so the first channel of a
                    // sample that passes the window sets the redraw flag and resets it for the
                    // rest.
                    if (last_interval == 0)
                    {
                        last_interval = interval;
                    }
                    else if ((interval - last_interval) >= timespan_now)
                    {
                        need_to_redraw = true;
                        last_interval = interval;
                    }
                }




                // Zero and negative values never become points, which also hides the zeros Average
                // returns while it is still seeding.
                if (data_new[gr] > 0)
                {
                    if ((CurrentDevice != null) && (CurrentDevice.id == deviceId))
                        if (((gr == 0) && v0_plot) || ((gr == 1) && v1_plot) || ((gr == 2) && v2_plot) || ((gr == 3) && v3_plot))
                            lines[gr].Points.Add(new DataPoint(interval, data_new[gr]));                        
                    
                    gotNonZero[gr] = true;
                    Diagnostic.UpdateSensorActive(devicePort, gr);
                }
            }
            // Samples from other devices stop here, so labels and redraws follow only the selected
            // device.
            if ((CurrentDevice == null) || (CurrentDevice.id != deviceId))
                return;


            if (v0_plot)
                Val0 = data_new[0].ToString();
            if (v1_plot)
                Val1 = data_new[1].ToString();
            if (v2_plot)
                Val2 = data_new[2].ToString();
            if (v3_plot)
                Val3 = data_new[3].ToString();

            if (need_to_redraw)
            {
                // need_to_redraw is set only by the selected device's timing, so the model is
                // invalidated at most once per timespan_now.
                MyModel.InvalidatePlot(true);
                need_to_redraw = false;

                var axis = MyModel.Axes[0];
                double axis_dataspan = axis.DataMaximum - axis.DataMinimum;
                double axis_span = axis.ActualMaximum - axis.ActualMinimum;
                // Auto-scrolls only while the view is near the newest data: with a 0–10 s view and
                // data up to 9 s, 1 < 1.5 and it pans; if the user has panned back to end at 5 s,
                // 4 ≥ 1.5 and it does not.
                if ((Math.Abs(axis.ActualMaximum - axis.DataMaximum) < axis_span * 0.15)&&xShift)
                {
                    // Transform of (Offset - timespan_now) is -timespan_now in screen units, so
                    // Pan moves the visible window forward by timespan_now seconds.
                    var delta_pan = axis.Transform(-timespan_now + axis.Offset);
                    axis.Pan(delta_pan);
                    PurgeHiddenPoints(axis.ActualMinimum);
                }


            }

        }

        /// <summary>
        /// Removes every point at or left of axis_min from all four series, so memory does not grow
        /// with scrolled-out data.
        /// </summary>
        public void PurgeHiddenPoints(double axis_min)
        {
            foreach (var line in lines)
                line.Points.RemoveAll((DataPoint dp) => { return (dp.X <= axis_min); });
        }

        public int Average(int data,int gr)
        {
            collectedData[gr].Add(data);
            // The first call after a reset only starts the window and returns 0, so that channel
            // is not plotted yet.
            if (last_interval == 0)
            {
                last_interval = interval;
                return 0;
            }

            // The first value of a channel becomes its held value, but 0 is still returned for
            // this sample.
            if(lastdata[gr]==0)
            {
                lastdata[gr] = data;
                return 0;
            }

            if ((interval - last_interval) >= timespan_now)
            {
                // When the window ends, every channel gets the average of its own collected
                // samples. Channels later in the same sample add their value to the newly cleared
                // list.
                for(int i=0;i<lastdata.Length;i++)
                lastdata[i] = (int)collectedData[i].Average();
                last_interval = interval;
                foreach (var l in collectedData)
                    l.Clear();

                need_to_redraw=true;
            }
            // Between windows the held average is returned unchanged, so spline mode plots flat
            // steps updated every 0.5 s.
            return lastdata[gr];
        }
        public long GetMills()
        {
            // Milliseconds since the Unix epoch in UTC.
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
