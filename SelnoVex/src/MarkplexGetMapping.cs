/*
 * A WPF grid panel that edits one MarkplexGetMappingEntity. The top holds add and delete buttons,
 * the middle a data grid of mapping columns (number, expression, name), and the bottom a strip of
 * table settings: table, key field, key type, an optional parent key, join and where. Bind
 * attaches path bindings and then sets DataContext, so MappingList and every control read from
 * that entity. Callers supply the GetEls, GetTablesList, GetFieldsList and BrowseTable delegates.
 * Handlers and virtual methods use them, change the list, renumber it with SetRowNumbers and call
 * SetModified. The elements dialog, help form and DOES interpreter are created on first use and
 * reused.
 */
using DOES;
using DOESHelp;
using DTOData;
using CaldeVio;
using MarkplexData;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using WPFClasses;

namespace SelnoVex
{
    /// <summary>
    /// The class is itself a grid with three rows, built in code rather than markup. Its public
    /// fields let a host reach and restyle each child control.
    /// </summary>
    public class MarkplexGetMapping : WPF_UserControlGrid
    {
        /// <summary>
        /// Runs once for the type, before any instance exists. It hands
        /// MarkplexGetMappingExpression and its ExpressionProperty to dtoctrl.RegGenBindProp.
        /// </summary>
        static MarkplexGetMapping()
        {
            dtoctrl.RegGenBindProp(typeof(MarkplexGetMappingExpression), MarkplexGetMappingExpression.ExpressionProperty);
        }
        public MarkplexGetMapping()
        {
            // Row 0 is a fixed 30 px strip for the buttons, row 1 takes the rest for the grid, and
            // row 2 is the 80 px table strip. ShowTableProperties and HideTableProperties change
            // RowDefinitions[2] by index, so this order must stay.
            RowDefinitions.Add(new RowDefinition() { Height = new GridLength(30) });
            RowDefinitions.Add(new RowDefinition());
            RowDefinitions.Add(new RowDefinition() { Height = new GridLength(80) });
            this.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 233, 244, 244));
            SPButtons.Children.Add(CMAdd);
            SPButtons.Children.Add(CMDel);
            this.Children.Add(SPButtons);
            TablePropGrid.RowDefinitions.Add(new RowDefinition());
            TablePropGrid.RowDefinitions.Add(new RowDefinition());
            TablePropGrid.RowDefinitions.Add(new RowDefinition());
            // Ten columns with indexes 0 to 9. Row 0 holds the Table label (0), Table (1), CMTable
            // (2), the key label (3), Key (4), CMKey (5), the key type radios (6), PKeyName (7),
            // PKey (8) and CMPKey (9). Rows 1 and 2 give column 0 to a label and the rest to one
            // wide text box.
            TablePropGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(55) });
            TablePropGrid.ColumnDefinitions.Add(new ColumnDefinition());
            TablePropGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(20) });
            TablePropGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(70) });
            TablePropGrid.ColumnDefinitions.Add(new ColumnDefinition());
            TablePropGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(20) });
            TablePropGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(170) });
            TablePropGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(70) });
            TablePropGrid.ColumnDefinitions.Add(new ColumnDefinition());
            TablePropGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(20) });
            // With no SetRow or SetColumn call, this label stays in row 0, column 0.
            TablePropGrid.Children.Add(new DTOLabel() { Content = "Table" });
            TablePropGrid.Children.Add(Table);
            Grid.SetColumn(Table, 1);
            TablePropGrid.Children.Add(CMTable);
            Grid.SetColumn(CMTable, 2);
            var keyLabel = new DTOLabel() { Content = "Key field", HorizontalAlignment = HorizontalAlignment.Right };
            TablePropGrid.Children.Add(keyLabel);
            Grid.SetColumn(keyLabel, 3);
            TablePropGrid.Children.Add(Key);
            Grid.SetColumn(Key, 4);
            TablePropGrid.Children.Add(CMKey);
            Grid.SetColumn(CMKey, 5);
            SPKeyType.Children.Add(RBGuid);
            SPKeyType.Children.Add(RBIdentity);
            SPKeyType.Children.Add(RBOType);
            TablePropGrid.Children.Add(SPKeyType);
            Grid.SetColumn(SPKeyType, 6);
            TablePropGrid.Children.Add(PKeyName);
            Grid.SetColumn(PKeyName, 7);
            TablePropGrid.Children.Add(PKey);
            Grid.SetColumn(PKey, 8);
            TablePropGrid.Children.Add(CMPKey);
            Grid.SetColumn(CMPKey, 9);
            var joinLabel = new DTOLabel() { Content = "Join" };
            TablePropGrid.Children.Add(joinLabel);
            Grid.SetRow(joinLabel, 1);
            TablePropGrid.Children.Add(Join);
            Grid.SetRow(Join, 1);
            Grid.SetColumn(Join, 1);
            // Spans from column 1 to the right edge, so the Join box lines up with the Table box
            // and runs the full width.
            Grid.SetColumnSpan(Join, 10);
            var whereLabel = new DTOLabel() { Content = "Where" };
            TablePropGrid.Children.Add(whereLabel);
            Grid.SetRow(whereLabel, 2);
            TablePropGrid.Children.Add(Where);
            Grid.SetRow(Where, 2);
            Grid.SetColumn(Where, 1);
            Grid.SetColumnSpan(Where, 10);
            this.Children.Add(TablePropGrid);
            Grid.SetRow(TablePropGrid, 2);
            this.Children.Add(DGrid);
            Grid.SetRow(DGrid, 1);
            Grid.SetColumnSpan(DGrid, 2);
            // A group name unique to each instance keeps the three key type radios in one group of
            // their own, apart from any other panel's radios in the same window.
            var guid = Guid.NewGuid().ToString();
            RBGuid.GroupName = guid; RBIdentity.GroupName = guid; RBOType.GroupName = guid;
            // The dialogs are created with NoClose set, so it is cleared before Close.
            // ElementsDialog is dropped so a reloaded panel rebuilds it from the current
            // DataContext; HelpForm is dropped so the next Help builds a new one.
            this.Unloaded += (s, a) =>
            {
                if(ElementsDialog != null)
                {
                    ElementsDialog.NoClose = false;
                    ElementsDialog.Close();
                    ElementsDialog = null;
                }
                if(HelpForm != null)
                {
                    HelpForm.NoClose = false;
                    HelpForm.Close();
                    HelpForm = null;
                }
            };
            DGrid.AutoGeneratingColumn += DGrid_AutoGeneratingColumn;
            // Adds one mapping row. The expression comes from the picked element, or is empty if
            // the user cancels and agrees to an empty row.
            this.CMAdd.Click += (s, a) =>
            {
                if (ElementsDialog == null)
                {
                    // GetEls is read only when the dialog is first built. Later changes to the
                    // element list appear only after the dialog is dropped on Unloaded.
                    // InsertFieldIntoExpression uses this same instance.
                    ElementsDialog = new MarkplexGetElementDialog(GetEls()) { NoClose = true };
                    ElementsDialog.Elements.SetBinding(MarkplexGetElements.DataProperty, new Binding("RespElements") { Mode = BindingMode.TwoWay });
                    ElementsDialog.Elements.DataContext = this.DataContext;
                }
                ElementsDialog.ShowDialog();
                string Expression = "";
                if (!ElementsDialog.Ok)
                {
                    if (MessageBox.Show("Add empty row?", "?", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                        return;
                }
                else
                {
                    // Element keys use dots and expression variables use underscores, so
                    // "OrderTotal.Amount" becomes "OrderTotal_Amount". This matches the names
                    // CheckExpression declares.
                    Expression = ((MarkprexGetElementTreeItem)ElementsDialog.Elements.Tree.SelectedItem).Key.Replace(".", "_");
                }
                MappingList.Add(new MarkplexGetMappingColumnEntity() { Expression = Expression });
                // The new row was added at the end, so renumbering gives it ColumnNo equal to the
                // row count. If its name is blank it gets "Column" plus that number, e.g. Column4
                // for the fourth row.
                SetRowNumbers();
                SetModified(this);
            };
            // If GetTablesList is unset or returns null, the button does nothing. An empty list
            // shows a message instead of an empty picker.
            this.CMTable.Click += (s, a) =>
            {
                if (GetTablesList == null)
                    return;
                var lst = GetTablesList();
                if (lst == null)
                    return;
                if (lst.Count == 0)
                {
                    MessageBox.Show("No tables");
                    return;
                }
                // Besides the list, the picker gets the BrowseTable callback with its caption and
                // icon.
                string res = lst.SelectFromListOfStrings("Select a table", 300, 500, BrowseTable, "Browse table", "pack://application:,,,/WPFClasses;component/Images/BROWSE.png");
                if (!string.IsNullOrWhiteSpace(res))
                {
                    Table.Text = res.Trim();
                    // A TextBox Text binding normally writes back only on lost focus. Setting Text
                    // in code does not do that, so UpdateSource pushes the value into the entity
                    // at once.
                    var be = Table.GetBindingExpression(TextBox.TextProperty);
                    if (be != null) be.UpdateSource();
                    SetModified(this);
                }
            };
            // Picking a key needs a table name, because GetFieldsList takes the current Table text
            // as its argument.
            this.CMKey.Click += (s, a) =>
            {
                if (GetFieldsList == null)
                    return;
                if (string.IsNullOrWhiteSpace(Table.Text))
                {
                    MessageBox.Show("Select or enter a table!");
                    return;
                }
                string res = GetFieldsList(Table.Text).SelectFromListOfStrings("Select a field", 300, 500);
                if(!string.IsNullOrWhiteSpace(res))
                {
                    // Entries may end in a suffix after the last " (". It is cut off, so "Id (x)"
                    // stores "Id".
                    var n = res.LastIndexOf(" (");
                    if (n >= 0) res = res.Substring(0, n);
                    Key.Text = res.Trim();
                    var be = Key.GetBindingExpression(TextBox.TextProperty);
                    if (be != null) be.UpdateSource();
                    SetModified(this);
                }
            };
            // Works the same as CMKey but fills the parent key box, which is visible only after
            // ShowPKey.
            this.CMPKey.Click += (s, a) =>
            {
                if (GetFieldsList == null)
                    return;
                if (string.IsNullOrWhiteSpace(Table.Text))
                {
                    MessageBox.Show("Select or enter a table!");
                    return;
                }
                string res = GetFieldsList(Table.Text).SelectFromListOfStrings("Select a field", 300, 500);
                if (!string.IsNullOrWhiteSpace(res))
                {
                    var n = res.LastIndexOf(" (");
                    if (n >= 0) res = res.Substring(0, n);
                    PKey.Text = res.Trim();
                    var be = PKey.GetBindingExpression(TextBox.TextProperty);
                    if (be != null) be.UpdateSource();
                    SetModified(this);
                }
            };
            this.CMDel.Click += (s, a) =>
            {
                // Deletes only when the grid is bound to the entity's collection, a row is
                // selected and the user confirms. The prompt shows that row's column number.
                if (DGrid.ItemsSource is ObservableCollection<MarkplexGetMappingColumnEntity> && DGrid.SelectedItem != null
                    && DGrid.SelectedItem is MarkplexGetMappingColumnEntity &&
                    MessageBox.Show("Delete column " + ((MarkplexGetMappingColumnEntity)DGrid.SelectedItem).ColumnNo + " ?",
                        "Confirm!", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    ((ObservableCollection<MarkplexGetMappingColumnEntity>)DGrid.ItemsSource).Remove((MarkplexGetMappingColumnEntity)DGrid.SelectedItem);
                    // Renumbers so ColumnNo stays 1..n with no gaps, which MoveRowUp and
                    // MoveRowDown need. Default names are kept as they are, since only blank names
                    // get a new default.
                    SetRowNumbers();
                    DGrid.Items.Refresh();
                    SetModified(this);
                }
            };
        }

        // INTERFACE
        // Event Actions
        public MarkplexGetElementDialog ElementsDialog = null;
        /// <summary>
        /// Supplies the element descriptions used by the elements dialog and CheckExpression. It is
        /// invoked with no null check, so the host must set it before those paths run.
        /// </summary>
        public Func<IEnumerable<MarkplexGetElementDescription>> GetEls = null;
        /// <summary>
        /// Built on the first InsertMethod call, then reused.
        /// </summary>
        public doesHelpForm HelpForm = null;
        /// <summary>
        /// The expression interpreter. It is created and initialised on the first CheckExpression
        /// call and kept for later calls.
        /// </summary>
        public DOES.Does does = null;
        /// <summary>
        /// Supplies table names for CMTable; null disables that button.
        /// </summary>
        public Func<List<string>> GetTablesList = null;
        /// <summary>
        /// Maps a table name to its field entries, used by CMKey and CMPKey.
        /// </summary>
        public Func<string, List<string>> GetFieldsList = null;
        /// <summary>
        /// Passed to the table picker.
        /// </summary>
        public Action<string> BrowseTable = null;
        // Properies
        public ObservableCollection<MarkplexGetMappingColumnEntity> MappingList 
        {
            // The list is read from the DataContext each time, so it is null until Bind or another
            // caller sets a MarkplexGetMappingEntity.
            get {
                if (!(this.DataContext is MarkplexGetMappingEntity))
                    return null;
                return ((MarkplexGetMappingEntity)this.DataContext).MappingList;
            }
            // The setter ignores its value; the list changes only through its own methods.
            set { }
        }
        // Controls
        public DTODataGrid DGrid = new DTODataGrid()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            CanUserAddRows = false,
            RowHeight = 50
        };
        public DTOStackPanel SPButtons = new DTOStackPanel()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        public DTOImageTextButton CMAdd = new DTOImageTextButton("pack://application:,,,/MarkplexLib;component/Images/AddLine.png", "Add ...")
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            ToolTip = "Add new column ..."
        };
        public DTOImageTextButton CMDel = new DTOImageTextButton("pack://application:,,,/MarkplexLib;component/Images/DelLine.png", "Delete")
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            ToolTip = "Delete current column"
        };

        public Grid TablePropGrid = new Grid()
        {
            Margin = new Thickness(3)
        };
        public DTOTextBox Table = new DTOTextBox()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        public DTOButton CMTable = new DTOButton()
        {
            Width = 20,
            Content = "...",
            ToolTip = "Select table ...",
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(0, -3, 0, -3)
        };
        public DTOTextBox Key = new DTOTextBox()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        public DTOButton CMKey = new DTOButton()
        {
            Width = 20,
            Content = "...",
            ToolTip = "Select field of table ...",
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(0, -3, 0, -3)
        };
        public DTOStackPanel SPKeyType = new DTOStackPanel()
        {
            Orientation = Orientation.Horizontal
        };
        public DTORadioButton RBGuid = new DTORadioButton() { Content = "Guid" };
        public DTORadioButton RBIdentity = new DTORadioButton() { Content = "Identity", Margin = new Thickness(3, 0, 0, 0) };
        public DTORadioButton RBOType = new DTORadioButton() { Content = "Other", Margin = new Thickness(3, 0, 0, 0) };
        /// <summary>
        /// PKeyName, PKey and CMPKey start collapsed and are shown together by ShowPKey.
        /// </summary>
        public DTOLabel PKeyName = new DTOLabel() 
        {
            Content = "Parent table key",
            Visibility = System.Windows.Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        public DTOTextBox PKey = new DTOTextBox()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Visibility = System.Windows.Visibility.Collapsed
        };
        public DTOButton CMPKey = new DTOButton()
        {
            Width = 20,
            Content = "...",
            ToolTip = "Select field of table ...",
            HorizontalAlignment = HorizontalAlignment.Left,
            Visibility = System.Windows.Visibility.Collapsed,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(0, -3, 0, -3)
        };
        public DTOTextBox Join = new DTOTextBox()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };
        public DTOTextBox Where = new DTOTextBox()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };

        /// <summary>
        /// Collects CheckExpression errors, joined with ", ". Nothing here clears it, so it keeps
        /// growing until a caller resets it.
        /// </summary>
        public string ErrMessage = "";

        public void ShowTableProperties()
        {
            TablePropGrid.Visibility = System.Windows.Visibility.Visible;
            // 80 matches the height the constructor gives this row.
            this.RowDefinitions[2].Height = new GridLength(80);
        }

        public void HideTableProperties()
        {
            TablePropGrid.Visibility = System.Windows.Visibility.Collapsed;
            // A zero-height row plus the collapsed grid removes the strip's space entirely.
            this.RowDefinitions[2].Height = new GridLength(0);
        }

        public void ShowPKey()
        {
            PKeyName.Visibility = System.Windows.Visibility.Visible;
            PKey.Visibility = System.Windows.Visibility.Visible;
            CMPKey.Visibility = System.Windows.Visibility.Visible;
        }

        public void HidePKey()
        {
            PKeyName.Visibility = System.Windows.Visibility.Collapsed;
            PKey.Visibility = System.Windows.Visibility.Collapsed;
            CMPKey.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Needs MappingList to be non-null. Example: names "", "Total", "" become ColumnNo 1, 2, 3
        /// with names Column1, Total, Column3.
        /// </summary>
        public void SetRowNumbers()
        {
            for(int i = 0; i < MappingList.Count; i++)
            {
                MappingList[i].ColumnNo = i + 1;
                if (string.IsNullOrWhiteSpace(MappingList[i].ColumnName))
                    MappingList[i].ColumnName = "Column" + (i + 1).ToString();
            }
            // Refresh redraws the cells, since ColumnNo is set on the items and not through the
            // collection.
            DGrid.Items.Refresh();
        }

        public virtual void DGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            if (e.PropertyName == "ColumnNo")
            {
                // The row control shows the column number. MoveRowUp and MoveRowDown find rows by
                // this number.
                var cellTemp = new DataTemplate(typeof(MarkplexGetMappingRowControl));
                FrameworkElementFactory par = new FrameworkElementFactory(typeof(MarkplexGetMappingRowControl));
                Binding bb = new Binding("ColumnNo");
                par.SetBinding(MarkplexGetMappingRowControl.NoProperty, bb);
                cellTemp.VisualTree = par;
                // Sealing freezes the template before it goes to the column.
                cellTemp.Seal();
                DataGridTemplateColumn col = new DataGridTemplateColumn();
                col.CellTemplate = cellTemp;
                col.CellEditingTemplate = cellTemp;
                col.Header = "Column No";
                col.DisplayIndex = 0;
                e.Column = col;
            }
            if (e.PropertyName == "Expression")
            {
                var cellTemp = new DataTemplate(typeof(MarkplexGetMappingExpression));
                FrameworkElementFactory par = new FrameworkElementFactory(typeof(MarkplexGetMappingExpression));
                Binding bb = new Binding("Expression") { Mode = BindingMode.TwoWay };
                // The validation rule runs at the UpdatedValue step, after the new expression has
                // been written to the entity.
                bb.ValidationRules.Add(new MarkplexGetMappingExpression_Validation() { ValidationStep = ValidationStep.UpdatedValue });
                par.SetBinding(MarkplexGetMappingExpression.ExpressionProperty, bb);
                cellTemp.VisualTree = par;
                cellTemp.Seal();
                DataGridTemplateColumn col = new DataGridTemplateColumn();
                col.CellTemplate = cellTemp;
                col.CellEditingTemplate = cellTemp;
                col.Header = "Expression";
                col.DisplayIndex = 1;
                e.Column = col;
                e.Column.Width = 444;
            }
            if (e.PropertyName == "ColumnName")
            {
                var cellTemp = new DataTemplate(typeof(MarkplexGetMappingColumnName));
                FrameworkElementFactory par = new FrameworkElementFactory(typeof(MarkplexGetMappingColumnName));
                // Writes the name back only when the cell loses focus, not on each keystroke.
                Binding bb = new Binding("ColumnName") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus };
                par.SetBinding(MarkplexGetMappingColumnName.TextProperty, bb);
                cellTemp.VisualTree = par;
                cellTemp.Seal();
                DataGridTemplateColumn col = new DataGridTemplateColumn();
                col.CellTemplate = cellTemp;
                col.CellEditingTemplate = cellTemp;
                col.Header = "Column Name";
                col.DisplayIndex = 2;
                e.Column = col;
                e.Column.Width = 222;
            }
        }

        // Set bindings
        /// <summary>
        /// Set bindings of all the components to the MarkplexGetMappingEntity
        /// </summary>
        public void Bind(MarkplexGetMappingEntity ent)
        {
            // Bindings use property paths on the DataContext set at the end, so every path names a
            // member of MarkplexGetMappingEntity.
            this.DGrid.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("MappingList"));

            this.Table.SetBinding(TextBox.TextProperty, new Binding("Table"));
            this.Key.SetBinding(TextBox.TextProperty, new Binding("Key"));
            this.PKey.SetBinding(TextBox.TextProperty, new Binding("PKey"));

            // KeyType is an int shared by three radios. Each gets its own converter parameter: 1
            // for Guid, 2 for Identity and 3 for Other.
            this.RBGuid.SetBinding(RadioButton.IsCheckedProperty, new Binding("KeyType")
            {
                Converter = new RadioBoolToIntConverter(),
                ConverterParameter = 1,
                Mode = BindingMode.TwoWay
            });
            this.RBIdentity.SetBinding(RadioButton.IsCheckedProperty, new Binding("KeyType")
            {
                Converter = new RadioBoolToIntConverter(),
                ConverterParameter = 2,
                Mode = BindingMode.TwoWay
            });
            this.RBOType.SetBinding(RadioButton.IsCheckedProperty, new Binding("KeyType")
            {
                Converter = new RadioBoolToIntConverter(),
                ConverterParameter = 3,
                Mode = BindingMode.TwoWay
            });

            this.Join.SetBinding(TextBox.TextProperty, new Binding("Join"));
            this.Where.SetBinding(TextBox.TextProperty, new Binding("Where"));

            // Setting the DataContext activates all the bindings above and makes MappingList
            // return the entity's list.
            this.DataContext = ent;
            return;

        }

        /// <summary>
        /// Inserts the picked element's variable name at the caret of the expression box. Any
        /// selected text stays in place. Example: Text "x*2" with caret 1 and selection "A.B" gives
        /// "xA_B*2" with caret 4.
        /// </summary>
        public virtual void InsertFieldIntoExpression(MarkplexGetMappingExpression Expr)
        {
            if (ElementsDialog == null)
            {
                ElementsDialog = new MarkplexGetElementDialog(GetEls()) { NoClose = true };
                ElementsDialog.Elements.SetBinding(MarkplexGetElements.DataProperty, new Binding("RespElements") { Mode = BindingMode.TwoWay });
                ElementsDialog.Elements.DataContext = this.DataContext;
            }
            ElementsDialog.ShowDialog();
            if (!ElementsDialog.Ok)
                return;
            var Selected = ((MarkprexGetElementTreeItem)ElementsDialog.Elements.Tree.SelectedItem).Key.Replace(".", "_");
            int caret = Expr.Expr.SelectionStart;
            Expr.Expr.Text =
                Expr.Expr.Text.SubString(0, Expr.Expr.SelectionStart) +
                Selected +
                Expr.Expr.Text.SubString(Expr.Expr.SelectionStart);
            // Moves the caret to just after the inserted name (setting Text put it at the start).
            Expr.Expr.SelectionStart = caret + Selected.Length;
            // Text was set in code, so the binding is pushed by hand to store the new expression.
            var be = Expr.Expr.GetBindingExpression(TextBox.TextProperty);
            if (be != null) be.UpdateSource();
            SetModified(this);
        }

        /// <summary>
        /// Checks the expression by running it. Each element is declared as a variable under its
        /// underscore name, with the value from GetBlank.
        /// </summary>
        public virtual object CheckExpression(MarkplexGetMappingExpression Expr)
        {
            if (does == null)
            {
                does = new DOES.Does();
                does.Init();
            }
            else
                does.Release("*");
            foreach (var el in GetEls())
                does.Declare(el.Key.Replace(".", "_"), el.GetBlank());
            bool isEval = true;
            bool inquote = false;
            // A semicolon outside double quotes means a statement list, so Execute is used.
            // Otherwise Evaluate is used. "x + 1" is evaluated, while "a = 1; a + 2" is executed.
            // A ';' inside quotes, as in "a;b", does not count.
            for (int i = 0; i < Expr.Expr.Text.Length; i++)
                if (Expr.Expr.Text[i] == '"') inquote = !inquote;
                else if (Expr.Expr.Text[i] == ';' && !inquote)
                {
                    isEval = false;
                    break;
                }
            object val = null;
            if (isEval)
                val = does.Evaluate(Expr.Expr.Text);
            else
                val = does.Execute(Expr.Expr.Text);
            // Adds the interpreter's error to ErrMessage rather than returning it. The value is
            // returned either way.
            if (does.ErrorMessage.Trim() != "")
                ErrMessage = ErrMessage + (ErrMessage.Trim() == "" ? "" : ", ") + does.ErrorMessage;
            return val;
        }

        /// <summary>
        /// Opens the help form for picking a method and inserts the chosen text at the caret, as
        /// InsertFieldIntoExpression does.
        /// </summary>
        public virtual void InsertMethod(MarkplexGetMappingExpression Expr)
        {
            if (HelpForm == null)
            {
                // The title is added only when the form is first built, so reuse doesn't add it
                // twice.
                HelpForm = new doesHelpForm(true) { NoClose = true };
                TextBlock GTitle = new TextBlock() { Margin = new Thickness(0, 0, 0, 10) };
                GTitle.Inlines.Add(new Run(@"Use names of elements of marketplace responce as variables in expressions. For example:"));
                GTitle.Inlines.Add(new Run("\r\n\tOrderTotal_Amount / 1000") { FontWeight = FontWeights.Bold });
                HelpForm.GTitle.Children.Add(GTitle);
            }
            HelpForm.ShowDialog();
            // A blank selection, such as a closed form, leaves the expression unchanged.
            if (string.IsNullOrWhiteSpace(HelpForm.SelectedMethod))
                return;
            int caret = Expr.Expr.SelectionStart;
            Expr.Expr.Text =
                Expr.Expr.Text.SubString(0, Expr.Expr.SelectionStart) +
                HelpForm.SelectedMethod +
                Expr.Expr.Text.SubString(Expr.Expr.SelectionStart);
            Expr.Expr.SelectionStart = caret + HelpForm.SelectedMethod.Length;
            var be = Expr.Expr.GetBindingExpression(TextBox.TextProperty);
            if (be != null) be.UpdateSource();
            SetModified(this);
        }

        /// <summary>
        /// Finds the entry by the row control's number, which relies on SetRowNumbers keeping
        /// ColumnNo equal to position + 1. Example: with rows 1..3, moving No 2 up swaps indexes 0
        /// and 1, and renumbering gives the moved row ColumnNo 1. The top row does not move.
        /// </summary>
        public virtual void MoveRowUp(MarkplexGetMappingRowControl Row)
        {
            if (MappingList == null) return;
            var el = MappingList.Where(w => w.ColumnNo == Row.No).FirstOrDefault();
            if (el == null) return;
            var i = MappingList.IndexOf(el);
            if (i > 0)
            {
                var p = MappingList[i - 1];
                // Assigning by index swaps the two entries in place instead of removing and
                // inserting.
                MappingList[i - 1] = el;
                MappingList[i] = p;
                SetRowNumbers();
                DGrid.Items.Refresh();
                SetModified(this);
            }
        }

        /// <summary>
        /// The mirror of MoveRowUp: it swaps the entry with the next one and leaves the last row
        /// unchanged.
        /// </summary>
        public virtual void MoveRowDown(MarkplexGetMappingRowControl Row)
        {
            if (MappingList == null) return;
            var el = MappingList.Where(w => w.ColumnNo == Row.No).FirstOrDefault();
            if (el == null) return;
            var i = MappingList.IndexOf(el);
            if (i < MappingList.Count - 1)
            {
                var n = MappingList[i + 1];
                MappingList[i + 1] = el;
                MappingList[i] = n;
                SetRowNumbers();
                DGrid.Items.Refresh();
                SetModified(this);
            }
        }
    }
}
