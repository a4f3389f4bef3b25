/*
 * A tree item that shows an icon, the element name and its type name in one row, and reads its
 * key, type flag and translations from the entity in its DataContext. IsEmpty and ShowStatus turn
 * the presence of translations into bold text. Double-clicking a leaf finishes the enclosing
 * selection dialog much as that dialog's Ok button does.
 */
using DTOData;
using CaldeVio;
using MarkplexData;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Markup;
using System.Collections.ObjectModel;

using WPFClasses;

namespace SelnoVex
{   
    public class MarkprexGetElementTreeItem : DTOTreeViewItem
    {
        public Grid GD = new Grid();
        public StackPanel SP = new StackPanel()
        {
            Orientation = Orientation.Horizontal
        };
        public DTOImage IM = new DTOImage() { Stretch = Stretch.None };
        public DTOTextBlock TX = new DTOTextBlock()
        {
            Margin = new Thickness(3, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0)),
            
        };
        public DTOTextBlock TP = new DTOTextBlock()
        {
            Margin = new Thickness(3, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromArgb(255, 55, 55, 155)),
            FontStyle = FontStyles.Italic,

        };
        public MarkprexGetElementTreeItem()
        {
            SP.Children.Add(IM);
            SP.Children.Add(TX);
            SP.Children.Add(TP);


            GD.Children.Add(SP);
                               
            Header = GD;

            // Type nodes ignore double-click. For a leaf, the item looks for the dialog among its
            // ancestors and, if one is found, accepts it and stores Data first, just as Ok does.
            MouseDoubleClick += delegate (object s, MouseButtonEventArgs a)
            {
                if (IsType) { return; }

                FrameworkElement w = dtowpf.GetParentOfType(this, typeof(MarkplexGetElementDialog));
                if (w != null)
                {
                    MarkplexGetElementDialog d = (MarkplexGetElementDialog)w;
                    d.DialogResult = true;
                    d.Ok = true;
                    d.Elements.Data = d.Elements.data;
                    d.Close();
                    
                }

            };
        }
        /// <summary>
        /// Key and IsType are read-only views of the entity, so assignments to them are ignored.
        /// Without an entity they report an empty key and false.
        /// </summary>
        public String Key
        {
            get { return (DataContext is MarkplexGetElementEntity) ? ((MarkplexGetElementEntity)DataContext).Key : ""; }
            set { }
        }
        public bool IsType
        {
            get { return (DataContext is MarkplexGetElementEntity) ? ((MarkplexGetElementEntity)DataContext).IsType : false; }
            set { }
        }
        /// <summary>
        /// Unlike Key and IsType, this setter writes through to the entity, and it does nothing
        /// when there is no entity.
        /// </summary>
        public ObservableCollection<MarkplexTranslation> Translation
        {
            get { return (DataContext is MarkplexGetElementEntity) ? ((MarkplexGetElementEntity)DataContext).Translation : null; }
            set { if (DataContext is MarkplexGetElementEntity) { ((MarkplexGetElementEntity)DataContext).Translation = value; } }
        }
        /// <summary>
        /// Empty means no entity, no collection, or a collection with zero rows; getdata uses this
        /// to skip elements.
        /// </summary>
        public virtual bool IsEmpty()
        {
            return (DataContext == null ||
                !(DataContext is MarkplexGetElementEntity) ||
                ((MarkplexGetElementEntity)DataContext).Translation == null ||
                ((MarkplexGetElementEntity)DataContext).Translation.Count == 0);
        }
        /// <summary>
        /// Bold text marks an element that has at least one translation.
        /// </summary>
        public virtual void ShowStatus()
        {
            TX.FontWeight = (IsEmpty()) ? FontWeights.Normal : FontWeights.Bold;
        }
    }
}
