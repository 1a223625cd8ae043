/*
 * Code-behind for one step's popup in a guide: it exposes notifying step state (position, first
 * and last flags, current flag) and dependency properties for header, content and placement that
 * the XAML can bind to, and forwards its navigation buttons to the owning Step. The notifying
 * properties store their values through a NotifyProperty helper created before
 * InitializeComponent, so reads during loading find Props already assigned. The clipboard button
 * flattens the header and content into plain text.
 */
using DalveTra.Core.Extensions;
using DalveTra.WpfCore.Controls;
using System;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

namespace DalveTra.WpfCore.Guide
{
    /// <summary>
    /// Interaction logic for StepPopup.xaml
    /// </summary>
    public partial class StepPopup : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Starts with an empty handler so raising the event never needs a null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (e, i) => { };

        protected Core.PropHelper.NotifyProperty Props;
        public StepPopup()
        {
            Props = new Core.PropHelper.NotifyProperty(this);
            InitializeComponent();
        }
        public Step ParentStep { get; set; }

        public bool IsCurrentStep
        {
            get { return Props.Get(false); }
            set { Props.Set(value); }
        }

        public bool IsFirstStep
        {
            get { return Props.Get(false); }
            set { Props.Set(value); }
        }

        public bool IsLastStep
        {
            get { return Props.Get(false); }
            set { Props.Set(value); }
        }

        public int CurrentStepNr
        {
            get { return Props.Get(0); }
            set { Props.Set(value); }
        }

        public int MaxStepNr
        {
            get { return Props.Get(0); }
            set { Props.Set(value); }
        }


        public string StepInformation
        {
            get { return Props.Get(string.Empty); }
            set { Props.Set(value); }
        }

        public bool IsNextButtonEnabled
        {
            // The value passed to Get depends on ParentStep: with no ExpectedValue, Next starts
            // enabled. The expression is evaluated on every read, so ParentStep must be set before
            // the first read.
            get { return Props.Get(ParentStep.ExpectedValue == null); }
            set { Props.Set(value); }
        }

        internal string Header
        {
            get { return (string)GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        /// <summary>
        /// Registered under the literal name "Header", which has to match the CLR property for XAML
        /// bindings to find it.
        /// </summary>
        internal static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(string), typeof(StepPopup), new PropertyMetadata(string.Empty));

        internal object Contents
        {
            get { return GetValue(ContentsProperty); }
            set { SetValue(ContentsProperty, value); }
        }

        internal static readonly DependencyProperty ContentsProperty =
            DependencyProperty.Register("Contents", typeof(object), typeof(StepPopup), new PropertyMetadata(null));


        internal PlacementMode PlacementMode
        {
            get { return (PlacementMode)GetValue(PlacementModeProperty); }
            set { SetValue(PlacementModeProperty, value); }
        }

        internal static readonly DependencyProperty PlacementModeProperty =
            DependencyProperty.Register("PlacementMode", typeof(PlacementMode), typeof(StepPopup), new PropertyMetadata(PlacementMode.Right));


        internal UIElement PlacementTarget
        {
            get { return (UIElement)GetValue(PlacementTargetProperty); }
            set { SetValue(PlacementTargetProperty, value); }
        }

        internal static readonly DependencyProperty PlacementTargetProperty =
            DependencyProperty.Register("PlacementTarget", typeof(UIElement), typeof(StepPopup), new PropertyMetadata(null));

        /// <summary>
        /// Closing only clears IsCurrentStep; no other step state is reset.
        /// </summary>
        internal void Close()
        {
            IsCurrentStep = false;
        }

        private void popup_Opened(object sender, EventArgs e)
        {

        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            ParentStep.Next();
        }

        private void btnPrevious_Click(object sender, RoutedEventArgs e)
        {
            ParentStep.Previous();
        }


        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            ParentStep.Close();
        }

        private void btnPath_Click(object sender, RoutedEventArgs e)
        {
            ParentStep.Close();
        }

        private void btnClipboard_Click(object sender, RoutedEventArgs e)
        {
            // Example: Header "Save" with string Contents "Click the icon" gives "Save", a line
            // break, then "Click the icon" with no trailing newline.
            var text = new StringBuilder();
            text.AppendLine(Header);

            if (Contents is string contentString)
            {
                text.Append(contentString);
            }
            else if (Contents is UIElement contentsElement)
            {
                // Element content is walked for its text; any other content type adds nothing
                // beyond the header line.
                BuildStringFromChilds(contentsElement, text);
            }

            Clipboard.SetText(text.ToString());
        }

        /// <summary>
        /// Recurses through Panel children in order and appends the text of each Run inside
        /// TextBlocks. Other elements and inlines other than Run add nothing, and no separator is
        /// placed between pieces, so adjacent TextBlocks run together.
        /// </summary>
        private void BuildStringFromChilds(UIElement child, StringBuilder stringBuilder)
        {
            if (child is Panel panel)
            {
                foreach (UIElement subChild in panel.Children)
                {
                    BuildStringFromChilds(subChild, stringBuilder);
                }
            }
            else if (child is TextBlock textBlock)
            {
                foreach (var inline in textBlock.Inlines)
                {
                    if (inline is Run run)
                        stringBuilder.Append(run.Text);
                }
            }
        }
    }
}
