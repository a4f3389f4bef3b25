using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using CaldeVio;

namespace WPFClasses
{
    /// <summary>
    /// A program window whose Validate checks the controls marked required and the validation
    /// rules of their bindings.
    /// </summary>
    public class DTOWindow : Window
    {
        /// <summary>
        /// Holds the messages of the last Validate only; each call clears it first.
        /// </summary>
        public List<string> ValidationErrors = new List<string>();

        public DTOWindow()
        {
            if (dtowpf.WinIco != null) Icon = dtowpf.WinIco;
        }

        /// <summary>
        /// Keeps the messages in ValidationErrors, shows them when asked and returns whether all
        /// is well.
        /// </summary>
        public bool Validate(bool show = true)
        {
            ValidationErrors.Clear();
            // The logical and visual trees share most objects, so without this set each control
            // would be checked, and its message reported, once per tree.
            HashSet<DependencyObject> seen = new HashSet<DependencyObject>();
            Check(this, seen);
            if (show && ValidationErrors.Count > 0)
                MessageBox.Show(string.Join("\r\n", ValidationErrors), Title);
            return ValidationErrors.Count == 0;
        }

        void Check(DependencyObject d, HashSet<DependencyObject> seen)
        {
            if (!seen.Add(d))
                return;
            // TextBox, ComboBox and DTODateTimePicker come before GenBindProps, and there the
            // first entry whose key type fits wins. An object with no property is not checked, but
            // its children still are.
            DependencyProperty prop = d is TextBox ? TextBox.TextProperty
                : d is ComboBox ? ComboBox.TextProperty
                : d is DTODateTimePicker ? DTODateTimePicker.SelectedDateProperty
                : dtoctrl.GenBindProps.Where(p => p.Key.IsInstanceOfType(d)).Select(p => p.Value).FirstOrDefault();
            if (prop != null)
            {
                if (d.GetIsRequired() && dto.IsEmpty(d.GetValue(prop)))
                {
                    string msg = d.GetIsRequiredMsg();
                    ValidationErrors.Add((string.IsNullOrWhiteSpace(msg) ? "Value" : msg) + " is required");
                }
                BindingExpressionBase be = BindingOperations.GetBindingExpressionBase(d, prop);
                if (be != null)
                {
                    // Runs the binding's rules on the current value without writing it to the
                    // source; GetErrors then lists every error on the element, not only this
                    // binding's.
                    be.ValidateWithoutUpdate();
                    foreach (ValidationError e in Validation.GetErrors(d))
                        ValidationErrors.Add(Convert.ToString(e.ErrorContent));
                }
            }
            foreach (object c in LogicalTreeHelper.GetChildren(d))
                if (c is DependencyObject)
                    Check((DependencyObject)c, seen);
            // VisualTreeHelper takes only visuals, so text elements such as a Run are walked
            // through the logical tree alone.
            if (d is Visual)
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
                    Check(VisualTreeHelper.GetChild(d, i), seen);
        }
    }
}
