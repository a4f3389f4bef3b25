/*
 * Builds the element tree from a flat list of descriptions whose keys use dots to express nesting.
 * Top-level items are the keys with no dot. Each type description then pulls in, recursively, the
 * descriptions exactly one segment below its key, while non-type descriptions get no children.
 * Every created item gets a fresh entity as its DataContext, holding the key and type flag, so
 * later translation edits have a place to live.
 */
using DTOData;
using CaldeVio;
using MarkplexData;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Data;
using System.Windows.Markup;
using System.Collections;

using WPFClasses;

namespace SelnoVex
{       
    public class MarkplexGetElementsTree: DTOTreeView
    {
        #region setdata
        public virtual bool ReadFromCollection(IEnumerable<MarkplexGetElementDescription> Mapping)
        {
            // Rebuilding clears all existing items, which discards their entities and any
            // translations on them.
            Items.Clear();

            _readfromclev(Items, Mapping.Where(w => !(w.Key.Contains("."))), Mapping );

            return true;
        }

        /// <summary>
        /// Mapping is the full list and is filtered again for every type item, so a lazily
        /// evaluated sequence is enumerated once per level visited.
        /// </summary>
        private void _readfromclev(ItemCollection Items, IEnumerable<MarkplexGetElementDescription> Lev, IEnumerable<MarkplexGetElementDescription> Mapping)
        {
            foreach (MarkplexGetElementDescription it in Lev)
            {
                MarkprexGetElementTreeItem trit = new MarkprexGetElementTreeItem();
                MarkplexGetElementEntity trdat = new MarkplexGetElementEntity();
                trit.DataContext = trdat;
                
                if (it.IsType)
                {
                    trit.IM.Source = new BitmapImage(new Uri("pack://application:,,,/MarkplexLib;component/Images/XSDGMGroup.png", UriKind.Absolute));
                    trdat.IsType = true;
                    
                }
                else
                {
                    trit.IM.Source = new BitmapImage(new Uri("pack://application:,,,/MarkplexLib;component/Images/XSDElement.png", UriKind.Absolute));
                }
                RenderOptions.SetBitmapScalingMode(trit.IM, BitmapScalingMode.NearestNeighbor);
                trit.TX.ToolTip = it.Description;
                trit.TP.Text = it.TypeName;
                trdat.Key = it.Key;
                // Only the last key segment is displayed: 'Order.Item' shows as 'Item', and a key
                // with no dot shows as it is.
                String[] keylist = it.Key.Split('.');
                if (keylist.Count() > 1)
                {
                    trit.TX.Text = keylist[keylist.Length - 1];
                }
                else
                {
                    trit.TX.Text = it.Key;
                }
                if (it.IsEssential)
                {
                    trit.TX.Foreground = new SolidColorBrush(Color.FromArgb(255, 200, 100, 0));
                }

                Items.Add(trit);

                if (it.IsType)
                {
                    // Example: under type 'Order', 'Order.Item' qualifies because the rest,
                    // 'Item', has no dot. 'Order.Item.Price' waits until 'Order.Item' is itself a
                    // type. The '.' suffix keeps 'OrderX.Id' out of 'Order'.
                    _readfromclev(trit.Items, Mapping.Where(w => w.Key.StartsWith(it.Key + ".") && !(w.Key.Substring(it.Key.Length + 1).Contains("."))), Mapping);
                }
                       


            }
        }
        #endregion setdata
    }

}
