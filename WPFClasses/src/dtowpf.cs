using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WPFClasses
{
    public static partial class dtowpf
    {
        /// <summary>
        /// The icon of the program's windows.
        /// </summary>
        public static ImageSource WinIco = null;

        /// <summary>
        /// The nearest parent (visual, else logical) of that type, or null.
        /// </summary>
        public static FrameworkElement GetParentOfType(DependencyObject child, Type type)
        {
            DependencyObject p = child;
            while (p != null)
            {
                DependencyObject next = (p is Visual || p is System.Windows.Media.Media3D.Visual3D) ? VisualTreeHelper.GetParent(p) : null;
                p = next ?? LogicalTreeHelper.GetParent(p);
                if (p is FrameworkElement && type.IsInstanceOfType(p))
                    return (FrameworkElement)p;
            }
            return null;
        }

        /// <summary>
        /// A modal list picker: the chosen entry, or "" when closed without a choice. With browse
        /// given, an extra button calls it for the selected entry.
        /// </summary>
        public static string SelectFromListOfStrings(this List<string> list, string title, double width = 300, double height = 400,
            Action<string> browse = null, string browseCaption = "", string browseImage = "")
        {
            DTODialogWindow w = new DTODialogWindow { Title = title, Width = width, Height = height };
            ListBox lb = new ListBox { ItemsSource = list, Margin = new Thickness(3) };
            DockPanel dp = new DockPanel();
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(3) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            DTOButton ok = new DTOButton { Content = "Ok", Width = 70, IsDefault = true, Margin = new Thickness(3) };
            DTOButton cancel = new DTOButton { Content = "Cancel", Width = 70, IsCancel = true, Margin = new Thickness(3) };
            buttons.Children.Add(ok);
            if (browse != null)
            {
                Button br = string.IsNullOrWhiteSpace(browseImage) ? new DTOButton { Content = browseCaption } : (Button)new DTOImageTextButton(browseImage, browseCaption);
                br.Margin = new Thickness(3);
                br.Click += (s, a) => { if (lb.SelectedItem != null) browse((string)lb.SelectedItem); };
                buttons.Children.Add(br);
            }
            buttons.Children.Add(cancel);
            dp.Children.Add(buttons);
            dp.Children.Add(lb);
            w.Content = dp;
            string res = "";
            RoutedEventHandler choose = (s, a) =>
            {
                if (lb.SelectedItem == null) return;
                res = (string)lb.SelectedItem;
                w.Ok = true;
                w.Close();
            };
            ok.Click += choose;
            lb.MouseDoubleClick += (s, a) => choose(s, a);
            w.ShowDialog();
            return res;
        }

        /// <summary>
        /// Clears the validation errors that rule left on the target (of the one binding when
        /// given).
        /// </summary>
        public static void RemObjErrors(DependencyObject target, ValidationRule rule, System.Windows.Data.BindingExpressionBase binding)
        {
            foreach (ValidationError e in Validation.GetErrors(target).ToList())
                if (e.RuleInError == rule && e.BindingInError is System.Windows.Data.BindingExpressionBase && (binding == null || e.BindingInError == binding))
                    Validation.ClearInvalid((System.Windows.Data.BindingExpressionBase)e.BindingInError);
        }
    }

    /// <summary>
    /// What the windows' validation reads: the required marks of the controls, and which property
    /// holds a custom control's value.
    /// </summary>
    public static class dtoctrl
    {
        public static readonly DependencyProperty IsRequiredProperty = DependencyProperty.RegisterAttached("IsRequired", typeof(bool), typeof(dtoctrl), new PropertyMetadata(false));
        public static readonly DependencyProperty IsRequiredMsgProperty = DependencyProperty.RegisterAttached("IsRequiredMsg", typeof(string), typeof(dtoctrl), new PropertyMetadata(""));

        public static void SetIsRequired(this DependencyObject d, bool value) { d.SetValue(IsRequiredProperty, value); }
        public static bool GetIsRequired(this DependencyObject d) { return (bool)d.GetValue(IsRequiredProperty); }
        public static void SetIsRequiredMsg(this DependencyObject d, string value) { d.SetValue(IsRequiredMsgProperty, value); }
        public static string GetIsRequiredMsg(this DependencyObject d) { return (string)d.GetValue(IsRequiredMsgProperty); }

        /// <summary>
        /// The property that holds the value of each custom control type.
        /// </summary>
        public static readonly Dictionary<Type, DependencyProperty> GenBindProps = new Dictionary<Type, DependencyProperty>();

        public static void RegGenBindProp(Type type, DependencyProperty property)
        {
            GenBindProps[type] = property;
        }
    }
}
