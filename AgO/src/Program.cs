/*
 * Runs one order import from Amazon into the ERP as a console job. Main reads the application
 * settings, parses the arguments `c=`, `f=`, `t=` and `u`, and checks the config path and date
 * range. It then loads the XML config into the shared static AgO entity, requests orders with the
 * header, item and payment field lists and mappings, and passes the result to the entity's ERP
 * save. Any failure stops the run and is appended to a journal by WriteToJournal. WriteToJournal
 * reads AgO and `dto.AI`, so its target file depends on how far Main got.
 */
using DTOData;
using MarkplexAmazonData;
using PriteLix;
using System;
using System.Linq;
using System.Xml.Linq;
using CaldeVio;

namespace AgO
{
    class Program
    {
        /// <summary>
        /// Shared with WriteToJournal, which uses its ErrorsJournal once the XML config has filled
        /// it in.
        /// </summary>
        public static AzGetOrders.AgOEntity AgO = new AzGetOrders.AgOEntity();

        static void Main(string[] args)
        {
            AzGetOrders.AgOAppIni ind = new AzGetOrders.AgOAppIni();
            // If settings can't be read, the run ends with only a console message, because the
            // journal folder may depend on those settings.
            if (!ind.ReadData())
            {
                if (!string.IsNullOrWhiteSpace(ind.Message)) Console.Write(ind.Message);
                return;
            }
            // Set before any WriteToJournal call, which uses it to choose the fallback journal
            // folder.
            dto.AI = ind;
            string cfgfilepath = "";
            // The default window runs from yesterday 00:00:00 to today 23:59:59.
            DateTime from = DateTime.Today.AddDays(-1);
            DateTime to = DateTime.Today.AddDays(1).AddSeconds(-1);
            bool update = false;
            foreach (string arg in args)
            {
                // Arguments without `=` are flags; only `u` is recognised. Unknown keys are
                // ignored.
                string[] parts = arg.Split('=');
                if (parts.Count() > 1)
                    switch (parts[0].Trim().ToLower())
                    {
                        case "c": cfgfilepath = parts[1]; break;
                        case "f": from = dto.SToD(parts[1].Trim()); break;
                        case "t": to = dto.SToD(parts[1].Trim()); break;
                    }
                else if (parts[0].Trim().ToLower()=="u") update = true;
            }
            if (string.IsNullOrWhiteSpace(cfgfilepath))
            {
                WriteToJournal("Configuration file must be sent as parameter c=...");
                return;
            }
            if (!System.IO.File.Exists(cfgfilepath))
            {
                WriteToJournal("Configuration file " + cfgfilepath + " not found!");
                return;
            }
            if (dto.IsDateTimeEmpty(from))
            {
                WriteToJournal("Date \"from\" file must be sent as parameter f=YYYYMMDDhhmmss");
                return;
            }
            if (dto.IsDateTimeEmpty(to))
            {
                WriteToJournal("Date \"to\" file must be sent as parameter t=YYYYMMDDhhmmss");
                return;
            }
            // Keeps the window at least three minutes behind the clock. For example, at 10:00 a
            // `to` of 23:59:59 becomes 09:57.
            if (to > DateTime.Now.AddMinutes(-3))
                to = DateTime.Now.AddMinutes(-3);
            // A reversed range is replaced by the 13 minutes before `to`, so it is never rejected.
            if (from > to)
                from = to.AddMinutes(-13);
            // Checked after clamping, so a `to` in the future counts only up to now minus three
            // minutes.
            if ((to - from).TotalDays > 120)
            {
                WriteToJournal("Date interval can't be greater than 120 days");
                return;
            }
            XDocument xDoc = null;
            try
            {
                using (System.IO.FileStream tmp = new System.IO.FileStream(cfgfilepath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    xDoc = XDocument.Load(tmp);
                    tmp.Close();
                }
            }
            catch (Exception exc)
            {
                WriteToJournal("Couldn't load configuration from file " + cfgfilepath + " (" + exc.Message + ")");
                return;
            }
            try
            {
                // Fills the shared AgO, including the Amazon connection, the three mappings and
                // the journal path used from here on.
                AgO.FromXElement(xDoc.Root);
            }
            catch (Exception exc)
            {
                WriteToJournal("Couldn't read configuration from XML file " + cfgfilepath + " (" + exc.Message + ")");
                return;
            }
            AmazonDataGetOrdersTables resdata = null;
            Console.WriteLine("Retrieving orders from Amazon ...");
            try
            {
                resdata = AmazonDataGet.GetOrders
                    (AgO.AmazonMWC, AmazonMapping.CreateOrderHeaderFieldsList(), AgO.HeadersMapping, AmazonMapping.CreateOrderItemFieldsList(), AgO.ItemsMapping,
                    AmazonMapping.CreateOrderPaymentFieldsList(), AgO.PaymentMapping, from, to, update, null);
            }
            catch (Exception exc)
            {
                WriteToJournal("Couldn't request data from Amazon (" + exc.Message + ")");
                return;
            }
            // A response can carry errors without throwing; if it does, nothing is saved.
            if (!string.IsNullOrWhiteSpace(resdata.ErrorMessage))
            {
                WriteToJournal("Errors in response from Amazon (" + resdata.ErrorMessage + ")");
                return;
            }
            string errormsg = "";
            try
            {
                Console.WriteLine("Saving orders in ERP ...");
                // Returns an empty string when all went well. Any text returned is journaled after
                // the save, but the run is not stopped.
                errormsg = AgO.SaveResponseToERP(resdata,update);
            }
            catch (Exception exc)
            {
                WriteToJournal("Couldn't save orders to ERP (" + exc.Message + ")");
                return;
            }
            if (!string.IsNullOrWhiteSpace(errormsg))
                WriteToJournal("Problems during saving orders to ERP (" + errormsg + ")");
        }

        /// <summary>
        /// Appends a blank line, a timestamp and the message to the journal file. Errors while
        /// writing are swallowed, so logging can never end the program with an exception.
        /// </summary>
        public static void WriteToJournal(string msg)
        {
            string jrnlfile = "";
            // Before the config is loaded, or when it names no journal, entries go to
            // `markplex_errors.txt` in the app's data folder. The executable path is prepended so
            // each entry shows which program wrote it.
            if (AgO == null || string.IsNullOrWhiteSpace(AgO.ErrorsJournal))
            {
                jrnlfile = dto.GetDataFolder(dto.AI == null ? System.Reflection.Assembly.GetEntryAssembly().GetName().Name : dto.AI.GetAppName());
                // With no data folder the message is dropped silently.
                if (string.IsNullOrWhiteSpace(jrnlfile)) return;
                jrnlfile = System.IO.Path.Combine(jrnlfile, "markplex_errors.txt");
                msg = System.Reflection.Assembly.GetEntryAssembly().Location + "\r\n" + msg;
            }
            else jrnlfile = AgO.ErrorsJournal;
            try
            {
                System.IO.File.AppendAllText(jrnlfile, "\r\n\r\n" + DateTime.Now.ToString() + "\r\n" + msg);
            }
            catch (Exception)
            {
            }
        }

    }
}
