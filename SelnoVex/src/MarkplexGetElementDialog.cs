/*
 * Shows a modal window where the user picks one leaf element from a marketplace response structure
 * and can edit value translations for the elements. The constructor places the element editor
 * above an Ok/Cancel row, fills the tree from the given descriptions and wires both buttons. On
 * accept, the editor's current translations go into Elements.Data before the window closes, so
 * Elements.Data and the tree selection hold the result.
 */
using DTOData;
using CaldeVio;
using MarkplexData;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Markup;
using System.Collections;

using WPFClasses;

namespace SelnoVex
{
    public class MarkplexGetElementDialog : DTODialogWindow
    {
        #region declare
        public MarkplexGetElements Elements = new MarkplexGetElements();

        public DTOButton CMOk = new DTOButton() { Width = 70, HorizontalAlignment = HorizontalAlignment.Center, Content = "Ok", IsDefault = true };
        public DTOButton CMCanc = new DTOButton() { Width = 70, HorizontalAlignment = HorizontalAlignment.Center, Content = "Cancel", IsCancel = true };

        public Grid RGrid = new Grid()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(3)
        };

        public String FileName = "";
        #endregion declare

        public MarkplexGetElementDialog(IEnumerable<MarkplexGetElementDescription> elist) : base()
        {
            // Row 0 takes all remaining height for the editor. Row 1 is a fixed 33-pixel strip
            // with Ok in the left column and Cancel in the right one.
            RGrid.RowDefinitions.Add(new RowDefinition());
            RGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(33) });
            RGrid.ColumnDefinitions.Add(new ColumnDefinition());
            RGrid.ColumnDefinitions.Add(new ColumnDefinition());

            RGrid.Children.Add(Elements);
            Grid.SetColumnSpan(Elements, 2);


            RGrid.Children.Add(CMOk);
            Grid.SetRow(CMOk, 1);
            RGrid.Children.Add(CMCanc);
            Grid.SetRow(CMCanc, 1);
            Grid.SetColumn(CMCanc, 1);

            this.Content = RGrid;

            // The tree is filled before any Data assignment because binding translations only
            // visits tree items that already exist.
            Elements.Tree.ReadFromCollection(elist);

            Title = "Select Marketplace response element";

            CMOk.Click += delegate(object s, RoutedEventArgs a)
            {
                // Unless the selection is a leaf element, Ok does nothing and the dialog stays
                // open, so group (type) nodes can't be chosen.
                if (Elements.Tree.SelectedItem != null && ((MarkprexGetElementTreeItem)Elements.Tree.SelectedItem).DataContext is MarkplexGetElementEntity)
                {
                    MarkplexGetElementEntity dt = (MarkplexGetElementEntity)((MarkprexGetElementTreeItem)Elements.Tree.SelectedItem).DataContext;
                    if (!(dt.IsType))
                    {
                        // Setting DialogResult needs the window to have been opened with
                        // ShowDialog; otherwise WPF throws InvalidOperationException.
                        this.DialogResult = true;
                        Ok = true;
                        // Reading data flattens the tree into a new entity with only the elements
                        // that have translations. Assigning that entity to Data then rebinds every
                        // tree item to it.
                        Elements.Data = Elements.data;
                        this.Close();
                    }
                }

            };

            CMCanc.Click += delegate(object s, RoutedEventArgs a)
            {
                this.DialogResult = false;
                Ok = false;
                this.Close();
            };

            Width = 800;
            Height = 630;
        }
    }
}
