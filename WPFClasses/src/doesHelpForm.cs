/*
 * Builds a two-level tree with one node for each type in DOES.Does.StaticTypes and one leaf for
 * each public static method of that type, then passes the chosen leaf's call text back through
 * SelectedMethod. The Insert button and a double-click share one handler, which copies the
 * selected leaf's Tag, sets Ok and closes the window. Showing the window again clears
 * SelectedMethod first. Only leaves carry a Tag, so picking a type node does nothing.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using WPFClasses;

namespace DOESHelp
{
    /// <summary>
    /// Lists the public static methods of the types an expression may name (DOES.Does.StaticTypes);
    /// GTitle holds the caller's text above the list, SelectedMethod the chosen method's text to
    /// insert ("" when closed without a choice). With select false it only shows the list.
    /// </summary>
    public class doesHelpForm : DTODialogWindow
    {
        public StackPanel GTitle = new StackPanel { Margin = new Thickness(3) };
        public string SelectedMethod = "";
        public TreeView Methods = new TreeView { Margin = new Thickness(3) };

        public doesHelpForm(bool select)
        {
            Title = "Expressions";
            Width = 600;
            Height = 500;
            foreach (Type t in DOES.Does.StaticTypes)
            {
                TreeViewItem ti = new TreeViewItem { Header = t.Name };
                // IsSpecialName drops property accessors and operators, leaving plain methods
                // sorted by name. For example, a static Round(Double x) returning Double on type T
                // shows as "Round(Double x) : Double" and is tagged "T.Round(x)", with the
                // parameter names left as placeholders.
                foreach (var g in t.GetMethods(BindingFlags.Public | BindingFlags.Static).Where(m => !m.IsSpecialName).OrderBy(m => m.Name))
                    ti.Items.Add(new TreeViewItem
                    {
                        Header = g.Name + "(" + string.Join(", ", g.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name)) + ") : " + g.ReturnType.Name,
                        Tag = t.Name + "." + g.Name + "(" + string.Join(", ", g.GetParameters().Select(p => p.Name)) + ")"
                    });
                Methods.Items.Add(ti);
            }
            DockPanel dp = new DockPanel();
            DockPanel.SetDock(GTitle, Dock.Top);
            dp.Children.Add(GTitle);
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            DockPanel.SetDock(buttons, Dock.Bottom);
            DTOButton ins = new DTOButton { Content = "Insert", Width = 70, Margin = new Thickness(3), IsDefault = true, Visibility = select ? Visibility.Visible : Visibility.Collapsed };
            DTOButton close = new DTOButton { Content = "Close", Width = 70, Margin = new Thickness(3), IsCancel = true };
            buttons.Children.Add(ins);
            buttons.Children.Add(close);
            dp.Children.Add(buttons);
            // Methods is added after the docked title and buttons, so as the DockPanel's last
            // child it fills the space left between them.
            dp.Children.Add(Methods);
            Content = dp;

            IsVisibleChanged += (s, a) => { if (IsVisible) SelectedMethod = ""; };
            RoutedEventHandler choose = (s, a) =>
            {
                TreeViewItem it = Methods.SelectedItem as TreeViewItem;
                // With select false the handler returns at once, so a double-click picks nothing
                // and the Insert button stays hidden.
                if (!select || it == null || it.Tag == null) return;
                SelectedMethod = (string)it.Tag;
                Ok = true;
                Close();
            };
            ins.Click += choose;
            Methods.MouseDoubleClick += (s, a) => choose(s, a);
            close.Click += (s, a) => Close();
        }
    }
}
