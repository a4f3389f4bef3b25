/*
 * A grid control that pairs a borderless, wrapping text box with a narrow "..." button for
 * entering a column name. The text box is two-way bound to the control's own Text dependency
 * property and commits when it loses focus. The property's change callback pushes the new value on
 * to any binding set on Text and raises a property-changed notification. The button finds an
 * enclosing MarkplexGetMapping, asks it for the fields of its table and lets the user pick one. It
 * then writes the chosen name into Text and calls SetModified.
 */
using System;
using WPFClasses;
using System.Windows;
using System.Windows.Controls;

namespace SelnoVex
{ 
    public class MarkplexGetMappingColumnName : WPF_UserControlGrid
    {
        #region -- Dependency properties -------------
        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(MarkplexGetMappingColumnName),
                new PropertyMetadata("", (DependencyObject s, DependencyPropertyChangedEventArgs a) =>
                {
                    // If Text is itself bound, the new value is pushed to that binding's source
                    // right away, whatever trigger the binding uses; then a change notification is
                    // raised for Text.
                    var t = (s as MarkplexGetMappingColumnName).GetBindingExpression(TextProperty);
                    if (t != null)
                        t.UpdateSource();
                    (s as MarkplexGetMappingColumnName).NotifyPropertyChanged("Text");
                }));

        #endregion

        public DTOTextBox Txt = new DTOTextBox()
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent),
            MinHeight = 40, VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Stretch, BorderThickness = new System.Windows.Thickness(0), Margin = new System.Windows.Thickness(0), TextWrapping = TextWrapping.Wrap
        };

        public DTOButton CMSelect = new DTOButton()
        { Width = 17, VerticalAlignment = VerticalAlignment.Stretch, Content = "...", ToolTip = "Select table column ...", Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 255, 200)) };

        public MarkplexGetMappingColumnName() : base()
        {
            this.HorizontalAlignment = HorizontalAlignment.Stretch;
            this.VerticalAlignment = VerticalAlignment.Stretch;

            ColumnDefinitions.Add(new ColumnDefinition());
            // The second column is as wide as the button's fixed Width of 17, so the text box in
            // the first column takes the remaining space.
            ColumnDefinitions.Add(new ColumnDefinition() { Width = new System.Windows.GridLength(CMSelect.Width) });
            Children.Add(Txt);
            Children.Add(CMSelect);
            Grid.SetColumn(CMSelect, 1);

            // The binding's source is this control, so text typed into the box reaches Text only
            // when the box loses focus.
            Txt.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding("Text") { Source = this, Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus });

            VerticalAlignment = VerticalAlignment.Stretch;
            HorizontalAlignment = HorizontalAlignment.Stretch;

            // The error template is replaced only when the application resources contain
            // "validationTemplate"; otherwise the default stays.
            var template = Application.Current.Resources["validationTemplate"];
            if (template != null)
                Validation.SetErrorTemplate(this, (ControlTemplate)template);

            Loaded += (s, a) => 
            {
                // Each time the control loads, the inner text box is marked as required, with the
                // message "Column name".
                dtoctrl.SetIsRequiredMsg(Txt, "Column name");
                dtoctrl.SetIsRequired(Txt, true);
            };

            // The background is white while the box has focus and transparent otherwise, matching
            // its initial brush.
            Txt.GotFocus += (s, a) => { Txt.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White); };
            Txt.LostFocus += (s, a) => { Txt.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent); };

            CMSelect.Click += (s, a) => 
            {
                var pp = dtowpf.GetParentOfType(this, typeof(MarkplexGetMapping));

                // The click does nothing unless there is a MarkplexGetMapping ancestor whose Table
                // is visible and which supplies GetFieldsList.
                if (pp != null && ((MarkplexGetMapping)pp).Table.Visibility == Visibility.Visible && ((MarkplexGetMapping)pp).GetFieldsList != null)
                {
                    // A blank table name shows a message, moves focus to the table box and stops
                    // the lookup.
                    if (string.IsNullOrWhiteSpace(((MarkplexGetMapping)pp).Table.Text))
                    {
                        System.Windows.MessageBox.Show("Enter or select a table");
                        ((MarkplexGetMapping)pp).Table.Focus();
                        return;
                    }

                    var l = ((MarkplexGetMapping)pp).GetFieldsList(((MarkplexGetMapping)pp).Table.Text);

                    // A null or empty field list ends the click with no message.
                    if (l != null && l.Count > 0)
                    {
                        var selected = WPFClasses.dtowpf.SelectFromListOfStrings(l, "Select a column");

                        if (!string.IsNullOrWhiteSpace(selected))
                        {
                            // Everything from the last " (" onward is cut, so "Price (decimal)"
                            // becomes "Price"; a name without " (" is kept whole.
                            int n = selected.LastIndexOf(" ("); if (n >= 0) selected = selected.Substring(0, n);
                            Text = selected;
                            SetModified(this);
                        }
                    }
                }

            };
        }
    }
}
