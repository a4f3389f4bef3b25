/*
 * Pairs the response-structure tree with a translation grid so each leaf element can carry its own
 * list of value translations. Selecting a tree item points the grid at that item's translation
 * collection, creating an empty one on the first visit. Leaving an item, or editing the grid,
 * writes the collection back, and an empty collection is stored as null. The Data property
 * round-trips the state: reading data walks the tree and gathers the entities that have
 * translations, and assigning Data walks the tree again and attaches each matching entity by key.
 * Bold item text marks elements that have translations.
 */
using DTOData;
using CaldeVio;
using MarkplexData;
using MarkplexLib;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Data;
using System.Windows.Markup;
using System.Collections.ObjectModel;

using WPFClasses;

namespace SelnoVex
{   
    public class MarkplexGetElements : WPF_UserControlGrid
    {
        #region Declare
        public MarkplexGetElementsTree Tree = new MarkplexGetElementsTree()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            BorderThickness = new Thickness(0)
        };
        public Grid EProps = new Grid()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(3,0,0,0)
        };

        public MarkplexTranslationControl Transl = new MarkplexTranslationControl();

        #endregion Declare
        public MarkplexGetElements() : base()
        {
            // The two columns split the width evenly, with the tree on the left and the
            // translation editor on the right. Row 0 is a 27-pixel header row for the labels.
            ColumnDefinitions.Add(new ColumnDefinition());
            ColumnDefinitions.Add(new ColumnDefinition());
            RowDefinitions.Add(new RowDefinition() { Height = new GridLength(27) });
            RowDefinitions.Add(new RowDefinition());

            Label lmain = new Label() { Content = "Marketplace response structure:" };
            Children.Add(lmain);
            Children.Add(Tree);
            SetRow(Tree, 1);

            Label lmap = new Label() { Content = "Values Translation:" };            
            Children.Add(lmap);
            SetColumn(lmap, 1);

            EProps.Children.Add(Transl);

            Children.Add(EProps);
            SetRow(EProps, 1);
            SetColumn(EProps, 1);


            // The splitter sits at the left edge of column 1 in the content row, so dragging it
            // resizes the tree against the editor.
            GridSplitter gspl = new GridSplitter()
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Stretch,
                Width = 3
            };
            Children.Add(gspl);
            SetColumn(gspl, 1);
            SetRow(gspl, 1);

            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;

            
            // These two handlers, together with Translation_CollectionChanged, keep the selected
            // entity's Translation in step with what the grid shows.
            Tree.SelectedItemChanged += new RoutedPropertyChangedEventHandler<Object>(Tree_SelectedItemChanged);
            Transl.Changed += new WPF_UserControlGrid.ChangedHandler(Transl_Changed);
        }

        #region Event Handler

        /// <summary>
        /// Runs when the translation control reports a change and rereads the grid's collection for
        /// the selected item. A non-empty collection becomes the entity's Translation; an empty
        /// one, or a type node, gets null, so IsEmpty and the bold marker follow.
        /// </summary>
        public virtual void Transl_Changed(Object sender)
        {
            if (Tree.SelectedItem != null && Tree.SelectedItem is MarkprexGetElementTreeItem && Transl != null)
            {
                MarkprexGetElementTreeItem tx = (MarkprexGetElementTreeItem)Tree.SelectedItem;
                if (tx.DataContext is MarkplexGetElementEntity)
                {
                    MarkplexGetElementEntity xDat = (MarkplexGetElementEntity)tx.DataContext;
                    if (!xDat.IsType && Transl.DGrid.ItemsSource is ObservableCollection<MarkplexTranslation>)
                    {
                        ObservableCollection<MarkplexTranslation> nt = (ObservableCollection<MarkplexTranslation>)Transl.DGrid.ItemsSource;
                        if (nt.Count > 0)
                        {
                            xDat.Translation = nt;
                        }
                        else
                        {
                            xDat.Translation = null;
                        }
                    }
                    else
                    {
                        xDat.Translation = null;
                    }
                }
                ((MarkprexGetElementTreeItem)Tree.SelectedItem).ShowStatus();
            }
        }
        public virtual void Tree_SelectedItemChanged(Object sender, RoutedPropertyChangedEventArgs<Object> e)
        {
            // Save side: the grid's contents are committed to the item being left before the grid
            // is repointed below.
            if (e.OldValue != null && e.OldValue is MarkprexGetElementTreeItem)
            {
                MarkprexGetElementTreeItem tx = (MarkprexGetElementTreeItem)e.OldValue;
                if (tx.DataContext is MarkplexGetElementEntity)
                {
                    MarkplexGetElementEntity xDat = (MarkplexGetElementEntity)tx.DataContext;
                    // Type (group) nodes never keep translations, so their value is reset to null.
                    if (!xDat.IsType && Transl.DGrid.ItemsSource is ObservableCollection<MarkplexTranslation>)
                    {
                        ObservableCollection<MarkplexTranslation> nt = (ObservableCollection<MarkplexTranslation>)Transl.DGrid.ItemsSource;
                        if (nt.Count > 0)
                        {
                            xDat.Translation = nt;
                        }
                        else
                        {
                            xDat.Translation = null;
                        }
                    }
                    else
                    {
                        xDat.Translation = null;
                    }
                }
                ((MarkprexGetElementTreeItem)e.OldValue).ShowStatus();
            }
            // Load side: the grid now shows the newly selected item's collection.
            if (e.NewValue != null && e.NewValue is MarkprexGetElementTreeItem && Transl != null)
            {
                MarkprexGetElementTreeItem tx = (MarkprexGetElementTreeItem)e.NewValue;
                if (tx.DataContext is MarkplexGetElementEntity)
                {
                    MarkplexGetElementEntity xDat = (MarkplexGetElementEntity)tx.DataContext;
                    // A leaf without translations gets a fresh empty collection so the grid has
                    // somewhere to add rows. The collection-change hook lets the bold marker
                    // update as rows come and go. Type nodes keep null, which leaves the grid
                    // empty.
                    if (xDat.Translation == null && !(xDat.IsType))
                    {
                        xDat.Translation = new ObservableCollection<MarkplexTranslation>();
                        xDat.Translation.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(Translation_CollectionChanged);
                    }

                    Transl.DGrid.ItemsSource = xDat.Translation;
                }
                else
                {
                    // Items that carry no entity clear the grid.
                    Transl.DGrid.ItemsSource = null;
                }
            }
        }
        /// <summary>
        /// Fires on adds and removes in a collection created by the selection handler. It acts on
        /// the selected item rather than on sender, because only that item's collection is in the
        /// grid. When the last row goes, Translation becomes null while the grid keeps the same
        /// collection, so a later add restores it here.
        /// </summary>
        private void Translation_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (Tree.SelectedItem != null && Tree.SelectedItem is MarkprexGetElementTreeItem && Transl != null)
            {
                MarkprexGetElementTreeItem tx = (MarkprexGetElementTreeItem)Tree.SelectedItem;
                if (tx.DataContext is MarkplexGetElementEntity)
                {
                    MarkplexGetElementEntity xDat = (MarkplexGetElementEntity)tx.DataContext;                   
                    if (Transl.DGrid.ItemsSource is ObservableCollection<MarkplexTranslation>)
                    {
                        ObservableCollection<MarkplexTranslation> nt = (ObservableCollection<MarkplexTranslation>)Transl.DGrid.ItemsSource;
                        if (nt.Count > 0)
                        {
                            xDat.Translation = nt;
                        }
                        else
                        {
                            xDat.Translation = null;
                        }
                    }
                    else
                    {
                        xDat.Translation = null;
                    }
                }
                ((MarkprexGetElementTreeItem)Tree.SelectedItem).ShowStatus();
            }
        }

        #endregion Event Handler

        #region Properties
        /// <summary>
        /// Assigning Data pushes the new entity into the tree through the data setter. Reading Data
        /// returns only the stored value, not the live tree state; data provides that.
        /// </summary>
        public static readonly DependencyProperty DataProperty = DependencyProperty.Register("Data", typeof(MarkplexGetElementsEntity), typeof(MarkplexGetElements),
            new PropertyMetadata(null, delegate(DependencyObject s, DependencyPropertyChangedEventArgs a) 
            {
                ((MarkplexGetElements)s).data = (MarkplexGetElementsEntity)a.NewValue;
             })
        );
        public MarkplexGetElementsEntity Data
        {
            get { return (MarkplexGetElementsEntity)GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        /// <summary>
        /// The getter builds a fresh entity from the tree on each call, and the setter rebinds the
        /// tree items from the given entity. Example: if only 'Order.Id' has two translations, the
        /// result holds one element, which is that item's own entity object.
        /// </summary>
        public MarkplexGetElementsEntity data
        {
            get
            {
                MarkplexGetElementsEntity dat = new MarkplexGetElementsEntity();

                getdata(Tree.Items, dat);

                return dat;
            }
            set
            {
                bind(Tree.Items, value);

            }
        }


        /// <summary>
        /// Pre-order, depth-first walk: each item is checked before its children, and children of
        /// empty items are still visited, so every element at any depth lands in one flat list.
        /// </summary>
        private void getdata(ItemCollection Items, MarkplexGetElementsEntity dit)
        {
            foreach (Object o in Items)
            {
                if (o is MarkprexGetElementTreeItem)
                {
                    MarkprexGetElementTreeItem tx = (MarkprexGetElementTreeItem)o;
                    if (!tx.IsEmpty())
                    {
                        dit.Elements.Add((MarkplexGetElementEntity)tx.DataContext);
                    }
                    getdata(tx.Items, dit);
                }
            }
        }
        /// <summary>
        /// Matches every tree item, at any depth, to the first element in dit with the same key.
        /// Unmatched items keep their entity but have it cleared, then each item's bold state is
        /// refreshed. dit must not be null while the tree has items, because its Elements is read
        /// for each one.
        /// </summary>
        private void bind(ItemCollection Items, MarkplexGetElementsEntity dit)
        {
            foreach (Object o in Items)
            {
                if (o is MarkprexGetElementTreeItem)
                {
                    MarkprexGetElementTreeItem tx = (MarkprexGetElementTreeItem)o;
                    // Example: an item keyed 'Order.Id' takes the element whose Key is 'Order.Id';
                    // if two elements share that key, only the first is used.
                    MarkplexGetElementEntity dx = dit.Elements.Where(w => w.Key == tx.Key).FirstOrDefault();
                    if (dx != null)
                    {
                        tx.DataContext = dx;
                    }
                    else
                    {
                        ((MarkplexGetElementEntity)tx.DataContext).Clear();
                    }
                    tx.ShowStatus();
                    bind(tx.Items, dit);
                }
            }
        }
        #endregion Properties
    }
}
