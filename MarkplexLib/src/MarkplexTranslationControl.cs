/*
 * A two-row WPF panel for editing a list of MarkplexTranslation pairs: a 30-pixel button bar above
 * a grid with two star-width columns. The caller must set ItemsSource to an
 * ObservableCollection<MarkplexTranslation>; with any other source the buttons return without
 * acting. SetModified also passes the change to the enclosing document.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using MarkplexData;
using WPFClasses;

namespace MarkplexLib
{
    /// <summary>
    /// Edits the translations of a response element (marketplace value, erp value) in DGrid; rows
    /// can be added and deleted, and every edit raises Changed.
    /// </summary>
    public class MarkplexTranslationControl : WPF_UserControlGrid
    {
        public DTODataGrid DGrid = new DTODataGrid { AutoGenerateColumns = false, CanUserAddRows = true, CanUserDeleteRows = true };
        public DTOImageTextButton CMAdd = new DTOImageTextButton("pack://application:,,,/MarkplexLib;component/Images/AddLine.png", "Add");
        public DTOImageTextButton CMDel = new DTOImageTextButton("pack://application:,,,/MarkplexLib;component/Images/DelLine.png", "Delete");

        public MarkplexTranslationControl()
        {
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
            RowDefinitions.Add(new RowDefinition());
            StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(CMAdd);
            sp.Children.Add(CMDel);
            Children.Add(sp);
            // The binding paths must match the lower-case property names of MarkplexTranslation.
            DGrid.Columns.Add(new DataGridTextColumn { Header = "Marketplace value", Binding = new System.Windows.Data.Binding("marketplace"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            DGrid.Columns.Add(new DataGridTextColumn { Header = "ERP value", Binding = new System.Windows.Data.Binding("erp"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            Children.Add(DGrid);
            SetRow(DGrid, 1);

            CMAdd.Click += (s, a) =>
            {
                var list = DGrid.ItemsSource as ObservableCollection<MarkplexTranslation>;
                if (list == null) return;
                MarkplexTranslation t = new MarkplexTranslation();
                list.Add(t);
                // The new row is selected so that Delete can remove it at once.
                DGrid.SelectedItem = t;
                SetModified(this);
            };
            CMDel.Click += (s, a) =>
            {
                var list = DGrid.ItemsSource as ObservableCollection<MarkplexTranslation>;
                // Nothing is removed when no row is selected or when the selection is the grid's
                // placeholder row for new items, which is not a MarkplexTranslation.
                if (list == null || !(DGrid.SelectedItem is MarkplexTranslation)) return;
                list.Remove((MarkplexTranslation)DGrid.SelectedItem);
                SetModified(this);
            };
            // the edited value reaches the row first, then Changed is raised
            DGrid.RowEditEnding += (s, a) =>
            {
                // Only a committed edit counts; a cancelled edit leaves the data as it was and
                // raises nothing.
                if (a.EditAction == DataGridEditAction.Commit)
                    Dispatcher.BeginInvoke(new System.Action(() => SetModified(this)));
            };
        }
    }
}
