/*
 * Application class built on MarkPlexApp that, once constructed, stores a window icon loaded from
 * an embedded image resource.
 */
using WPFClasses;
using System.Windows.Media.Imaging;
using System.Windows;
using MarkplexLib;
using MarkplexAmazonLib;
using System.IO;
using System.Xml.Serialization;
using System;

namespace AzGetOrders
{
    public partial class App : MarkPlexApp
    {
        public App()
            : base()
        {
            // Runs after the MarkPlexApp base constructor; the pack URI points at Images/AgO.ico
            // inside this assembly.
            WPFClasses.dtowpf.WinIco = BitmapFrame.Create(new Uri("pack://application:,,,/AzGetOrders;component/Images/AgO.ico"));
        }
    }
}
