/*
 * A two-column WPF form for the marketplace account, with labels 120 pixels wide on the left and
 * editors on the right, one auto-height row per field. The constructor builds the layout and marks
 * every field except Service URL as required. Bind afterwards attaches each editor two-way to the
 * matching property of an AmazonMWCPropEntity.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MarkplexAmazonData;
using WPFClasses;

namespace MarkplexAmazonLib
{
    /// <summary>
    /// The marketplace account: the fields a fetch needs are marked required; the country gives
    /// the service endpoint unless a Service URL is entered.
    /// </summary>
    public class AmazonMWCProp : WPF_UserControlGrid
    {
        public DTOTextBox MerchantId = new DTOTextBox();
        public DTOTextBox MarketPlaceId = new DTOTextBox();
        public DTOTextBox AccessKey = new DTOTextBox();
        public DTOTextBox SecretKey = new DTOTextBox();
        /// <summary>
        /// The choices are the keys of AmazonData.Countries, so whatever is selected can be looked
        /// up by AmazonGetServiceURL.
        /// </summary>
        public ComboBox Country = new ComboBox { ItemsSource = AmazonData.Countries.Keys.ToList() };
        public DTOTextBox ServiceUrl = new DTOTextBox();

        public AmazonMWCProp()
        {
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            ColumnDefinitions.Add(new ColumnDefinition());
            // Each tuple holds the label text, the editor and whether the field is required. Its
            // position in the array gives the grid row, and the label text doubles as the required
            // message.
            var fields = new (string, Control, bool)[] { ("Merchant Id", MerchantId, true), ("Marketplace Id", MarketPlaceId, true), ("Access key", AccessKey, true),
                ("Secret key", SecretKey, true), ("Country", Country, true), ("Service URL", ServiceUrl, false) };
            for (int i = 0; i < fields.Length; i++)
            {
                RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                DTOLabel l = new DTOLabel { Content = fields[i].Item1 };
                Children.Add(l);
                SetRow(l, i);
                Control c = fields[i].Item2;
                c.Margin = new Thickness(0, 2, 0, 2);
                Children.Add(c);
                SetRow(c, i);
                SetColumn(c, 1);
                // Optional fields are passed an empty message together with false.
                c.SetIsRequiredMsg(fields[i].Item3 ? fields[i].Item1 : "");
                c.SetIsRequired(fields[i].Item3);
            }
        }

        /// <summary>
        /// Binds the fields to the account.
        /// </summary>
        public void Bind(AmazonMWCPropEntity ent)
        {
            // These path strings must match the property names of AmazonMWCPropEntity exactly; WPF
            // only traces a binding to a misspelled path and leaves the box unconnected.
            foreach (var f in new (Control, string)[] { (MerchantId, "MerchantId"), (MarketPlaceId, "MarketPlaceId"), (AccessKey, "AccessKey"), (SecretKey, "SecretKey"), (ServiceUrl, "ServiceUrl") })
                f.Item1.SetBinding(TextBox.TextProperty, new Binding(f.Item2) { Mode = BindingMode.TwoWay });
            Country.SetBinding(ComboBox.SelectedItemProperty, new Binding("Country") { Mode = BindingMode.TwoWay });
            // The bindings resolve their paths against this DataContext, so the entity given here
            // is the one that edits write into.
            DataContext = ent;
        }
    }
}
