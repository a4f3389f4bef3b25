using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CaldeVio;

namespace WPFClasses
{
    /// <summary>
    /// Holds a window's content under a document menu (New, Open, Save, Save as, Delete) and the
    /// document's name; tracks unsaved changes. Derived documents override Blank, Load, Save,
    /// SaveAs, Open and MakeMenu and call the base steps.
    /// </summary>
    public class WPF_Document : ContentControl, IModifiableContainer
    {
        public Menu DocMenu = new Menu();
        public MenuItem StatusMenuItem = new MenuItem { Header = "Document" };
        public MenuItem CMNew = new MenuItem { Header = "New" };
        public MenuItem CMOpen = new MenuItem { Header = "Open ..." };
        public MenuItem CMSave = new MenuItem { Header = "Save" };
        public MenuItem CMSaveAs = new MenuItem { Header = "Save as ..." };
        public MenuItem CMDelete = new MenuItem { Header = "Delete" };
        public TextBlock DocumentNameOrPath = new TextBlock { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        public TextBlock ModifiedMark = new TextBlock { Text = "*", Margin = new Thickness(3, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };

        /// <summary>
        /// Unsaved changes.
        /// </summary>
        public bool Modified = false;

        bool made = false;

        public WPF_Document()
        {
            Loaded += (s, a) =>
            {
                if (made) return;
                made = true;
                // the content given in XAML goes under the menu
                object content = Content;
                Content = null;
                DockPanel dp = new DockPanel();
                DockPanel top = new DockPanel();
                DockPanel.SetDock(top, Dock.Top);
                top.Children.Add(DocMenu);
                top.Children.Add(DocumentNameOrPath);
                top.Children.Add(ModifiedMark);
                dp.Children.Add(top);
                if (content is UIElement) dp.Children.Add((UIElement)content);
                Content = dp;
                DocMenu.Items.Add(StatusMenuItem);
                MakeMenu();
                Blank();
            };
            // an edit the user makes marks the document modified
            AddHandler(TextBoxBase.TextChangedEvent, new RoutedEventHandler(UserEdit));
            AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(UserEdit));
            AddHandler(Selector.SelectionChangedEvent, new RoutedEventHandler(UserEdit));
        }

        void UserEdit(object sender, RoutedEventArgs a)
        {
            UIElement src = a.OriginalSource as UIElement;
            if (made && src != null && src.IsKeyboardFocusWithin && !(src is TabControl) && !(src is DataGrid))
                SetModified(src);
        }

        /// <summary>
        /// A menu is a focus scope of its own, so choosing Save leaves the edited text box focused
        /// and its text not yet in its source: this sends it there.
        /// </summary>
        public void CommitEdit()
        {
            TextBox tb = FocusManager.GetFocusedElement(FocusManager.GetFocusScope(this)) as TextBox;
            var be = tb == null ? null : tb.GetBindingExpression(TextBox.TextProperty);
            if (be != null) be.UpdateSource();
        }

        public virtual void SetModified(object src)
        {
            Modified = true;
            ShowStatus();
        }

        /// <summary>
        /// Shows whether there are unsaved changes.
        /// </summary>
        public virtual void ShowStatus()
        {
            ModifiedMark.Visibility = Modified ? Visibility.Visible : Visibility.Collapsed;
            CMSave.IsEnabled = Modified || string.IsNullOrWhiteSpace(DocumentNameOrPath.Text);
            CMDelete.IsEnabled = File.Exists(DocumentNameOrPath.Text);
        }

        public virtual void MakeMenu()
        {
            StatusMenuItem.Items.Clear();
            foreach (MenuItem m in new[] { CMNew, CMOpen, CMSave, CMSaveAs, CMDelete })
                StatusMenuItem.Items.Add(m);
            CMNew.Click += (s, a) => Blank();
            CMOpen.Click += (s, a) => Open();
            CMSave.Click += (s, a) => Save();
            CMSaveAs.Click += (s, a) => SaveAs();
            CMDelete.Click += (s, a) => Delete();
        }

        /// <summary>
        /// Unsaved changes: asks to save them; Yes saves, No goes on, Cancel stops.
        /// </summary>
        public virtual bool CheckChanges()
        {
            if (!Modified) return true;
            switch (MessageBox.Show("Save changes?", "?", MessageBoxButton.YesNoCancel))
            {
                case MessageBoxResult.Yes: return Save();
                case MessageBoxResult.No: return true;
                default: return false;
            }
        }

        /// <summary>
        /// Starts a new document.
        /// </summary>
        public virtual bool Blank()
        {
            if (!CheckChanges()) return false;
            Modified = false;
            ShowStatus();
            return true;
        }

        /// <summary>
        /// The document is loaded: nothing is unsaved.
        /// </summary>
        public virtual bool Load()
        {
            Modified = false;
            ShowStatus();
            return true;
        }

        /// <summary>
        /// Called once the derived document has chosen what to open.
        /// </summary>
        public virtual bool Open()
        {
            if (!CheckChanges()) return false;
            return Load();
        }

        /// <summary>
        /// Called once the derived document has written itself.
        /// </summary>
        public virtual bool Save()
        {
            Modified = false;
            ShowStatus();
            return true;
        }

        public virtual bool SaveAs()
        {
            return Save();
        }

        /// <summary>
        /// Deletes the document's file after asking, and starts a new document.
        /// </summary>
        public virtual bool Delete()
        {
            string path = DocumentNameOrPath.Text;
            if (!File.Exists(path) || MessageBox.Show("Delete " + path + " ?", "Confirm!", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return false;
            File.Delete(path);
            Modified = false;
            return Blank();
        }
    }
}
