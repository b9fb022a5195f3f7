/*
 * Reads trains and their carriages through DB.DictionaryQuery and maps each row of string columns
 * into TrainItem or CarriageItem objects for display. A failed query returns null, while an empty
 * result gives an empty list; numbers are parsed after the try, so a non-numeric value throws to
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calibrator
{
    /// TrainItem 
    public class TrainItem
    {
        public UInt64 BeginTimestamp { get; set; }
        public string BeginTimestampString { get; set; }
        public string TrainIndex { get; set; }
        public string TrainNumber { get; set; }
        public string CarriagesCount { get; set; }

    }

    /// CarriageItem 
    public class CarriageItem
    {
        public int Position { get; set; }
        public string Number { get; set; }
        public int Weight { get; set; }
        public int NewWeight { get; set; }
    }


    public static class TrainActions
    {
        /// <summary>Load trains list</summary>        
        public static List<TrainItem> LoadTrainsList()
        {
            List<Dictionary<string, string>> response = null;

            try
            {
                // Lists only trains not erased (tr_erasedTimestamp is 0) that have more than one
                // carriage, newest first, at most 50; the carriage count comes from a subquery per
                // train.
                response = DB.DictionaryQuery(
                    "SELECT tr_beginTimestamp,tr_trainindex, (select count(ca_id) from carriages where ca_trainBeginTimestamp = tr_beginTimestamp) as carriagesCount " +
                    "FROM trains " +
                    "WHERE tr_erasedTimestamp=0 and (select count(ca_id) from carriages where ca_trainBeginTimestamp = tr_beginTimestamp)>1 " +
                    "ORDER BY tr_beginTimestamp DESC LIMIT 50 ");
            }
            catch (System.Exception)
            {
                return null;
            }

            List<TrainItem> items = new List<TrainItem>();

            foreach (Dictionary<string, string> row in response)
            {
                TrainItem item = new TrainItem();

                string tr_beginTimestamp = "";
                row.TryGetValue("tr_beginTimestamp", out tr_beginTimestamp);

                string tr_trainindex = "";
                row.TryGetValue("tr_trainindex", out tr_trainindex);

                string tr_trainnumber = "";
                row.TryGetValue("tr_trainnumber", out tr_trainnumber);

                string carriagesCount = "";
                row.TryGetValue("carriagesCount", out carriagesCount);

                // The begin timestamp is the train's key, later passed to LoadTrainCarriages as
                // train_id.
                item.BeginTimestamp = UInt64.Parse(tr_beginTimestamp);
                // Shown as the time with ':' separators followed by the date with '.' separators.
                item.BeginTimestampString = Common.MakeTimeString(item.BeginTimestamp,":")+" "+Common.MakeDateString(item.BeginTimestamp,".", false);
                item.TrainNumber = tr_trainnumber;
                item.TrainIndex = tr_trainindex;
                item.CarriagesCount = carriagesCount;
                
                items.Add(item);
            }

            return items;
        }


        /// <summary>Load carriages list</summary>        
        public static List<CarriageItem> LoadTrainCarriages(UInt64 train_id)
        {

            List<Dictionary<string, string>> response = null;

            try
            {
                // Carriages link to a train by its begin timestamp; the numeric id is written
                // straight into the SQL text.
                response = DB.DictionaryQuery("SELECT * FROM carriages WHERE ca_trainBeginTimestamp="+train_id.ToString());

                
            }
            catch (System.Exception e)
            {

               // Unlike LoadTrainsList, a failure here is also shown to the user in a message box
               // before returning null.
               System.Windows.MessageBox.Show("Error: "+e);

                return null;
            }
            List<CarriageItem> items = new List<CarriageItem>();

            foreach (Dictionary<string,string> row in response)
            {
                CarriageItem item = new CarriageItem();

                string ca_position = "";
                row.TryGetValue("ca_position", out ca_position);

                string ca_weight = "";
                row.TryGetValue("ca_weight", out ca_weight);

                string ca_number = "";
                row.TryGetValue("ca_number", out ca_number);

                // NewWeight is not read from the database and stays 0.
                item.Position = int.Parse(ca_position);
                item.Number = ca_number;
                item.Weight = int.Parse(ca_weight);

                items.Add(item);
            }

            return items;
        }



    }
}
