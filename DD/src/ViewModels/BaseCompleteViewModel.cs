/*
 * Shared base for the completion screens. It holds the bindable text, image, visibility and state
 * values that a finished operation's summary view shows, and it fixes the navigation buttons for
 * that screen. Subclasses set these properties, mostly inside their UpdateControls override, and
 * each setter stores the value and raises OnPropertyChanged with the property's own name so
 * bindings refresh. The base hides and disables the home, help, main and cancel buttons both on a
 * navigation refresh and when the view is about to close. Subclasses that need Home back set it
 * again after calling these methods.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Collections.ObjectModel;
using System.Windows.Documents;
using DD.Commands;
using DD.Interfaces;
using DD.classes;
using DD.Menus;
using NortaRo;
using NortaRo.DD2Viewer;
using DD.Resources.Strings;

namespace DD.ViewModels
{
    public class BaseCompleteViewModel: BaseViewModel
    {
        #region Private properties

        /// <summary>
        /// Backing fields for the public properties below; within this class each is written only
        /// through its setter, so no change notification is skipped.
        /// </summary>
        private ObservableCollection<Inline> inlineList;
        private bool isIndeterminate;
        private ImageSource mainImageSource;
        private ImageSource stateImageSource;
        private string mainCaptionLabel;
        private string stateLabel;
        private string stateValue;
        private string pathLabel;
        private string pathValue;
        private string descriptionValue;
        private string sourceTypeLabel;
        /// <summary>
        /// Defaults to true, so the source label shows unless a subclass turns it off, as the
        /// clean-up screen does.
        /// </summary>
        private bool sourceLabelVisisble = true;
        private string sourceLabel;
        private string tutorialLabel;
        private string firstButtonTitle;
        private MainCommands firstCommandParam;
        private bool methodVisible;
        private bool descriptionVisible;
        private string methodLabel;
        private string methodValue;
        private string subCaptionLabel;
        /// <summary>
        /// Starts as CompleteOk, so a screen that never sets CompleteSate shows the success state.
        /// </summary>
        private PrState completeSate = PrState.CompleteOk;
        /// <summary>
        /// Backs SecondaryButtonEnabled rather than a property of its own name, and is distinct
        /// from the SecondaryButtonEnable flag that subclasses also set.
        /// </summary>
        private bool showResultsEnabled;

        #endregion

        #region Public methods

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool b)
        {
        }

        /// <summary>
        /// Runs after the base close logic so these four buttons end hidden and disabled whatever
        /// the base left. The recovery and clean-up screens call this and then turn Home back on.
        /// </summary>
        public override void WillClosingView()
        {
            base.WillClosingView();
            HomeButtonVisible = HomeButtonEnable = false;
            HelpButtonEnable = HelpButtonVisible = false;
            MainButtonVisible = MainButtonEnable = false;
            CancelButtonEnable = CancelButtonVisible = false;
        }

        /// <summary>
        /// Forces the same four buttons off after the base refresh, so a navigation update does not
        /// re-show them on this screen.
        /// </summary>
        public override void UpdateNaviControls()
        {
            base.UpdateNaviControls();
            HomeButtonVisible = HomeButtonEnable = false;
            HelpButtonEnable = HelpButtonVisible = false;
            MainButtonVisible = MainButtonEnable = false;
            CancelButtonEnable = CancelButtonVisible = false;
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Setters here and below do not compare with the old value, so every assignment raises a
        /// change notification even when the value is unchanged.
        /// </summary>
        public ObservableCollection<Inline> InlineList
        {
            get { return inlineList; }
            set { inlineList = value; OnPropertyChanged("InlineList"); }
        }

        public bool IsIndeterminate
        {
            get { return isIndeterminate; }
            set
            {
                isIndeterminate = value;
                OnPropertyChanged("IsIndeterminate");
            }
        }

        public ImageSource MainImageSource
        {
            get { return mainImageSource; }
            set
            {
                mainImageSource = value;
                OnPropertyChanged("MainImageSource");
            }
        }

        public ImageSource StateImageSource
        {
            get { return stateImageSource; }
            set
            {
                stateImageSource = value;
                OnPropertyChanged("StateImageSource");
            }
        }

        /// <summary>
        /// Main summary line. On failure the backup screen puts the raw error text here; the
        /// clean-up and recovery screens put a formatted count and size.
        /// </summary>
        public string MainCaptionLabel
        {
            get { return mainCaptionLabel; }
            set
            {
                mainCaptionLabel = value;
                OnPropertyChanged("MainCaptionLabel");
            }
        }

        public string StateLabel
        {
            get { return stateLabel; }
            set
            {
                stateLabel = value;
                OnPropertyChanged("StateLabel");
            }
        }
        /// <summary>
        /// The notified name matches the property name StateValue, so bindings to
        /// StateValue refresh when it changes.
        /// </summary>
        public string StateValue
        {
            get { return stateValue; }
            set
            {
                stateValue = value;
                OnPropertyChanged("StateValue");
            }
        }

        public string PathLabel
        {
            get { return pathLabel; }
            set
            {
                pathLabel = value;
                OnPropertyChanged("PathLabel");
            }
        }
        public string PathValue
        {
            get { return pathValue; }
            set
            {
                pathValue = value;
                OnPropertyChanged("PathValue");
            }
        }

        public string DescriptionValue
        {
            get { return descriptionValue; }
            set
            {
                descriptionValue= value;
                OnPropertyChanged("DescriptionValue");
            }
        }

        public string SourceTypeLabel
        {
            get { return sourceTypeLabel; }
            set
            {
                sourceTypeLabel = value;
                OnPropertyChanged("SourceTypeLabel");
            }
        }
        
        public bool SourceLabelVisisble
        {
            get { return sourceLabelVisisble; }
            set
            {
                sourceLabelVisisble = value;
                OnPropertyChanged("SourceLabelVisisble");
            }
        }
        public string SourceLabel
        {
            get { return sourceLabel; }
            set
            {
                sourceLabel= value;
                OnPropertyChanged("SourceLabel");
            }
        }

        public string TutorialLabel
        {
            get { return tutorialLabel; }
            set
            {
                tutorialLabel= value;
                OnPropertyChanged("TutorialLabel");
            }
        }

        public string FirstButtonTitle
        {
            get { return firstButtonTitle; }
            set
            {
                firstButtonTitle= value;
                OnPropertyChanged("FirstButtonTitle");
            }
        }

        public MainCommands FirstCommandParam
        {
            get { return firstCommandParam; }
            set
            {
                firstCommandParam= value;
                OnPropertyChanged("FirstCommandParam");
            }
        }

        public bool MethodVisible
        {
            get { return methodVisible; }
            set
            {
                methodVisible = value;
                OnPropertyChanged("MethodVisible");
            }
        }

        public bool DescriptionVisible
        {
            get { return descriptionVisible; }
            set
            {
                descriptionVisible = value;
                OnPropertyChanged("DescriptionVisible");
            }
        }
        public string MethodLabel
        {
            get { return methodLabel; }
            set
            {
                methodLabel = value;
                OnPropertyChanged("MethodLabel");
            }
        }

        public string MethodValue
        {
            get { return methodValue; }
            set
            {
                methodValue= value;
                OnPropertyChanged("MethodValue");
            }
        }

        public string SubCaptionLabel
        {
            get { return subCaptionLabel; }
            set
            {
                subCaptionLabel = value;
                OnPropertyChanged("SubCaptionLabel");
            }
        }

        /// <summary>
        /// Outcome shown by the view. Subclasses choose CompleteOk or CompleteErr from their
        /// result; for example, the clean-up screen picks CompleteErr when the run was cancelled or
        /// had errors.
        /// </summary>
        public PrState CompleteSate
        {
            get { return completeSate; }
            set
            {
                completeSate = value;
                OnPropertyChanged("CompleteSate");
            }
        }
        /// <summary>
        /// Notifies under its own name although the value lives in showResultsEnabled; every
        /// completion screen here sets it to true.
        /// </summary>
        public bool SecondaryButtonEnabled
        {
            get { return showResultsEnabled; }
            set
            {
                showResultsEnabled = value;
                OnPropertyChanged("SecondaryButtonEnabled");
            }
        }
        #endregion
    }
}
