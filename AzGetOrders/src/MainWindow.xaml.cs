/*
 * Drives a WPF window that sets where fetched Amazon orders are stored (a flat-file folder or a
 * database), fetches orders for a created or updated date range on a background worker, and passes
 * the result to a review dialog. The constructor reads application settings, binds the controls to
 * Document.AgO and connects the mapping editors to this class's database helper methods.
 * CMAzOrders_Click validates and clamps the dates, runs AmazonDataGet.GetOrders behind a modal
 * progress window, writes the headers, items and payment tables to debug.xml, and then calls
 * ShowResponce. ShowResponce shows ShowResponceDlg, where selecting a header filters the items and
 * payment grids by order key. If the user chooses to save, ShowResponce runs SaveResponseToERP on
 * a second background worker. CMDebugLast_Click reloads debug.xml and sends it through the same
 * ShowResponce path.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Xml.Linq;
using System.IO;

using Microsoft.Win32;

using CaldeVio;
using DTOData;
using DTOMultiSource;
using DTOMultiSourceWPF;
using WPFClasses;
using MarkplexData;
using MarkplexAmazonData;
using PriteLix;

namespace AzGetOrders {
    /// <summary>
    ///   MainWindow.xaml
    /// </summary>
    public partial class MainWindow {
        /// <summary>
        /// Modal dialog that shows the fetched headers, items and payment tables in three read-only
        /// grids. Its Ok field becomes true only when the save button closes it, and ShowResponce
        /// checks that before saving.
        /// </summary>
        public class ShowResponceDlg : DTODialogWindow {
            #region Constructor
                /// <summary>
                /// For each of the three mappings, finds the column whose expression is
                /// AmazonOrderId and uses its ColumnName as that table's key. If none is found, the
                /// key keeps its default s__orderid. A key that ends up empty makes that table's
                /// grid show all rows instead of filtering by the selected header.
                /// </summary>
                public ShowResponceDlg(AgOEntity ago, AmazonDataGetOrdersTables Res) {
                    Title = "Orders";
                    AgO = ago;
                    res = Res;

                    // The expression is trimmed before comparing, so padded entries still match.
                    // FirstOrDefault takes the first match when several columns map the same
                    // expression.
                    MarkplexGetMappingColumnEntity mce = ago.HeadersMapping.MappingList.Where(w => w.Expression.Trim() == "AmazonOrderId").FirstOrDefault();
                    if (mce != null) OKey = mce.ColumnName;

                    mce = ago.ItemsMapping.MappingList.Where(w => w.Expression.Trim() == "AmazonOrderId").FirstOrDefault();
                    if (mce != null) IKey = mce.ColumnName;

                    mce = ago.PaymentMapping.MappingList.Where(w => w.Expression.Trim() == "AmazonOrderId").FirstOrDefault();
                    if (mce != null) PKey = mce.ColumnName;

                    // Seven rows: fixed 27-pixel rows hold the labels and the buttons, and the
                    // three star rows between them share the remaining height equally among the
                    // headers, items and payment grids. The two columns place the save and close
                    // buttons side by side, while each grid spans both.
                    Grid grid = new Grid { Margin = new System.Windows.Thickness(5) };
                    grid.RowDefinitions.Add(new RowDefinition { Height = new System.Windows.GridLength(27) });
                    grid.RowDefinitions.Add(new RowDefinition());
                    grid.RowDefinitions.Add(new RowDefinition { Height = new System.Windows.GridLength(27) });
                    grid.RowDefinitions.Add(new RowDefinition());
                    grid.RowDefinitions.Add(new RowDefinition { Height = new System.Windows.GridLength(27) });
                    grid.RowDefinitions.Add(new RowDefinition());
                    grid.RowDefinitions.Add(new RowDefinition { Height = new System.Windows.GridLength(27) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition());
                    grid.ColumnDefinitions.Add(new ColumnDefinition());

                    grid.Children.Add(new DTOLabel { Content = "Headers:" });
                    grid.Children.Add(HDG);
                    Grid.SetRow(HDG, 1); Grid.SetColumnSpan(HDG, 2);

                    DTOLabel ilbl = new DTOLabel { Content = "Items:" };
                    grid.Children.Add(ilbl);
                    Grid.SetRow(ilbl, 2);
                    grid.Children.Add(IDG);
                    Grid.SetRow(IDG, 3); Grid.SetColumnSpan(IDG, 2);

                    DTOLabel plbl = new DTOLabel { Content = "Payment:" };
                    grid.Children.Add(plbl);
                    Grid.SetRow(plbl, 4);
                    grid.Children.Add(PDG);
                    Grid.SetRow(PDG, 5); Grid.SetColumnSpan(PDG, 2);

                    DTOButton svbtn = new DTOButton { Content = "Save to ERP source", HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                    DTOButton cnclbtn = new DTOButton { Content = "Close", HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                    grid.Children.Add(svbtn);
                    Grid.SetRow(svbtn, 6);
                    grid.Children.Add(cnclbtn);
                    Grid.SetRow(cnclbtn, 6); Grid.SetColumn(cnclbtn, 1);
                    
                    Content = grid;

                    // Columns are generated from the first row of each table only, so a null or
                    // empty table leaves its grid without columns.
                    if (res.Headers != null && res.Headers.Count > 0) {
                        dtowpf.SetDataGridColumnsForExpandoObject(HDG, res.Headers.ElementAt(0));
                    }
                    if (res.Items != null && res.Items.Count > 0) {
                        dtowpf.SetDataGridColumnsForExpandoObject(IDG, res.Items.ElementAt(0));
                    }
                    if (res.Payment != null && res.Payment.Count > 0) {
                        dtowpf.SetDataGridColumnsForExpandoObject(PDG, res.Payment.ElementAt(0));
                    }
                
                    // Headers are always bound to the full table. Items and payments are bound
                    // whole only when their key is empty; otherwise the SelectedOrder setter fills
                    // them with a filtered collection.
                    HDG.SetBinding(DataGrid.ItemsSourceProperty, new System.Windows.Data.Binding("Headers") { Source = res});
                    if(IKey=="")
                        IDG.SetBinding(DataGrid.ItemsSourceProperty, new System.Windows.Data.Binding("Items") { Source = res });
                    if (PKey == "")
                        PDG.SetBinding(DataGrid.ItemsSourceProperty, new System.Windows.Data.Binding("Payment") { Source = res });
                    // The TwoWay binding on SelectedItem resolves against DataContext, which is
                    // set to the dialog on the next line. As a result, every change of the
                    // selected header row runs the SelectedOrder setter.
                    HDG.SetBinding(Selector.SelectedItemProperty, new System.Windows.Data.Binding("SelectedOrder") { Mode = System.Windows.Data.BindingMode.TwoWay });
                    DataContext = this;
                    // Only the save button sets Ok. Closing with the Close button or the window
                    // frame leaves it false, so ShowResponce saves nothing.
                    svbtn.Click += (ss, aa) => { Ok = true; Close(); };
                    cnclbtn.Click += (ss, aa) => { Close(); };
                }
            #endregion Constructor
            #region GetSet Vars
                AgOEntity AgO;
                AmazonDataGetOrdersTables res;
                public bool Ok = false;

                /// <summary>
                /// Column names that match orders across the tables: OKey in headers, IKey in items
                /// and PKey in payments. The constructor replaces each default with the mapped
                /// AmazonOrderId column when one exists.
                /// </summary>
                string OKey = "s__orderid", IKey = "s__orderid", PKey = "s__orderid";
                DTODataGrid HDG = new DTODataGrid { IsReadOnly = true };
                DTODataGrid IDG = new DTODataGrid { IsReadOnly = true };
                DTODataGrid PDG = new DTODataGrid { IsReadOnly = true };
                object selectedorder;
                /// <summary>
                /// When a key is not empty, the items and payments grids are rebuilt for the
                /// selected header, and cleared when there is no usable selection. When a key is
                /// empty, the grid stays bound to the full table.
                /// </summary>
                public object SelectedOrder {
                    get { return selectedorder; }
                    set {
                        selectedorder = value;

                        // A cleared selection, or a header row without the order key column,
                        // empties only the grids that are filtered. Grids bound to full tables are
                        // left as they are.
                        if (value==null) {
                            if (IKey != "") IDG.ItemsSource = null;
                            if (PKey != "") PDG.ItemsSource = null;
                            return;
                        }
                        // The row is treated as a string-keyed dictionary, so the order key is
                        // looked up by column name.
                        IDictionary<string, object> t = (IDictionary<string, object>)value;

                        if (!t.ContainsKey(OKey)) {
                            if (IKey != "") IDG.ItemsSource = null;
                            if (PKey != "") PDG.ItemsSource = null;
                            return;
                        }

                        // Keys are compared as strings, so a header value of the int 123 matches
                        // an item value "123". For example, with OKey and IKey both s__orderid, a
                        // header whose s__orderid is 111-222 keeps only the item rows whose
                        // s__orderid reads 111-222.
                        string skey = t[OKey].ToString();

                        // A new collection is built on every selection, so the source tables in
                        // res are never changed. Item rows without the IKey column are skipped.
                        // When res.Items is null, the grid keeps whatever it showed before.
                        if (IKey != "" && res.Items != null) {
                            ObservableCollection<object> items = new ObservableCollection<object>();
                            foreach (dynamic i in res.Items) {
                                IDictionary<string, object> id = (IDictionary<string, object>)i;
                                if (id.ContainsKey(IKey) && id[IKey].ToString() == skey) {
                                    items.Add(i);
                                }
                            }
                            IDG.ItemsSource = items;
                        }

                        // Payments are filtered the same way with PKey, independently of the items
                        // pass.
                        if (PKey != "" && res.Payment != null) {
                            ObservableCollection<object> pmnts = new ObservableCollection<object>();
                            foreach (dynamic p in res.Payment) {
                                IDictionary<string, object> pd = (IDictionary<string, object>)p;
                                if (pd.ContainsKey(PKey) && pd[PKey].ToString() == skey) {
                                    pmnts.Add(p);
                                }
                            }
                            PDG.ItemsSource = pmnts;
                        }
                    }
                }
            #endregion GetSet Vars
        }

        #region Constructor
            /// <summary>
            /// Settings are read before InitializeComponent, and InputKeyFunc is assigned first so
            /// it is already in place when ReadData runs. If ReadData fails, its message (if any)
            /// is shown and the window closes without building its controls or setting dto.AI.
            /// </summary>
            public MainWindow() {
                AgOAppIni ai = new AgOAppIni();
                ai.InputKeyFunc = dtowpf.InputKey;
                if (!ai.ReadData()) {
                    if (!string.IsNullOrWhiteSpace(ai.Message))
                        System.Windows.MessageBox.Show(ai.Message);
                    Close();
                    return;
                }
                // dto.AI must be set here because later code calls dto.AI.GetAppName to find the
                // data folder for debug.xml.
                dto.AI = ai;

                InitializeComponent();

                MWC.Bind(Document.AgO.AmazonMWC);

                FlatSource.ctrInputDir.CaptWidth = new System.Windows.GridLength(100);

                ErrorsJournal.SetIsRequiredMsg("Errors journal file"); ErrorsJournal.SetIsRequired(true);
                ErrorsJournal.SetBinding(System.Windows.Controls.TextBox.TextProperty, new System.Windows.Data.Binding("ErrorsJournal") { Mode = System.Windows.Data.BindingMode.TwoWay });

                // Choosing the flat source makes its folder and three delimiters required, makes
                // the table and key fields of the mappings optional, and hides table properties in
                // all three mapping editors. The matching Unchecked handler only clears the flat
                // requirements; the other radio button's Checked handler sets its own.
                SRCTPFlat.Checked += (s, a) => {
                    FlatSource.IsEnabled = true;
                    FlatSource.ctrInputDir.txFolder.SetIsRequiredMsg("Input folder"); FlatSource.ctrInputDir.txFolder.SetIsRequired(true);
                    FlatSource.txColumnDelemiter.SetIsRequiredMsg("Column delimiter"); FlatSource.txColumnDelemiter.SetIsRequired(true);
                    FlatSource.txRowDelemiter.SetIsRequiredMsg("Row delimiter"); FlatSource.txRowDelemiter.SetIsRequired(true);
                    FlatSource.txEnumDelimiter.SetIsRequiredMsg("Enum delimiter"); FlatSource.txEnumDelimiter.SetIsRequired(true);

                    HeaderMapping.Table.SetIsRequiredMsg(""); HeaderMapping.Table.SetIsRequired(false);
                    HeaderMapping.Key.SetIsRequiredMsg(""); HeaderMapping.Key.SetIsRequired(false);
                    ItemsMapping.Table.SetIsRequiredMsg(""); ItemsMapping.Table.SetIsRequired(false);
                    ItemsMapping.Key.SetIsRequiredMsg(""); ItemsMapping.Key.SetIsRequired(false);
                    ItemsMapping.PKey.SetIsRequiredMsg(""); ItemsMapping.PKey.SetIsRequired(false);

                    Document.ShowStatus();
                    HeaderMapping.HideTableProperties();
                    ItemsMapping.HideTableProperties();
                    PaymentMapping.HideTableProperties();
                };
                SRCTPFlat.Unchecked += (s, a) => {
                    FlatSource.IsEnabled = false;
                    FlatSource.ctrInputDir.txFolder.SetIsRequiredMsg(""); FlatSource.ctrInputDir.txFolder.SetIsRequired(false);
                    FlatSource.txColumnDelemiter.SetIsRequiredMsg(""); FlatSource.txColumnDelemiter.SetIsRequired(false);
                    FlatSource.txRowDelemiter.SetIsRequiredMsg(""); FlatSource.txRowDelemiter.SetIsRequired(false);
                    FlatSource.txEnumDelimiter.SetIsRequiredMsg(""); FlatSource.txEnumDelimiter.SetIsRequired(false);
                };
                // Both source radio buttons bind to iERPSourceType through
                // RadioBoolToIntConverter, with parameter 1 for flat and 2 for database. The
                // handlers are attached before DataContext is set further down. That way the value
                // loaded from the document raises Checked at startup and applies the matching
                // required flags.
                SRCTPFlat.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("iERPSourceType") { Converter = new RadioBoolToIntConverter(), ConverterParameter = 1, Mode = System.Windows.Data.BindingMode.TwoWay });

                // The database choice requires a connection string, table and key fields for
                // headers and items, and an order key field for items. It then shows table
                // properties in all three mapping editors.
                SRCTPDatabase.Checked += (s, a) => {
                    DBSource.IsEnabled = true;
                    DBSource.ConnString.SetIsRequiredMsg("Connection string"); DBSource.ConnString.SetIsRequired(true);

                    HeaderMapping.Table.SetIsRequiredMsg("Table"); HeaderMapping.Table.SetIsRequired(true);
                    HeaderMapping.Key.SetIsRequiredMsg("Key field"); HeaderMapping.Key.SetIsRequired(true);

                    ItemsMapping.Table.SetIsRequiredMsg("Table"); ItemsMapping.Table.SetIsRequired(true);
                    ItemsMapping.Key.SetIsRequiredMsg("Key field"); ItemsMapping.Key.SetIsRequired(true);
                    ItemsMapping.PKey.SetIsRequiredMsg("Order key field"); ItemsMapping.PKey.SetIsRequired(true);

                    Document.ShowStatus();
                    HeaderMapping.ShowTableProperties();
                    ItemsMapping.ShowTableProperties();
                    PaymentMapping.ShowTableProperties();
                };
                SRCTPDatabase.Unchecked += (s, a) => {
                    DBSource.IsEnabled = false;
                    DBSource.ConnString.SetIsRequiredMsg(""); DBSource.ConnString.SetIsRequired(false);
                };
                SRCTPDatabase.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("iERPSourceType") { Converter = new RadioBoolToIntConverter(), ConverterParameter = 2, Mode = System.Windows.Data.BindingMode.TwoWay });

                FlatSource.ctrInputDir.txFolder.SetBinding(System.Windows.Controls.TextBox.TextProperty, new System.Windows.Data.Binding("ERPInputDir") { Mode = System.Windows.Data.BindingMode.TwoWay });
                FlatSource.txColumnDelemiter.SetBinding(System.Windows.Controls.TextBox.TextProperty, new System.Windows.Data.Binding("ERPFlatColDelim") { Mode = System.Windows.Data.BindingMode.TwoWay });

                DBSource.DBType.SetBinding(WPFDatabaseType.DBTypeIntProperty, new System.Windows.Data.Binding("iERPDataType") { Mode = System.Windows.Data.BindingMode.TwoWay });
                DBSource.ConnString.SetBinding(System.Windows.Controls.TextBox.TextProperty, new System.Windows.Data.Binding("ERPConnString") { Mode = System.Windows.Data.BindingMode.TwoWay });
                // The database control calls DMultiSrcWPF to test connections and list databases,
                // and calls a BrowseTable overload of this class to browse tables.
                DBSource.TestConnectionString = DMultiSrcWPF.TestConnection;
                DBSource.GetDatabaseList = DMultiSrcWPF.GetDBList;
                DBSource.BrowseTable = BrowseTable;

                // From here on, every binding above that has no explicit Source resolves against
                // Document.AgO.
                DataContext = Document.AgO;

                // Each mapping editor gets its list of available order fields from AmazonMapping.
                // CMAzOrders_Click builds the same lists again for the fetch.
                HeaderMapping.GetEls = () => {
                    return AmazonMapping.CreateOrderHeaderFieldsList();
                };
                ItemsMapping.GetEls = () => {
                    return AmazonMapping.CreateOrderItemFieldsList();
                };
                PaymentMapping.GetEls = () => {
                    return AmazonMapping.CreateOrderPaymentFieldsList();
                };
                // Items and payments each show an extra key field labeled Order key; headers do
                // not.
                ItemsMapping.PKeyName.Content = "Order key"; ItemsMapping.ShowPKey();
                PaymentMapping.PKeyName.Content = "Order key"; PaymentMapping.ShowPKey();
                HeaderMapping.Bind(Document.AgO.HeadersMapping);
                ItemsMapping.Bind(Document.AgO.ItemsMapping);
                PaymentMapping.Bind(Document.AgO.PaymentMapping);

                // The mapping editors use this window's database helpers, which always read the
                // connection string and database type currently entered in DBSource.
                HeaderMapping.GetTablesList = GetTablesList;
                HeaderMapping.GetFieldsList = GetFieldsList;
                HeaderMapping.BrowseTable = BrowseTable;
                ItemsMapping.GetTablesList = GetTablesList;
                ItemsMapping.GetFieldsList = GetFieldsList;
                ItemsMapping.BrowseTable = BrowseTable;
                PaymentMapping.GetTablesList = GetTablesList;
                PaymentMapping.GetFieldsList = GetFieldsList;
                PaymentMapping.BrowseTable = BrowseTable;

                // The default range runs from yesterday 00:00:00 through today 23:59:59:
                // Today.AddDays(1) is tomorrow at midnight, and AddSeconds(-1) steps back one
                // second. The created and updated pickers start with the same range.
                AzOrderCreatedFrom.SelectedDate = DateTime.Today.AddDays(-1);
                AzOrderCreatedTo.SelectedDate = DateTime.Today.AddDays(1).AddSeconds(-1);
                AzOrderUpdatedFrom.SelectedDate = DateTime.Today.AddDays(-1);
                AzOrderUpdatedTo.SelectedDate = DateTime.Today.AddDays(1).AddSeconds(-1);

                // Adds a button to the database source panel that opens the SQL command runner
                // through ExecSqlCmd.
                DTOImageTextButton itb = new DTOImageTextButton("pack://application:,,,/WPFClasses;component/Images/Run.png", "Execute SQL command ...");
                itb.Click += (s, a) => {
                    ExecSqlCmd();
                };
                DBSource.SPButtons.Children.Add(itb);

                // Closing is cancelled whenever CheckChanges returns false, which keeps the window
                // open. If there is no Document, the window closes without the check.
                Closing += (s, a) => {
                    if (Document != null)
                        if (!Document.CheckChanges()) {
                            a.Cancel = true;
                            return; 
                        }
                };
            }
        #endregion  Constructor
        /// <summary>
        /// Checked and Unchecked can fire during InitializeComponent, before the date pickers are
        /// assigned, hence the null guard.
        /// </summary>
        private void RBCreateDates_Checked(object sender, System.Windows.RoutedEventArgs e) {
            if (AzOrderCreatedFrom == null) return;
            AzOrderCreatedFrom.IsEnabled = true;
            AzOrderCreatedTo.IsEnabled = true;
        }

        private void RBCreateDates_Unchecked(object sender, System.Windows.RoutedEventArgs e) {
            if (AzOrderCreatedFrom == null) return;
            AzOrderCreatedFrom.IsEnabled = false;
            AzOrderCreatedTo.IsEnabled = false;
        }

        private void RBUpdateDates_Checked(object sender, System.Windows.RoutedEventArgs e) {
            if (AzOrderCreatedFrom == null) return;
            AzOrderUpdatedFrom.IsEnabled = true;
            AzOrderUpdatedTo.IsEnabled = true;
        }

        private void RBUpdateDates_Unchecked(object sender, System.Windows.RoutedEventArgs e) {
            if (AzOrderCreatedFrom == null) return;
            AzOrderUpdatedFrom.IsEnabled = false;
            AzOrderUpdatedTo.IsEnabled = false;
        }

        /// <summary>
        /// Runs the whole fetch in order: form validation, date checks for whichever range radio is
        /// checked, clamping, and then a background fetch behind a modal progress window.
        /// </summary>
        private void CMAzOrders_Click(object sender, System.Windows.RoutedEventArgs e) {
            if (!Validate()) {
                System.Windows.MessageBox.Show("There are errors in data! Fix them and try again."); return;
            }

            // Each checked range needs both dates, an end no earlier than the start, and a span of
            // at most 120 days. For example, 1 March to 30 June spans 121 days and is rejected.
            // The first failing check shows a message and focuses the matching picker.
            if (RBCreateDates.IsChecked == true) {
                if (AzOrderCreatedFrom.SelectedDate == null) {
                    System.Windows.MessageBox.Show("Enter \"Created\" start date!");
                    AzOrderCreatedFrom.Focus();
                    return;
                }
                if (AzOrderCreatedTo.SelectedDate == null) {
                    System.Windows.MessageBox.Show("Enter \"Created\" end date!");
                    AzOrderCreatedTo.Focus();
                    return;
                }
                if (AzOrderCreatedTo.SelectedDate < AzOrderCreatedFrom.SelectedDate) {
                    System.Windows.MessageBox.Show("Start Date must be earlier than End Date!");
                    AzOrderCreatedFrom.Focus();
                    return;
                }
                if ((AzOrderCreatedTo.SelectedDate.Value - AzOrderCreatedFrom.SelectedDate.Value).TotalDays > 120) {
                    System.Windows.MessageBox.Show("Date interval can't be greater than 120 days !");
                    AzOrderCreatedFrom.Focus();
                    return;
                }
            }

            if (RBUpdateDates.IsChecked == true) {
                if (AzOrderUpdatedFrom.SelectedDate == null) {
                    System.Windows.MessageBox.Show("Enter \"Updated\" start date!");
                    AzOrderUpdatedFrom.Focus();
                    return;
                }
                if (AzOrderUpdatedTo.SelectedDate == null) {
                    System.Windows.MessageBox.Show("Enter \"Updated\" end date!");
                    AzOrderUpdatedTo.Focus();
                    return;
                }
                if (AzOrderUpdatedTo.SelectedDate < AzOrderUpdatedFrom.SelectedDate) {
                    System.Windows.MessageBox.Show("Start Date must be earlier than End Date!");
                    AzOrderUpdatedFrom.Focus();
                    return;
                }
                if ((AzOrderUpdatedTo.SelectedDate.Value - AzOrderUpdatedFrom.SelectedDate.Value).TotalDays > 120) {
                    System.Windows.MessageBox.Show("Date interval can't be greater than 120 days !");
                    AzOrderUpdatedFrom.Focus();
                    return;
                }
            }

            // The updated range is used only when its radio is checked; otherwise the created
            // range is taken. The updates flag passed to the worker follows the same radio.
            DateTime DFrom = (RBUpdateDates.IsChecked != true) ? AzOrderCreatedFrom.SelectedDate.Value : AzOrderUpdatedFrom.SelectedDate.Value;
            DateTime DTo = (RBUpdateDates.IsChecked != true) ? AzOrderCreatedTo.SelectedDate.Value : AzOrderUpdatedTo.SelectedDate.Value;

            // The end is clamped to three minutes before now. If that puts the start after the
            // end, the start becomes 13 minutes before the end. For example, fetched at 00:02, DTo
            // becomes 23:59 of the previous day; a start chosen as today 00:00 then exceeds it and
            // moves to 23:46 of the previous day.
            if (DTo > DateTime.Now.AddMinutes(-3)) DTo = DateTime.Now.AddMinutes(-3); // amazon don't give orders with date interval to late
            if (DFrom > DTo) DFrom = DTo.AddMinutes(-13);

            ProgressW progress = new ProgressW("pack://application:,,,/MarkplexLib;component/Images/Markplex.png", true, false);
            // WorkerReportsProgress must be true, or the ReportProgress call in the callback
            // throws InvalidOperationException.
            BackgroundWorker bgw = new BackgroundWorker() { WorkerReportsProgress = true };
            bgw.DoWork += (s, a) => {
                // The worker reads its inputs by position from the object array passed to
                // RunWorkerAsync: document, start, end, updates flag. Changing one side requires
                // changing the other to match.
                AgOEntity ago = (AgOEntity)((object[])a.Argument)[0];
                DateTime Df = (DateTime)((object[])a.Argument)[1];
                DateTime Dt = (DateTime)((object[])a.Argument)[2];
                bool updates = (bool)((object[])a.Argument)[3];

                // The callback's second argument becomes ProgressPercentage and its first becomes
                // UserState. ProgressChanged therefore receives a current order count and a total,
                // not a percentage.
                a.Result = AmazonDataGet.GetOrders(ago.AmazonMWC, AmazonMapping.CreateOrderHeaderFieldsList(), ago.HeadersMapping, AmazonMapping.CreateOrderItemFieldsList(), ago.ItemsMapping, AmazonMapping.CreateOrderPaymentFieldsList(), Document.AgO.PaymentMapping, Df, Dt, updates, (steps, step) => { bgw.ReportProgress(step, steps); });
            };
            bgw.ProgressChanged += (b, o) => {
                // Maximum is updated only when UserState is an int. The label is computed from
                // these counts; for example, value 3 with maximum 12 shows "25% (3 of 12 orders)".
                if (o.UserState is int) {
                    progress.PBar.Maximum = (int)o.UserState;
                }
                progress.PBar.Value = o.ProgressPercentage;
                progress.ProgressStep.Content = Math.Round((progress.PBar.Value * 100) / progress.PBar.Maximum).ToString().Trim() + "% (" + progress.PBar.Value.ToString() + " of " + progress.PBar.Maximum.ToString() + " orders)";
                progress.UpdateLayout();
            };
            bgw.RunWorkerCompleted += (s, a) => {
                progress.Close();
                // A result with ErrorMessage set stops here and nothing is written. Otherwise the
                // tables are serialized under an aresp root as headers, items and payment
                // elements, each one only when its table is not null.
                if (a.Error == null && a.Result is AmazonDataGetOrdersTables) {
                    AmazonDataGetOrdersTables res = (AmazonDataGetOrdersTables)a.Result;
                    if (!string.IsNullOrWhiteSpace(res.ErrorMessage)) {
                        System.Windows.MessageBox.Show(res.ErrorMessage);
                        return;
                    }
                    XDocument doc = new XDocument();
                    XElement rt = new XElement("aresp");
                    if (res.Headers != null) {
                        XElement r = res.Headers.OCollectionOfExpandoObjectToXElement();
                        r.Name = "headers";
                        rt.Add(r);
                    }
                    if (res.Items != null) {
                        XElement i = res.Items.OCollectionOfExpandoObjectToXElement();
                        i.Name = "items";
                        rt.Add(i);
                    }
                    if (res.Payment != null) {
                        XElement p = res.Payment.OCollectionOfExpandoObjectToXElement();
                        p.Name = "payment";
                        rt.Add(p);
                    }

                    // debug.xml goes to the application's data folder and is overwritten on every
                    // successful fetch. CMDebugLast_Click reads this same file back.
                    string folder = dto.GetDataFolder(dto.AI.GetAppName());
                    if (!folder.EndsWith("\\")) folder += "\\";
                    folder += "debug.xml";
                    doc.Add(rt);
                    doc.Save(folder);
                    // The updates flag is read from the radio button again here, after the fetch,
                    // and passed on to the save step.
                    ShowResponce(res, (RBUpdateDates.IsChecked == true));
                    return;
                }
                // An exception thrown inside GetOrders arrives here as a.Error. Any other outcome
                // without a usable result shows a generic message.
                if (a.Error != null && !string.IsNullOrWhiteSpace(a.Error.Message)) System.Windows.MessageBox.Show(a.Error.Message);
                else System.Windows.MessageBox.Show("Unknown error!");
            };
            // The worker starts from the progress window's Loaded event, so the modal window is on
            // screen before work begins. ShowDialog below blocks until RunWorkerCompleted closes
            // it.
            progress.Loaded += (s, a) => {
                bgw.RunWorkerAsync(new object[] { Document.AgO, DFrom, DTo, (RBUpdateDates.IsChecked == true) });
            };
            progress.ShowDialog();
        }

        /// <summary>
        /// Lets the user review res. Only if the dialog was closed with the save button does it
        /// write res through Document.AgO.SaveResponseToERP on a background worker, passing the
        /// updates flag along.
        /// </summary>
        public void ShowResponce(AmazonDataGetOrdersTables res, bool updates) {
            ShowResponceDlg dlg = new ShowResponceDlg(Document.AgO, res);
            dlg.ShowDialog();
            if (!dlg.Ok) return;

            ProgressW progress = new ProgressW("pack://application:,,,/MarkplexLib;component/Images/Markplex.png", true, false);
            BackgroundWorker bgw = new BackgroundWorker();
            bgw.DoWork += (s, a) => {
                AmazonDataGetOrdersTables e = (AmazonDataGetOrdersTables)a.Argument;

                string resmess = Document.AgO.SaveResponseToERP(e, updates);
                // A null or blank message is normalized to an empty string, so the completed
                // handler can call ToString on the result.
                if (!string.IsNullOrWhiteSpace(resmess)) a.Result = resmess; else a.Result = "";
            };
            // An exception thrown in DoWork arrives as a.Error; a.Result would rethrow it, so it is
            // read only when there is none.
            bgw.RunWorkerCompleted += (s, a) => {
                progress.Close();
                if (a.Error != null) System.Windows.MessageBox.Show(a.Error.Message);
                else if (!string.IsNullOrWhiteSpace(a.Result.ToString())) System.Windows.MessageBox.Show(a.Result.ToString());
            };
            progress.Loaded += (s, a) => {
                bgw.RunWorkerAsync(res);
            };
            progress.ShowDialog();
        }

        /// <summary>
        /// Used by the mapping editors. With no connection string, it switches PageFrame to its
        /// first tab, focuses the connection string box and returns null; otherwise it lists the
        /// tables of the entered database.
        /// </summary>
        public List<string> GetTablesList() {
            if (string.IsNullOrWhiteSpace(DBSource.ConnString.Text)) {
                System.Windows.MessageBox.Show("Enter or build a connection string");
                PageFrame.SelectedIndex = 0;
                System.Threading.Thread.CurrentThread.Join(10);
                DBSource.ConnString.Focus();
                return null;
            }

            return DMultiSrcWPF.GetTablesList(DBSource.DBType.DBType, DBSource.ConnString.Text);
        }
        /// <summary>
        /// Uses the same guard as GetTablesList and returns null without a connection string;
        /// otherwise it lists the columns of table.
        /// </summary>
        public List<string> GetFieldsList(string table) {
            if (string.IsNullOrWhiteSpace(DBSource.ConnString.Text)) {
                System.Windows.MessageBox.Show("Enter or build a connection string");
                PageFrame.SelectedIndex = 0;
                DBSource.ConnString.Focus();
                return null;
            }

            return DMultiSrcWPF.GetFieldsList(DBSource.DBType.DBType, DBSource.ConnString.Text, table);
        }

        /// <summary>
        /// Opens a browse view of table over a new connection. A failure to connect or open is
        /// shown to the user and ends the call. Once the connection is open, the using block
        /// disposes it after BrowseFilterSelect returns, even if that call throws.
        /// </summary>
        public void BrowseTable(string table) {
            if (string.IsNullOrWhiteSpace(DBSource.ConnString.Text)) {
                System.Windows.MessageBox.Show("Enter or build a connection string");
                PageFrame.SelectedIndex = 0;
                DBSource.ConnString.Focus();
                return;
            }
            System.Data.Common.DbConnection con = null;
            try {
                con = DMultiSrc.Connect(DBSource.DBType.DBType, DBSource.ConnString.Text);
                con.Open();
            }
            catch (Exception e) {
                System.Windows.MessageBox.Show("Couldn't connect to ERP datasource! (" + dto.GetExceptionMessage(e) + ")");
                return;
            }

            using (System.Data.Common.DbConnection connection = con) {
                DMultiSrcWPF.BrowseFilterSelect(connection, table.Trim(), table.Trim(), "");
            }
        }

        /// <summary>
        /// Version without a table name: it lists the tables, returns silently when the list is
        /// null or empty, and lets the user pick one. A blank pick does nothing; otherwise the
        /// table is browsed the same way as in BrowseTable(string).
        /// </summary>
        public void BrowseTable() {
            if (string.IsNullOrWhiteSpace(DBSource.ConnString.Text)) {
                System.Windows.MessageBox.Show("Enter or build a connection string");
                PageFrame.SelectedIndex = 0;
                DBSource.ConnString.Focus();
                return;
            }

            List<string> lst = DMultiSrcWPF.GetTablesList(DBSource.DBType.DBType, DBSource.ConnString.Text);
            if (lst == null || lst.Count == 0) return;

            string table = dtowpf.SelectFromListOfStrings(lst, "Select a table", 300, 500);

            if (!string.IsNullOrWhiteSpace(table)) {
                System.Data.Common.DbConnection con = null;
                try {
                    con = DMultiSrc.Connect(DBSource.DBType.DBType, DBSource.ConnString.Text);
                    con.Open();
                }
                catch (Exception e) {
                    System.Windows.MessageBox.Show("Couldn't connect to ERP datasource! (" + dto.GetExceptionMessage(e) + ")");
                    return;
                }

                using (System.Data.Common.DbConnection connection = con) {
                    DMultiSrcWPF.BrowseFilterSelect(connection, table.Trim(), table.Trim(), "");
                }
            }
        }

        /// <summary>
        /// Requires only a connection string; the database type comes from the DBSource control.
        /// </summary>
        public void ExecSqlCmd() {
            if (string.IsNullOrWhiteSpace(DBSource.ConnString.Text)) {
                System.Windows.MessageBox.Show("Enter connection string!");
                    DBSource.ConnString.Focus();
                return;
            }
            DMultiSrcWPF.ExecSqlCmd(DBSource.DBType.DBType, DBSource.ConnString.Text);
        }

        /// <summary>
        /// Replays the last saved fetch. It rebuilds the tables from the headers, items and payment
        /// elements of debug.xml, leaving a table null when its element is missing. The result is
        /// shown through ShowResponce with updates set to false. If the file is missing, it does
        /// nothing.
        /// </summary>
        private void CMDebugLast_Click(object sender, System.Windows.RoutedEventArgs e) {
            string folder = dto.GetDataFolder(dto.AI.GetAppName());
            if (!folder.EndsWith("\\")) folder += "\\";
            folder += "debug.xml";
            if (!File.Exists(folder)) return;

            XDocument doc = XDocument.Load(folder);
            XElement rt = doc.Root;
            AmazonDataGetOrdersTables res = new AmazonDataGetOrdersTables();
            XElement t = rt.Element("headers");
            if (t != null) res.Headers = t.OCollectionOfExpandoObjectFromXElement();
            t = rt.Element("items");
            if (t != null) res.Items = t.OCollectionOfExpandoObjectFromXElement();
            t = rt.Element("payment");
            if (t != null) res.Payment = t.OCollectionOfExpandoObjectFromXElement();
            ShowResponce(res, false);
        }

        /// <summary>
        /// Picks the errors journal file path. Setting Text from code does not update the bound
        /// property until the binding's trigger fires, so UpdateSource pushes the new path into
        /// ErrorsJournal at once. SetModified then marks the document as changed.
        /// </summary>
        private void CMErrJ_Click(object sender, System.Windows.RoutedEventArgs e) {
            SaveFileDialog sfd = new SaveFileDialog() {
                Title = "Errors journal", DefaultExt = "dtompej",
                Filter = "NorveLia Markplex errors journal (.dtompej)|*.dtompej|All Files (*.*)|*.*", FileName = ErrorsJournal.Text
            };

            if (sfd.ShowDialog() == true) {
                ErrorsJournal.Text = sfd.FileName;
                System.Windows.Data.BindingExpression be = ErrorsJournal.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty);
                if (be != null) {
                    be.UpdateSource();
                }
                Document.SetModified(this);
            }
        }
    }
}
