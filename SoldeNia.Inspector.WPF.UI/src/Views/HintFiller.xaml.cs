/*
 * Exposes a Message string to its XAML. Because Message is a dependency property, the text can be
 * set through bindings or styles.
 */
using System.Windows;
using System.Windows.Controls;

namespace SoldeNia.Inspector.WPF.UI.Views
{
    /// <summary>
    /// Interaction logic for HintFiller.xaml
    /// </summary>
    public partial class HintFiller : UserControl
    {
        #region dependency properties

        /// <summary>
        /// Registered under the name "Message" with an empty-string default, so an unset message is
        /// empty rather than null.
        /// </summary>
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register("Message", typeof(string), typeof(HintFiller), new PropertyMetadata(string.Empty));

        #endregion dependency properties

        #region ctors

        public HintFiller()
        {
            InitializeComponent();
        }

        #endregion ctors

        #region props

        public string Message
        {
            get { return (string)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        #endregion props
    }
}
