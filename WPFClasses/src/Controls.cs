using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using CaldeVio;

namespace WPFClasses
{
    public class DTOButton : Button { }
    public class DTOLabel : Label { }
    public class DTOTextBox : TextBox { }
    public class DTOTextBlock : TextBlock { }
    public class DTOImage : Image { }
    public class DTODataGrid : DataGrid { }
    public class DTOStackPanel : StackPanel { }
    public class DTORadioButton : RadioButton { }
    public class DTOTreeView : TreeView { }
    public class DTOTreeViewItem : TreeViewItem { }
    public class DTOTabControl : TabControl { }

    /// <summary>
    /// A button showing a picture.
    /// </summary>
    public class DTOImageButton : Button
    {
        public DTOImageButton(string imageUri)
        {
            Content = new Image { Source = new BitmapImage(new Uri(imageUri, UriKind.Absolute)), Stretch = System.Windows.Media.Stretch.None };
        }
    }

    /// <summary>
    /// A button showing a picture and a text.
    /// </summary>
    public class DTOImageTextButton : Button
    {
        public DTOImageTextButton(string imageUri, string text)
        {
            StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new Image { Source = new BitmapImage(new Uri(imageUri, UriKind.Absolute)), Stretch = System.Windows.Media.Stretch.None });
            sp.Children.Add(new TextBlock { Text = text, Margin = new Thickness(3, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            Content = sp;
        }
    }

    /// <summary>
    /// A modal dialog: Ok tells how it was closed; while NoClose is set, closing only hides it, so
    /// it can be shown again.
    /// </summary>
    public class DTODialogWindow : Window
    {
        public bool Ok = false;
        public bool NoClose = false;

        public DTODialogWindow()
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if (dtowpf.WinIco != null) Icon = dtowpf.WinIco;
            // each showing starts unanswered
            IsVisibleChanged += (s, a) => { if (IsVisible) Ok = false; };
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (NoClose)
            {
                e.Cancel = true;
                Hide();
            }
        }
    }

    /// <summary>
    /// Base of the editing panels: SetModified raises Changed and hands the change on to the
    /// document (the nearest parent that is an IModifiableContainer).
    /// </summary>
    public class WPF_UserControlGrid : Grid, INotifyPropertyChanged
    {
        public delegate void ChangedHandler(object sender);
        public event ChangedHandler Changed;
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        public virtual void SetModified(object src)
        {
            if (Changed != null)
                Changed(src);
            IModifiableContainer doc = dtowpf.GetParentOfType(this, typeof(IModifiableContainer)) as IModifiableContainer;
            if (doc != null)
                doc.SetModified(src);
        }
    }

    /// <summary>
    /// A radio button is checked when the bound int equals its ConverterParameter; checking it
    /// stores that number.
    /// </summary>
    public class RadioBoolToIntConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null && System.Convert.ToInt32(value, CultureInfo.InvariantCulture) == System.Convert.ToInt32(parameter, CultureInfo.InvariantCulture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool && (bool)value ? System.Convert.ToInt32(parameter, CultureInfo.InvariantCulture) : Binding.DoNothing;
        }
    }
}
