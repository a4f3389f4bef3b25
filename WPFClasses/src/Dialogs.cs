using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using CaldeVio;

namespace WPFClasses
{
    /// <summary>
    /// A small window that shows the progress of a long job: a picture, a bar (PBar, when
    /// showBar) and a text (ProgressStep).
    /// </summary>
    public class ProgressW : Window
    {
        public ProgressBar PBar = new ProgressBar { Height = 20, Margin = new Thickness(5), Minimum = 0, Maximum = 100 };
        public Label ProgressStep = new Label { HorizontalAlignment = HorizontalAlignment.Center };

        public ProgressW(string imageUri, bool showBar, bool topmost)
        {
            Title = "Please wait ...";
            Width = 400;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = topmost;
            if (dtowpf.WinIco != null) Icon = dtowpf.WinIco;
            StackPanel sp = new StackPanel();
            // The address must be absolute, such as a pack URI; a relative one makes the Uri
            // constructor throw.
            sp.Children.Add(new Image { Source = new BitmapImage(new Uri(imageUri, UriKind.Absolute)), Stretch = System.Windows.Media.Stretch.None, Margin = new Thickness(5) });
            // Without showBar the bar still shows, but as an endless animation, so setting
            // PBar.Value has no visible effect.
            PBar.IsIndeterminate = !showBar;
            sp.Children.Add(PBar);
            sp.Children.Add(ProgressStep);
            Content = sp;
        }
    }

    /// <summary>
    /// About the program: its name, version, evaluation days left or activated, the maker's links.
    /// </summary>
    public class DTOAbout : DTODialogWindow
    {
        public DTOAbout(AppIni ai)
        {
            Title = "About";
            Width = 400;
            SizeToContent = SizeToContent.Height;
            StackPanel sp = new StackPanel { Margin = new Thickness(10) };
            Assembly a = Assembly.GetEntryAssembly();
            sp.Children.Add(new TextBlock { Text = ai.GetAppName(), FontSize = 16, FontWeight = FontWeights.Bold });
            sp.Children.Add(new TextBlock { Text = "Version " + a.GetName().Version });
            TextBlock state = new TextBlock { Margin = new Thickness(0, 5, 0, 5) };
            sp.Children.Add(state);
            // Each address goes through Link, whose Uri constructor throws on a relative, empty or
            // null address, so all three must be set.
            foreach (var l in new[] { Tuple.Create("Home page", ai.downloaduri), Tuple.Create("Support", ai.supporturi), Tuple.Create("Buy", ai.buyurl) })
                sp.Children.Add(dtowpf.Link(l.Item1, l.Item2));
            DTOButton activate = new DTOButton { Content = "Activate ...", Margin = new Thickness(0, 5, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            sp.Children.Add(activate);
            // Both default and cancel, so Enter and Esc close the window.
            DTOButton ok = new DTOButton { Content = "Ok", Width = 70, IsDefault = true, IsCancel = true, Margin = new Thickness(0, 10, 0, 0) };
            sp.Children.Add(ok);
            Content = sp;
            Action show = () =>
            {
                // Days are cut down, not rounded: 2.9 days left shows as 2.
                state.Text = ai.IsActivated ? "Activated" : "Evaluation days left: " + Math.Floor(ai.EvaluationDaysLeft);
                activate.Visibility = ai.IsActivated ? Visibility.Collapsed : Visibility.Visible;
            };
            show();
            activate.Click += (s, e) =>
            {
                // A message shows only when activation fails and gives one; either way the text
                // and the button are refreshed.
                if (!ai.Activate() && !string.IsNullOrWhiteSpace(ai.Message))
                    MessageBox.Show(ai.Message);
                show();
            };
            ok.Click += (s, e) => Close();
        }
    }

    public static partial class dtowpf
    {
        /// <summary>
        /// A link that opens its address in the browser.
        /// </summary>
        public static TextBlock Link(string text, string uri)
        {
            Hyperlink h = new Hyperlink(new Run(text)) { NavigateUri = new Uri(uri) };
            // A Hyperlink outside a navigation host does not navigate by itself; UseShellExecute
            // hands the address to the shell, which opens the default browser.
            h.RequestNavigate += (s, a) => Process.Start(new ProcessStartInfo(a.Uri.AbsoluteUri) { UseShellExecute = true });
            return new TextBlock(h);
        }

        /// <summary>
        /// Asks for an activation key, offering the purchase link; returns the key or "".
        /// </summary>
        public static string InputKey(AppIni ai)
        {
            DTODialogWindow w = new DTODialogWindow { Title = "Activation", Width = 400, SizeToContent = SizeToContent.Height };
            StackPanel sp = new StackPanel { Margin = new Thickness(10) };
            sp.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(ai.Message) ? "Enter the activation key:" : ai.Message + " Enter the activation key:", TextWrapping = TextWrapping.Wrap });
            DTOTextBox key = new DTOTextBox { Margin = new Thickness(0, 5, 0, 5) };
            sp.Children.Add(key);
            sp.Children.Add(Link("Buy a key ...", ai.buyurl));
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0) };
            DTOButton ok = new DTOButton { Content = "Ok", Width = 70, IsDefault = true, Margin = new Thickness(3) };
            DTOButton cancel = new DTOButton { Content = "Cancel", Width = 70, IsCancel = true, Margin = new Thickness(3) };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            sp.Children.Add(buttons);
            w.Content = sp;
            // Only Ok sets Ok; Cancel, Esc and the close box leave it as it was.
            ok.Click += (s, a) => { w.Ok = true; w.Close(); };
            w.ShowDialog();
            // Cancelling and a blank key both give "", so the caller can't tell them apart.
            return w.Ok ? key.Text.Trim() : "";
        }

        /// <summary>
        /// One column per member of the row (an ExpandoObject).
        /// </summary>
        public static void SetDataGridColumnsForExpandoObject(DataGrid grid, object row)
        {
            // Columns come from the row's own keys, and only from this row's; the row must
            // implement IDictionary<string, object> or the cast throws.
            grid.AutoGenerateColumns = false;
            grid.Columns.Clear();
            // Each key becomes a binding path, so a key holding dots or brackets is read as path
            // syntax.
            foreach (string k in ((IDictionary<string, object>)row).Keys)
                grid.Columns.Add(new DataGridTextColumn { Header = k, Binding = new System.Windows.Data.Binding(k) });
        }
    }
}
