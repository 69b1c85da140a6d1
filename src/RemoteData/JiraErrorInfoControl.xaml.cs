/*
 * Shows error details through a bindable string property and passes a cancel action on to code
 * subscribed to the Cancel event.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// Interaction logic for JiraErrorInfoControl.xaml
    /// </summary>
    public partial class JiraErrorInfoControl : UserControl
    {
        /// <summary>
        /// Registered as a dependency property with an empty-string default. This lets DetailsText
        /// take part in data binding and read as empty rather than null before anything is set.
        /// </summary>
        public static readonly DependencyProperty DetailsTextProperty =
            DependencyProperty.Register("DetailsText", typeof(string), typeof(JiraErrorInfoControl),
                new UIPropertyMetadata(string.Empty));

        [System.ComponentModel.Bindable(true)]
        public string DetailsText
        {
            get { return (string)GetValue(DetailsTextProperty); }
            set { SetValue(DetailsTextProperty, value); }
        }

        public JiraErrorInfoControl()
        {
            InitializeComponent();
        }

        public event EventHandler Cancel;

        /// <summary>
        /// Routed-event handler that re-raises as Cancel with this control as sender. Listeners
        /// therefore need not know which inner element raised it.
        /// </summary>
        private void OnCancel(object sender, RoutedEventArgs e)
        {
            Cancel?.Invoke(this, e);
        }

    }
}
