/*
 * Tests ScalesConfigLoader with the shipped config copied to the default file name. Load must
 * raise onLoad with the same object it stores in scalesConfig. Device lookup by id gives the odd
 * device for 1 and the even device for 2. Lookup must return null for a disabled device, a zero
 * port or an unknown id. Copy must share nothing with its source, and a bad file must leave the
 * current config in place.
 */
using System;
using System.IO;
using Calibrator;
using Xunit;

namespace Calibrator.Tests
{
    public class ScalesConfigTests
    {
        // The default name, backslashes and all, is one file name in the working folder here.
        const string DefaultName = "..\\configs\\scales.json.conf";

        /// <summary>
        /// Every test starts here because the tests change the static config in place; overwriting
        /// the file and loading again clears what an earlier test changed.
        /// </summary>
        static void LoadShipped()
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "scales.json.conf"), DefaultName, true);
            Assert.True(ScalesConfigLoader.Load());
        }

        [Fact]
        public void ShippedConfigLoadsAndFindsItsDevices()
        {
            ScalesConfigLoader.ScalesConfig loaded = null;
            ScalesConfigLoader.MethodLoad handler = config => loaded = config;
            ScalesConfigLoader.onLoad += handler;
            try
            {
                LoadShipped();
            }
            finally
            {
                ScalesConfigLoader.onLoad -= handler;
            }

            // Same checks identity: the event hands out the very object that was stored, not a
            // copy.
            Assert.Same(ScalesConfigLoader.scalesConfig, loaded);
            var odd = ScalesConfigLoader.GetDeviceConfigById(1);
            Assert.Equal(7127, odd.port);
            Assert.Equal("normal", odd.dataformat);
            Assert.Equal(4, odd.sensors.Count);
            var even = ScalesConfigLoader.GetDeviceConfigById(2);
            Assert.Equal(7128, even.port);
            Assert.Equal("fast_1ch", even.dataformat);
        }

        [Fact]
        public void LookupSkipsDisabledPortZeroAndUnknownDevices()
        {
            LoadShipped();
            var devices = ScalesConfigLoader.scalesConfig.lines[0].devices;
            // The edits are made on the loaded object itself, with no reload, so the lookups below
            // see them.
            devices.odd.enabled = false;
            devices.even.port = 0;

            Assert.Null(ScalesConfigLoader.GetDeviceConfigById(1));
            // With the even device's port now zero, the test expects the id -PORT_BASE to find
            // nothing either.
            Assert.Null(ScalesConfigLoader.GetDeviceConfigById(-ScalesConfigLoader.PORT_BASE));
            Assert.Null(ScalesConfigLoader.GetDeviceConfigById(99));
        }

        [Fact]
        public void CopySharesNothingWithTheSource()
        {
            LoadShipped();
            var source = ScalesConfigLoader.scalesConfig;
            var copy = ScalesConfigLoader.Copy(source);
            // Changing a sensor coefficient on the copy must leave the source's at 1, so even the
            // sensor lists are not shared.
            copy.lines[0].devices.odd.sensors[0].coeff = 2;

            Assert.Equal(7127, copy.lines[0].devices.odd.port);
            Assert.Equal(1, source.lines[0].devices.odd.sensors[0].coeff);
            Assert.Null(ScalesConfigLoader.Copy(null));
        }

        [Fact]
        public void MalformedFileKeepsTheCurrentConfig()
        {
            LoadShipped();
            var before = ScalesConfigLoader.scalesConfig;
            // A truncated JSON document must make Load report false.
            File.WriteAllText(DefaultName, "{ \"lines\": [ ");

            Assert.False(ScalesConfigLoader.Load());
            Assert.Same(before, ScalesConfigLoader.scalesConfig);

            // An empty file and the literal null hold no config object; both must also fail
            // without replacing the stored config.
            foreach (string empty in new[] { "", "null" })
            {
                File.WriteAllText(DefaultName, empty);
                Assert.False(ScalesConfigLoader.Load());
                Assert.Same(before, ScalesConfigLoader.scalesConfig);
            }
        }
    }
}
