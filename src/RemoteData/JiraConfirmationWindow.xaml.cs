/*
 * Shows a modal confirmation prompt whose message, details, button captions and confirm button
 * appearance are WPF dependency properties, so markup can bind to them and callers set them
 * through the CLR wrappers before calling ShowDialog. A confirm click sets DialogResult to true,
 * which makes ShowDialog return true; callers such as JiraImportWindow.ShowConfirmationWindow
 * treat any other result as a refusal.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Common;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    //========================================================================================

    public partial class JiraConfirmationWindow : Window
    {
        //----------------------------------------------------------------------------

        public const string MessagePropertyDefault   = nameof(Message);
        /// <summary>
        /// The Message and Details constants each serve as both the registered property name and
        /// the default value, so a window whose Message is never set shows the literal text
        /// Message, and the same holds for Details.
        /// </summary>
        public const string DetailsPropertyDefault   = nameof(Details);
        public const string ConfirmTextPropertyDefault   = "Confirm";
        public const string CancelTextPropertyDefault    = "Cancel";
        /// <summary>
        /// JiraImportWindow.ShowConfirmationWindow always assigns ConfirmAppearence, using the
        /// enum's default value when no appearance is given, so this Primary default applies only
        /// to windows created some other way.
        /// </summary>
        public const ControlAppearance ConfirmAppearencePropertyDefault = ControlAppearance.Primary;

        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register(MessagePropertyDefault, typeof(string), typeof(JiraConfirmationWindow),
                new UIPropertyMetadata(MessagePropertyDefault));

        public static readonly DependencyProperty DetailsProperty =
            DependencyProperty.Register(DetailsPropertyDefault, typeof(string), typeof(JiraConfirmationWindow),
                new UIPropertyMetadata(DetailsPropertyDefault));

        public static readonly DependencyProperty ConfirmTextProperty =
            DependencyProperty.Register(nameof(ConfirmText), typeof(string), typeof(JiraConfirmationWindow),
                new UIPropertyMetadata(ConfirmTextPropertyDefault));

        public static readonly DependencyProperty ConfirmAppearenceProperty =
            DependencyProperty.Register(nameof(ConfirmAppearence), typeof(ControlAppearance), typeof(JiraConfirmationWindow),
                new UIPropertyMetadata(ConfirmAppearencePropertyDefault));

        public static readonly DependencyProperty CancelTextProperty =
            DependencyProperty.Register(nameof(CancelText), typeof(string), typeof(JiraConfirmationWindow),
                new UIPropertyMetadata(CancelTextPropertyDefault));

        //----------------------------------------------------------------------------
        //  Properties
        //----------------------------------------------------------------------------

        public string Message
        {
            // The getter casts the boxed value back to string; a null passed to the setter is
            // stored as a local value and comes back as null, not as the registered default.
            get { return (string)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        public string Details
        {
            get { return (string)GetValue(DetailsProperty); }
            set { SetValue(DetailsProperty, value); }
        }

        public string ConfirmText
        {
            get { return (string)GetValue(ConfirmTextProperty); }
            set { SetValue(ConfirmTextProperty, value); }
        }

        public Wpf.Ui.Common.ControlAppearance ConfirmAppearence
        {
            get { return (Wpf.Ui.Common.ControlAppearance)GetValue(ConfirmAppearenceProperty); }
            set { SetValue(ConfirmAppearenceProperty, value); }
        }

        public string CancelText
        {
            get { return (string)GetValue(CancelTextProperty); }
            set { SetValue(CancelTextProperty, value); }
        }

        //----------------------------------------------------------------------------
        //  Construction and initialization
        //----------------------------------------------------------------------------

        /// <summary>   Static constructor. </summary>
        static JiraConfirmationWindow()
        {
            // Runs JiraUIUtilities.InitializeUi before the first instance of this type is built,
            // so it always precedes InitializeComponent.
            JiraUIUtilities.InitializeUi();
        }

        /// <summary>   Default constructor. </summary>
        public JiraConfirmationWindow()
        {
            InitializeComponent();
        }

        //----------------------------------------------------------------------------
        //  UI Event handlers
        //----------------------------------------------------------------------------

        private void OnConfirmClick(object sender, RoutedEventArgs e)
        {
            // On a window opened with ShowDialog, setting DialogResult closes it and makes
            // ShowDialog return true; any other way of closing leaves ShowDialog returning false.
            DialogResult = true;
        }
    }
    //========================================================================================
}
