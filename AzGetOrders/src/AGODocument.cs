/*
 * Edits an order-fetch configuration held in AgO, writes it to an XML file and reads it back, and
 * binds its four sub-entities to the editors of the hosting MainWindow. FileName,
 * DocumentNameOrPath.Text and AgO describe the document currently shown and are changed together.
 * Open only records the chosen path in SelectedFile before handing over to base.Open, and Load
 * reads from that path. Save validates through the hosting DTOWindow first and asks for a path
 * only while FileName is blank. SaveAs reuses Save by blanking FileName for one call.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using MarkplexAmazonData;
using Microsoft.Win32;
using WPFClasses;
using DTOData;
using CaldeVio;
using MarkplexData;

namespace AzGetOrders
{
    public class AGODocument : WPF_Document
    {
        /// <summary>
        /// Blank and Load replace this entity rather than clearing it, so every editor must be
        /// bound again after each replacement.
        /// </summary>
        public AgOEntity AgO = new AgOEntity();
        /// <summary>
        /// Blank means the document has no file yet, which makes Save ask for one.
        /// </summary>
        public string FileName = "";
        /// <summary>
        /// Set by Open's dialog and read by Load; while it is empty, Load returns false without
        /// touching anything.
        /// </summary>
        private string SelectedFile = "";

        /// <summary>
        /// Show which controls are applicable to current data.
        /// </summary>
        public override void ShowStatus()
        {
            base.ShowStatus();

            // Delete button
            CMDelete.Visibility = Visibility.Collapsed;

            // Database required fields
            DependencyObject dep = dtowpf.GetParentOfType(this, typeof(DTOWindow));
            // Outside a DTOWindow the required flags are left as they were.
            if (dep == null)
                return;
            MainWindow window = (MainWindow)dep;
            // The three fields are required only when the database source is checked and the
            // payment mapping has at least one column; with an empty MappingList the else branch
            // runs and they may stay blank. IsChecked is a nullable bool, so == true treats an
            // unset box as unchecked.
            if (window.SRCTPDatabase.IsChecked == true && window.PaymentMapping.MappingList != null && window.PaymentMapping.MappingList.Count > 0)
            {
                dtoctrl.SetIsRequiredMsg(window.PaymentMapping.Table, "Table");
                dtoctrl.SetIsRequired(window.PaymentMapping.Table, true);
                dtoctrl.SetIsRequiredMsg(window.PaymentMapping.Key, "Key field");
                dtoctrl.SetIsRequired(window.PaymentMapping.Key, true);
                dtoctrl.SetIsRequiredMsg(window.PaymentMapping.PKey, "Order key field");
                dtoctrl.SetIsRequired(window.PaymentMapping.PKey, true);
            }
            else
            {
                // Messages are cleared along with the flags so earlier "Table" or "Key field"
                // texts do not linger.
                dtoctrl.SetIsRequiredMsg(window.PaymentMapping.Table, "");
                dtoctrl.SetIsRequired(window.PaymentMapping.Table, false);
                dtoctrl.SetIsRequiredMsg(window.PaymentMapping.Key, "");
                dtoctrl.SetIsRequired(window.PaymentMapping.Key, false);
                dtoctrl.SetIsRequiredMsg(window.PaymentMapping.PKey, "");
                dtoctrl.SetIsRequired(window.PaymentMapping.PKey, false);
            }
        }

        public override bool Save()
        {
            // The edit still pending in the focused box goes into AgO first
            CommitEdit();
            // Validation
            DependencyObject dep = dtowpf.GetParentOfType(this, typeof(DTOWindow));
            // With no host window there is nothing to validate against, so the save is refused
            // rather than writing unchecked data.
            if (dep == null)
                return false;
            // Any validation error stops the save before a file dialog is shown or anything is
            // written.
            if (!((DTOWindow)dep).Validate(false))
            {
                MessageBox.Show("There are errors in data! Fix them and try again.");
                return false;
            }

            // New document
            if (String.IsNullOrWhiteSpace(FileName))
            {
                Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
                dlg.DefaultExt = "dtoago";
                dlg.Filter = "NorveLia Amazon-Get-Orders config (.dtoago)|*.dtoago";
                dlg.FilterIndex = 1;

                if (dlg.ShowDialog() != true)
                    return false;

                // FileName takes the new path before writing, so after a failed write it still
                // holds that path.
                FileName = dlg.FileName;
                DocumentNameOrPath.Text = FileName;
            }

            // Convert data to XML document
            XElement elem = AgO.ToXElement();
            // The root is renamed to AgO whatever name ToXElement gave it; Load reads xml.Root
            // without checking the name.
            elem.Name = "AgO";
            XDocument xml = new XDocument(
                elem
                );

            // Save XML document
            try
            {
                // An existing file at this path is overwritten.
                xml.Save(FileName);
            }
            catch (Exception e)
            {
                MessageBox.Show("Couldn't save configuration to file " + FileName + " (" + e.Message + ")");
                return false;
            }

            // Save in CM
            return base.Save();
        }

        public override bool SaveAs()
        {
            // Blanking FileName forces Save to show the dialog; when Save returns false, through
            // cancel or error, the old path is put back.
            string temp = FileName;
            FileName = "";
            if (!Save())
            {
                FileName = temp;
                return false;
            }
            return true;
        }

        public override bool Open()
        {
            // Choose file
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "NorveLia Amazon-Get-Orders config (.dtoago)|*.dtoago|All Files (*.*)|*.*";
            dlg.FilterIndex = 1;
            dlg.Multiselect = false;

            if (dlg.ShowDialog() != true)
                return false;
            // No file is read here.
            SelectedFile = dlg.FileName;

            return base.Open();
        }

        public override bool Blank()
        {
            // When the base refuses, the current data and file name stay as they are.
            if (!base.Blank())
                return false;

            // File
            FileName = "";
            DocumentNameOrPath.Text = "";

            // Data
            AgO = new AgOEntity();
            AgO.AmazonMWC = new AmazonMWCPropEntity();
            AgO.HeadersMapping = new MarkplexGetMappingEntity();
            // A new document starts with one header column, column 1 named OrderID taken from
            // AmazonOrderId; items and payment mappings start with no columns.
            AgO.HeadersMapping.MappingList.Add(new MarkplexGetMappingColumnEntity() { ColumnNo = 1, Expression = "AmazonOrderId", ColumnName = "OrderID" });
            AgO.ItemsMapping = new MarkplexGetMappingEntity();
            AgO.PaymentMapping = new MarkplexGetMappingEntity();

            // Bind to UI
            DependencyObject dep = dtowpf.GetParentOfType(this, typeof(DTOWindow));
            if (dep != null)
            {
                // Errors left by the previous document would otherwise still be shown against the
                // new data.
                if (((DTOWindow)dep).ValidationErrors != null)
                    ((DTOWindow)dep).ValidationErrors.Clear();
                ((MainWindow)dep).MWC.Bind(AgO.AmazonMWC);
                ((MainWindow)dep).HeaderMapping.Bind(AgO.HeadersMapping);
                ((MainWindow)dep).ItemsMapping.Bind(AgO.ItemsMapping);
                ((MainWindow)dep).PaymentMapping.Bind(AgO.PaymentMapping);
            }
            DataContext = AgO;
            AgO.Dispay();
            return true;
        }

        public override bool Load()
        {
            if (SelectedFile == "")
                return false;

            // File
            AgOEntity shown = AgO;
            // Kept with the entity above so a failed read can put both back.
            string shownFile = FileName;
            FileName = "";
            DocumentNameOrPath.Text = "";

            // Data
            AgO = new AgOEntity();
            AgO.AmazonMWC = new AmazonMWCPropEntity();
            AgO.HeadersMapping = new MarkplexGetMappingEntity();
            AgO.ItemsMapping = new MarkplexGetMappingEntity();
            AgO.PaymentMapping = new MarkplexGetMappingEntity();
            DependencyObject dep = dtowpf.GetParentOfType(this, typeof(DTOWindow));
            if (dep != null && ((DTOWindow)dep).ValidationErrors != null)
                ((DTOWindow)dep).ValidationErrors.Clear();

            // Open XMl
            XDocument xml = null;
            try
            {
                // FileShare.Read lets other programs keep reading the file while it is open here.
                using (FileStream fs = new FileStream(SelectedFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    xml = XDocument.Load(fs);
                    fs.Close();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Couldn't load configuration from file " + SelectedFile + " (" + e.Message + ")");
                // The document shown stays, so a later save writes it and not an empty one
                AgO = shown;
                FileName = DocumentNameOrPath.Text = shownFile;
                return false;
            }

            // Load data
            AgO.FromXElement(xml.Root);

            // Bind to UI
            ((MainWindow)dep).MWC.Bind(AgO.AmazonMWC);
            ((MainWindow)dep).HeaderMapping.Bind(AgO.HeadersMapping);
            ((MainWindow)dep).ItemsMapping.Bind(AgO.ItemsMapping);
            ((MainWindow)dep).PaymentMapping.Bind(AgO.PaymentMapping);
            DataContext = AgO;
            AgO.Dispay();

            // Load
            FileName = SelectedFile;
            DocumentNameOrPath.Text = FileName;
            return base.Load();
        }

        public override void MakeMenu()
        {
            // Menu
            base.MakeMenu();

            // Help
            MenuItem mnuHelpOnline = new MenuItem { Header = "Help ..." };
            // A separator goes before each added item, so Help and About each sit in their own
            // group.
            StatusMenuItem.Items.Add(new Separator());
            mnuHelpOnline.Click += (s, a) =>
            {
                // UseShellExecute lets the shell open the address in the default browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("http://www.norvelia.com/Markplex/AzGetOrders") { UseShellExecute = true });
            };
            StatusMenuItem.Items.Add(mnuHelpOnline);

            // About
            MenuItem mnuAbout = new MenuItem { Header = "About this program ..." };
            StatusMenuItem.Items.Add(new Separator());
            mnuAbout.Click += (s, a) =>
            {
                // Shown modally; the menu click returns once the dialog closes.
                DTOAbout dlg = new DTOAbout(dto.AI);
                dlg.ShowDialog();
            };
            StatusMenuItem.Items.Add(mnuAbout);
        }
    }
}
