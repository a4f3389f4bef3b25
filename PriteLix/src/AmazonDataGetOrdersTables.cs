/*
 * Holds three observable collections of untyped objects and an error message string, with no logic
 * of its own.
 */
using System.Collections.ObjectModel;

namespace PriteLix
{
    public class AmazonDataGetOrdersTables
    {
        /// <summary>
        /// Elements are typed object, so readers must cast each one.
        /// </summary>
        public ObservableCollection<object> Headers { get; set; }
        public ObservableCollection<object> Items { get; set; }
        public ObservableCollection<object> Payment { get; set; }
        public string ErrorMessage { get; set; }
    }
}
