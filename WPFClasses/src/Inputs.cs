using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using DTOMultiSource;

namespace WPFClasses
{
    /// <summary>
    /// A date with its time of day (HH:mm:ss).
    /// </summary>
    public class DTODateTimePicker : Grid
    {
        /// <summary>
        /// Two-way by default, so a plain binding gets the picked value back; every change of the
        /// value is redrawn into the two parts through Show.
        /// </summary>
        public static readonly DependencyProperty SelectedDateProperty = DependencyProperty.Register("SelectedDate", typeof(DateTime?), typeof(DTODateTimePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (s, a) => ((DTODateTimePicker)s).Show()));

        public DateTime? SelectedDate
        {
            get { return (DateTime?)GetValue(SelectedDateProperty); }
            set { SetValue(SelectedDateProperty, value); }
        }

        public DatePicker DatePart = new DatePicker();
        public DTOTextBox TimePart = new DTOTextBox { Width = 60, VerticalContentAlignment = VerticalAlignment.Center };
        /// <summary>
        /// Set while Show fills the parts: setting DatePart raises SelectedDateChanged, and Take
        /// would then rebuild the value from the new date and the old time text and overwrite it.
        /// </summary>
        bool showing = false;

        public DTODateTimePicker()
        {
            ColumnDefinitions.Add(new ColumnDefinition());
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Children.Add(DatePart);
            Children.Add(TimePart);
            SetColumn(TimePart, 1);
            DatePart.SelectedDateChanged += (s, a) => Take();
            // The time is taken only when its box loses focus, not while typing.
            TimePart.LostFocus += (s, a) => Take();
        }

        void Show()
        {
            showing = true;
            DatePart.SelectedDate = SelectedDate == null ? (DateTime?)null : SelectedDate.Value.Date;
            // The text always has seconds: a value at 14:05 shows as "14:05:00".
            TimePart.Text = SelectedDate == null ? "" : SelectedDate.Value.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            showing = false;
        }

        void Take()
        {
            if (showing) return;
            TimeSpan t;
            // Empty or unreadable time text counts as midnight, so the date alone is kept.
            if (!TimeSpan.TryParse(TimePart.Text, CultureInfo.InvariantCulture, out t)) t = TimeSpan.Zero;
            // Without a date the value is null whatever the time box holds.
            SelectedDate = DatePart.SelectedDate == null ? (DateTime?)null : DatePart.SelectedDate.Value.Date + t;
        }
    }

    /// <summary>
    /// A folder: its caption, its text and a button that picks it.
    /// </summary>
    public class WPFFolderChooser : WPF_UserControlGrid
    {
        public DTOLabel Caption = new DTOLabel { Content = "Folder" };
        public DTOTextBox txFolder = new DTOTextBox { VerticalContentAlignment = VerticalAlignment.Center };
        public DTOButton CMBrowse = new DTOButton { Content = "...", Width = 20 };

        /// <summary>
        /// Width of the caption column, so the captions of several choosers can be lined up.
        /// </summary>
        public GridLength CaptWidth
        {
            get { return ColumnDefinitions[0].Width; }
            set { ColumnDefinitions[0].Width = value; }
        }

        public WPFFolderChooser()
        {
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition());
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Children.Add(Caption);
            Children.Add(txFolder);
            Children.Add(CMBrowse);
            SetColumn(txFolder, 1);
            SetColumn(CMBrowse, 2);
            CMBrowse.Click += (s, a) =>
            {
                Microsoft.Win32.OpenFolderDialog dlg = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = txFolder.Text };
                // ShowDialog gives false or null when cancelled; then nothing changes.
                if (dlg.ShowDialog() != true) return;
                txFolder.Text = dlg.FolderName;
                // With the default trigger, Text set from code reaches the bound source only when
                // the box loses focus, which it never had here, so it is pushed now; be is null
                // when unbound.
                var be = txFolder.GetBindingExpression(TextBox.TextProperty);
                if (be != null) be.UpdateSource();
                // the button has the focus, so the document's own edit watch doesn't see this
                SetModified(this);
            };
        }
    }

    /// <summary>
    /// The settings of an exchange through flat files: the input folder and the delimiters.
    /// </summary>
    public class WPFFlatExchange : Grid
    {
        public WPFFolderChooser ctrInputDir = new WPFFolderChooser();
        public DTOTextBox txColumnDelemiter = new DTOTextBox { Text = "," };
        /// <summary>
        /// Four characters, a backslash, r, a backslash and n, not a line break, so the box can
        /// show them.
        /// </summary>
        public DTOTextBox txRowDelemiter = new DTOTextBox { Text = "\\r\\n" };
        public DTOTextBox txEnumDelimiter = new DTOTextBox { Text = "|" };

        public WPFFlatExchange()
        {
            ctrInputDir.Caption.Content = "Input folder";
            Children.Add(ctrInputDir);
            // Row 0 spans the six columns the loop below adds.
            SetColumnSpan(ctrInputDir, 6);
            RowDefinitions.Add(new RowDefinition());
            RowDefinitions.Add(new RowDefinition());
            string[] names = { "Column delimiter", "Row delimiter", "Enum delimiter" };
            TextBox[] boxes = { txColumnDelemiter, txRowDelemiter, txEnumDelimiter };
            for (int i = 0; i < 3; i++)
            {
                ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                ColumnDefinitions.Add(new ColumnDefinition());
                DTOLabel l = new DTOLabel { Content = names[i] };
                Children.Add(l);
                SetRow(l, 1);
                // Pair i takes column 2i (label, auto width) and 2i+1 (box, star width): the row
                // delimiter label sits in column 2, its box in 3.
                SetColumn(l, i * 2);
                Children.Add(boxes[i]);
                SetRow(boxes[i], 1);
                SetColumn(boxes[i], i * 2 + 1);
            }
        }
    }

    /// <summary>
    /// The kind of database (DBType), also as an int (DBTypeIntProperty) for a binding.
    /// </summary>
    public class WPFDatabaseType : ComboBox
    {
        /// <summary>
        /// Kept as int for a binding; the callback runs only when the value really changes, so the
        /// echo through SelectionChanged, DBType and back to SelectedItem stops after one round.
        /// </summary>
        public static readonly DependencyProperty DBTypeIntProperty = DependencyProperty.Register("DBTypeInt", typeof(int), typeof(WPFDatabaseType),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (s, a) => ((WPFDatabaseType)s).SelectedItem = (DBKind)(int)a.NewValue));

        public int DBTypeInt
        {
            get { return (int)GetValue(DBTypeIntProperty); }
            set { SetValue(DBTypeIntProperty, value); }
        }

        public DBKind DBType
        {
            get { return (DBKind)DBTypeInt; }
            set { DBTypeInt = (int)value; }
        }

        public WPFDatabaseType()
        {
            ItemsSource = Enum.GetValues(typeof(DBKind));
            // The handler below is attached after this, so this first selection does not write
            // DBTypeInt.
            SelectedItem = DBKind.OleDb;
            // SelectedItem is null when nothing is selected; the type test keeps that from being
            // cast.
            SelectionChanged += (s, a) => { if (SelectedItem is DBKind) DBType = (DBKind)SelectedItem; };
        }
    }

    /// <summary>
    /// A database connection: its kind, its connection string and the buttons that test it, list
    /// its databases and browse its tables (through the delegates the window sets).
    /// </summary>
    public class WPFDataBaseConnection : WPF_UserControlGrid
    {
        public WPFDatabaseType DBType = new WPFDatabaseType { Width = 120 };
        public DTOTextBox ConnString = new DTOTextBox { VerticalContentAlignment = VerticalAlignment.Center };
        public DTOStackPanel SPButtons = new DTOStackPanel { Orientation = Orientation.Horizontal };
        public DTOButton CMTest = new DTOButton { Content = "Test connection", Margin = new Thickness(3) };
        public DTOButton CMDatabases = new DTOButton { Content = "Databases ...", Margin = new Thickness(3) };
        public DTOButton CMBrowse = new DTOButton { Content = "Browse table ...", Margin = new Thickness(3) };

        /// <summary>
        /// Set by the window; while one is null its button does nothing.
        /// </summary>
        public Action<DBKind, string> TestConnectionString = null;
        public Func<DBKind, string, List<string>> GetDatabaseList = null;
        public Action BrowseTable = null;

        public WPFDataBaseConnection()
        {
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition());
            RowDefinitions.Add(new RowDefinition());
            RowDefinitions.Add(new RowDefinition());
            Children.Add(new DTOLabel { Content = "Connection" });
            Children.Add(DBType);
            SetColumn(DBType, 1);
            Children.Add(ConnString);
            SetColumn(ConnString, 2);
            SPButtons.Children.Add(CMTest);
            SPButtons.Children.Add(CMDatabases);
            SPButtons.Children.Add(CMBrowse);
            Children.Add(SPButtons);
            SetRow(SPButtons, 1);
            SetColumnSpan(SPButtons, 3);

            CMTest.Click += (s, a) => { if (TestConnectionString != null) TestConnectionString(DBType.DBType, ConnString.Text); };
            CMBrowse.Click += (s, a) => { if (BrowseTable != null) BrowseTable(); };
            CMDatabases.Click += (s, a) =>
            {
                if (GetDatabaseList == null) return;
                List<string> l = GetDatabaseList(DBType.DBType, ConnString.Text);
                // No list or an empty one ends without a message.
                if (l == null || l.Count == 0) return;
                string db = l.SelectFromListOfStrings("Select a database");
                if (string.IsNullOrWhiteSpace(db)) return;
                // the chosen database goes into the connection string
                DbConnectionStringBuilder b = new DbConnectionStringBuilder { ConnectionString = ConnString.Text };
                // Firebird names the database under "Database", the others under "Initial
                // Catalog"; other keys are kept. A string the builder can't parse throws on the
                // line above, and the rebuilt string may quote and space values differently from
                // what was typed.
                b[DBType.DBType == DBKind.Firebird ? "Database" : "Initial Catalog"] = db;
                ConnString.Text = b.ConnectionString;
                // As in the folder chooser, text set from code reaches the source only on lost
                // focus, so it is pushed now.
                var be = ConnString.GetBindingExpression(TextBox.TextProperty);
                if (be != null) be.UpdateSource();
                // the button has the focus, so the document's own edit watch doesn't see this
                SetModified(this);
            };
        }
    }
}
