/*
 * Data shapes for a JSON debug message from a scale: a command, identifiers, a counter, a density
 * and per-channel weight arrays.
 */
using Newtonsoft.Json;

namespace Calibrator
{
    public class ScalesDebugData
    {
        public string cmd;
        public string id;
        public string uid;
        public uint counter;
        public int density;
        public WeightData data;
    }

    public class WeightData
    {
        /// <summary>
        /// JsonProperty maps the numeric JSON keys "0" through "3" onto these fields.
        /// </summary>
        [JsonProperty("0")]
        public int[] w0;
        [JsonProperty("1")]
        public int[] w1;
        [JsonProperty("2")]
        public int[] w2;
        [JsonProperty("3")]
        public int[] w3;
        public int[] temp;
    }
}
