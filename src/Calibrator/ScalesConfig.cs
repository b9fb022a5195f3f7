/*
 * Holds the one current scales configuration in memory and moves it between a JSON file, the
 * window and subscribers. Load parses the file named by Filename, replaces scalesConfig only on
 * success and raises onLoad. Accept raises onLoad with the in-memory object without reading the
 * file, and Save writes it through a save dialog and repoints Filename at the chosen file. The
 * configuration nests lines, each with an even and an odd device, each device with its sensors,
 * and a device's id is derived from its UDP port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Calibrator
{

    public static class ScalesConfigLoader
    {
         /// <summary>
         /// Ports map to device ids by subtracting this base, here and in the receiver: port 7130
         /// is device 4.
         /// </summary>
         public const ushort PORT_BASE = 7126;
        private static string filename = "..\\configs\\scales.json.conf";
        /// <summary>
        /// The setter also copies the path into the text editor of every open MainWindow, so it
        /// reads WPF application windows and has to run on the UI thread.
        /// </summary>
        public static string Filename
        {
            get
            {
                return filename;
            }

            set
            {
                filename = value;
                foreach (Window window in App.Current.Windows)
                {
                    if (window.GetType() == typeof(MainWindow))
                    {
                        (window as MainWindow).txtEditor.Text = value;
                    }
                }
            }
        }

        public delegate void MethodLoad(ScalesConfig config);

        /// <summary>
        /// Subscribers get the configuration object itself, not a copy, after each successful Load
        /// and on Accept.
        /// </summary>
        public static event MethodLoad onLoad;

        public static ScalesConfigLoader.ScalesConfig scalesConfig = new ScalesConfigLoader.ScalesConfig();

        /// <summary>
        /// Deep copy by a JSON round trip, so the result shares no lists with the source; a
        /// device's id is not restored but recomputed from its port.
        /// </summary>
        public static ScalesConfig Copy(ScalesConfig _conf)
        {
            if (_conf == null)
            {
                return null;
            }
            return JsonConvert.DeserializeObject<ScalesConfigLoader.ScalesConfig>(JsonConvert.SerializeObject(_conf));
        }

        public static bool Load(ScalesConfigLoader.ScalesConfig config = null)
        {
            if (config == null)
            {
                config = scalesConfig;
            }

            if (config != null)
            {
                config = new ScalesConfigLoader.ScalesConfig();
            }

            if (!File.Exists(filename))
                return false;

            var scales_conf_txt = File.ReadAllText(filename);

            try
            {
                
                config = JsonConvert.DeserializeObject<ScalesConfigLoader.ScalesConfig>(scales_conf_txt);
            }
            catch (Exception e)
            {
                Log.Show("ScalesConfigStruct deserialize error: " + e.ToString());
                return false;
            }
            // An empty file or a JSON null parses to no configuration at all.
            if (config == null)
                return false;
            // Only this point replaces the shared configuration; a missing file, a parse error or
            // a null result leave the previous one in place and raise no onLoad.
            ScalesConfigLoader.scalesConfig = config;

            if (onLoad != null)
            {
                onLoad(ScalesConfigLoader.scalesConfig);
            }
            return true;
        }


        //Wpf specific
        internal static void Save()
        {
            // Serialized before the dialog opens; a cancelled dialog writes nothing and leaves
            // Filename as it was.
            var document = JsonConvert.SerializeObject(ScalesConfigLoader.scalesConfig, Newtonsoft.Json.Formatting.Indented);

            SaveFileDialog sfd = new SaveFileDialog();

            if (sfd.ShowDialog() == true)
            {
                File.WriteAllText(sfd.FileName, document);
                // Pointing Filename at the saved file makes the next Load read this file back.
                Filename = sfd.FileName;
            }
        }

        internal static void Accept()
        {
            if (onLoad != null)
            {
                onLoad(ScalesConfigLoader.scalesConfig);
            }
        }

        public class SensorConfig
        {
            public ushort channel { get; set; }
            public bool side { get; set; }=false;
            public float coeff { get; set; }
            public float vel_coeff { get; set; }
            public bool enabled { get; set; } = true;
        }
        public class DeviceConfig
        {
            /// <summary>
            /// Computed as port - PORT_BASE: port 7130 gives 4, and the default port 0 gives -7126.
            /// The setter discards any value.
            /// </summary>
            public int id
            {
                get
                {
                    return port - ScalesConfigLoader.PORT_BASE;
                }
                protected set
                {
                    return;
                }
            }
            public string uid { get; set; }
            public string host { get; set; }
            /// <summary>
            /// 0 marks a device with no port; GetDeviceConfigById skips such devices.
            /// </summary>
            public ushort port { get; set; } = 0;
            public ushort frequency { get; set; }
            public string dataformat { get; set; }
            public bool side { get; set; } = false;
            public bool enabled { get; set; } = false;
            public List<SensorConfig> sensors { get; set; } = new List<SensorConfig>();
        }
        public class Devices
        {
            public DeviceConfig even { get; set; } = new DeviceConfig();
            public DeviceConfig odd { get; set; } = new DeviceConfig();
        }
        public class LineConfig
        {
            public int id { get; set; } = -1;
            public bool enabled { get; set; } = true;
            public Devices devices { get; set; } = new Devices();
        }
        public class ScalesConfig
        {
            public string sn { get; set; } = "";
            public List<LineConfig> lines { get; set; } = new List<LineConfig>();
                }
    /// <summary>
        /// Get device by ID
        /// </summary>
        public static DeviceConfig GetDeviceConfigById(int _id)
        {
            // Checks both devices of every line, considering only enabled ones with a port set.
            // break leaves only the inner loop, so scanning goes on through later lines and the
            // last match wins; null means none matched.
            DeviceConfig config=null;
            foreach(var line in ScalesConfigLoader.scalesConfig.lines)
            {
                var devices =new List<ScalesConfigLoader.DeviceConfig> {
                    line.devices.even, line.devices.odd };

                foreach(var device  in devices)
                {
                    if (device.enabled && (device.port != 0) && (device.id == _id))
                    {
                        config = device;
                        break;

                    }
                }
            }

            return config;
        }

      
    }
}
