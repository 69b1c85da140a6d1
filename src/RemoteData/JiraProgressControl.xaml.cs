/*
 * Code-behind for a progress control that only loads its markup and has no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// Interaction logic for JiraProgressControl.xaml
    /// </summary>
    public partial class JiraProgressControl : UserControl
    {
        public JiraProgressControl()
        {
            InitializeComponent();
        }
    }
}
