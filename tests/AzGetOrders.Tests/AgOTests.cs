using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AzGetOrders;
using Xunit;
using static AzGetOrders.Tests.Helpers;

namespace AzGetOrders.Tests
{
    /// <summary>
    /// Runs the built AgO as a user does, each test with its own XDG_CONFIG_HOME (a fresh
    /// evaluation) against the orders service stand-in.
    /// </summary>
    public class AgORunner : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own GUID-named folder
        /// and shares no files with any other test.
        /// </summary>
        public string Dir = Path.Combine("/tmp", "ago" + Guid.NewGuid().ToString("N"));
        public Service Svc = new Service();
        public AgOEntity Cfg = new AgOEntity();

        public AgORunner()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "in"));
            Directory.CreateDirectory(Path.Combine(Dir, "cfg"));
            Cfg.AmazonMWC = Account(Svc.Url);
            Cfg.ERPInputDir = Path.Combine(Dir, "in");
            Cfg.ERPFlatColDelim = ";";
            Cfg.ErrorsJournal = Path.Combine(Dir, "journal.txt");
            // Mapping takes pairs of ERP column and expression, giving three header columns.
            // Translate turns the OrderStatus value Shipped into S, so a shipped order is written
            // as "O1;S;…" while Pending is written as it stands.
            Cfg.HeadersMapping = Mapping("OrderID", "AmazonOrderId", "Status", "OrderStatus", "Total", "OrderTotal_Amount");
            Translate(Cfg.HeadersMapping, "OrderStatus", "Shipped", "S");
            Cfg.ItemsMapping = Mapping("Order", "AmazonOrderId", "Sku", "SellerSKU", "Qty", "QuantityOrdered");
            Cfg.PaymentMapping = Mapping("Order", "AmazonOrderId", "Amount", "Payment_Amount");
        }

        public virtual void Dispose()
        {
            Svc.Dispose();
            Directory.Delete(Dir, true);
        }

        /// <summary>
        /// Where AgO journals before a configuration is loaded: its data folder, whose path the
        /// code joins with backslashes.
        /// </summary>
        public string FallbackJournal { get { return Path.Combine(Dir, "cfg\\NorveLia\\AzGetOrders", "markplex_errors.txt"); } }

        public string Run(params string[] args)
        {
            // The configuration is saved again on each call, so changes made to Cfg between runs
            // reach the next run.
            string cfg = Path.Combine(Dir, "cfg.dtoago");
            new XDocument(Cfg.ToXElement()).Save(cfg);
            ProcessStartInfo si = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true, UseShellExecute = false };
            si.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AgO.dll"));
            foreach (string a in args)
                si.ArgumentList.Add(a.Replace("{cfg}", cfg));
            // On Linux, .NET resolves the application data folder from XDG_CONFIG_HOME, so the
            // evaluation record and the fallback journal land under Dir/cfg.
            si.Environment["XDG_CONFIG_HOME"] = Path.Combine(Dir, "cfg");
            using (Process p = Process.Start(si))
            {
                // Standard output is read to the end before waiting, so a full pipe can't block
                // the child. The run then has 60 seconds to exit.
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                return output;
            }
        }

    }

    public class AgOTests : AgORunner
    {
        string[] Lines(string ext)
        {
            // GetFiles lists only the top folder, so files moved into in/Imported are not counted.
            return Directory.GetFiles(Path.Combine(Dir, "in"), "*" + ext).SelectMany(File.ReadAllLines).ToArray();
        }

        [Fact]
        public void GoodRunWritesTheThreeFiles()
        {
            // The window runs from 1 to 6 May 2024, given as yyyyMMddHHmmss.
            Run("c={cfg}", "f=20240501000000", "t=20240506000000");
            Assert.False(File.Exists(Cfg.ErrorsJournal));
            // O1's total of 1500.00 equals its two payment lines, 1000.00 + 500.00.
            Assert.Equal(new[] { "O1;S;1500.00", "O2;Pending;20.00", "O3;S;7.00", "O4;Canceled;5.00", "O5;S;9.00" }, Lines(AgOEntity.HeadersExt));
            Assert.Equal(new[] { "O1;A;2", "O1;B;1", "O1;C;1", "O2;D;1", "O3;E;1", "O4;F;1", "O5;G;3" }, Lines(AgOEntity.ItemsExt));
            Assert.Equal(new[] { "O1;1000.00", "O1;500.00" }, Lines(AgOEntity.PaymentExt));
        }

        [Fact]
        public void ImportedOrdersAreLeftOutUnlessUpdate()
        {
            // Moving the first run's files into in/Imported marks those orders as imported for the
            // next run.
            Run("c={cfg}", "f=20240501000000", "t=20240506000000");
            string imp = Path.Combine(Dir, "in", "Imported");
            Directory.CreateDirectory(imp);
            foreach (string f in Directory.GetFiles(Path.Combine(Dir, "in")))
                File.Move(f, Path.Combine(imp, Path.GetFileName(f)));

            Run("c={cfg}", "f=20240501000000", "t=20240602000000");
            // The wider window up to 2 June adds only O7, whose total column is empty.
            Assert.Equal(new[] { "O7;S;" }, Lines(AgOEntity.HeadersExt));
            Assert.Empty(Lines(AgOEntity.ItemsExt));
            Assert.Empty(Lines(AgOEntity.PaymentExt));

            // u also asks for the orders updated in the window
            Run("c={cfg}", "f=20240501000000", "t=20240602000000", "u");
            // Lines also reads the previous run's files, which stay in in/, so these counts cover
            // both runs: the earlier O7 line plus this run's output.
            Assert.Equal(new[] { "O1", "O2", "O3", "O4", "O5", "O7", "O7" }, Lines(AgOEntity.HeadersExt).Select(l => l.Split(';')[0]).OrderBy(k => k));
            Assert.Equal(7, Lines(AgOEntity.ItemsExt).Length);
            Assert.Equal(2, Lines(AgOEntity.PaymentExt).Length);
        }

        [Theory]
        [InlineData("", "Configuration file must be sent as parameter c=...")]
        [InlineData("c={cfg}x", "not found!")]
        [InlineData("c={cfg} f=2024", "Date \"from\" file must be sent as parameter f=YYYYMMDDhhmmss")]
        [InlineData("c={cfg} t=20241340000000", "Date \"to\" file must be sent")]
        [InlineData("c={cfg} f=20240101000000 t=20240601000000", "Date interval can't be greater than 120 days")]
        [InlineData("c={cfg}.bad f=20240501000000 t=20240506000000", "Couldn't load configuration from file")]
        public void ArgumentErrorsReachTheJournal(string args, string message)
        {
            // This unparseable file is what "c={cfg}.bad" points at. An empty args string splits
            // into no arguments at all.
            File.WriteAllText(Path.Combine(Dir, "cfg.dtoago.bad"), "<AgO><unclosed></AgO>");
            Run(args.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            // These errors come before any configuration is loaded, so they must appear in the
            // fallback journal, name the program, and come with zero requests to the service.
            Assert.Contains(message, File.ReadAllText(FallbackJournal));
            Assert.Contains("AgO.dll", File.ReadAllText(FallbackJournal));
            Assert.Equal(0, Svc.Server.Requests);
        }

        [Fact]
        public void ServiceErrorReachesTheConfiguredJournal()
        {
            Cfg.AmazonMWC.MerchantId = "";
            Run("c={cfg}", "f=20240501000000", "t=20240506000000");
            string j = File.ReadAllText(Cfg.ErrorsJournal);
            Assert.Contains("Errors in response from Amazon (Service Exception:", j);
            Assert.Contains("InvalidParameterValue", j);
            Assert.Empty(Directory.GetFiles(Path.Combine(Dir, "in")));
        }

        [Fact]
        public void BadHeaderMappingAndUnwritableFolderAreReported()
        {
            // With the expression changed, no header column holds plain AmazonOrderId, and AgO
            // must report this.
            Cfg.HeadersMapping.MappingList[0].Expression = "AmazonOrderId.ToLower()";
            Run("c={cfg}", "f=20240501000000", "t=20240506000000");
            Assert.Contains("Problems during saving orders to ERP (Header mapping has no column with the expression AmazonOrderId)", File.ReadAllText(Cfg.ErrorsJournal));
            Cfg.HeadersMapping.MappingList[0].Expression = "AmazonOrderId";
            Cfg.ERPInputDir = Path.Combine(Dir, "missing");
            Run("c={cfg}", "f=20240501000000", "t=20240506000000");
            // The journal still holds the first run's entry, so only the text after the last
            // heading is checked for the missing folder.
            Assert.Contains("missing", File.ReadAllText(Cfg.ErrorsJournal).Split("Problems during saving orders to ERP").Last());
        }

        class OldInstall : AgOAppIni
        {
            public void Expire()
            {
                // Backdating the install by 40 days and writing it with Install(true) is expected
                // to put the evaluation past its end.
                Installed = DateTime.Today.AddDays(-40);
                Install(true);
            }
        }

        [Fact]
        public void ExpiredEvaluationStopsBeforeAnyRequest()
        {
            string xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            try
            {
                // The variable is set in this process only while the record is written, so the
                // record goes where Run points the child. It is restored in finally, even if
                // writing throws.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "cfg"));
                new OldInstall().Expire();
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", xdg);
            }
            string output = Run("c={cfg}", "f=20240501000000", "t=20240506000000");
            // The expiry message goes to standard output, and no request is made and no file is
            // written.
            Assert.Contains("Evaluation period exceeded!", output);
            Assert.Equal(0, Svc.Server.Requests);
            Assert.Empty(Directory.GetFiles(Path.Combine(Dir, "in")));
        }

        [Fact]
        public void ConfigurationXmlRoundTrip()
        {
            // Non-default values are set so the round trip covers the source type, database kind,
            // connection string and key type.
            Cfg.iERPSourceType = 2;
            Cfg.iERPDataType = (int)DTOMultiSource.DBKind.Firebird;
            Cfg.ERPConnString = "Database=x";
            Cfg.ItemsMapping.KeyType = 2;
            AgOEntity c = new AgOEntity();
            c.FromXElement(XElement.Parse(Cfg.ToXElement().ToString()));
            Assert.Equal(Cfg.ToXElement().ToString(), c.ToXElement().ToString());
            Assert.Equal("S", c.HeadersMapping.RespElements.Elements[0].Translation[0].erp);
            // An element holding only ERPInputDir changes that one value. The delimiter and the
            // three header mappings keep their earlier values, which shows that missing elements
            // leave fields as they are.
            c.FromXElement(new XElement("AgO", new XElement("ERPInputDir", "d")));
            Assert.Equal("d", c.ERPInputDir);
            Assert.Equal(";", c.ERPFlatColDelim);
            Assert.Equal(3, c.HeadersMapping.MappingList.Count);
            var changed = new System.Collections.Generic.List<string>();
            c.PropertyChanged += (s, a) => changed.Add(a.PropertyName);
            // Dispay is expected to raise PropertyChanged for the configuration's properties,
            // including the account, the source type and the payment mapping.
            c.Dispay();
            Assert.Contains("AmazonMWC", changed);
            Assert.Contains("iERPSourceType", changed);
            Assert.Contains("PaymentMapping", changed);
        }
    }
}
