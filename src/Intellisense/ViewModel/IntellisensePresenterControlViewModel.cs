using BrariTro.Common;
using BrariTro.Intellisense.Model;
using BrariTro.Intellisense.View;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace BrariTro.Intellisense.ViewModel
{
    /// <summary>
    /// This class represents the view model for the Intellisense presenter control,
    /// it connects the view which is defined in XAML to the viewmodel which is defined in c#
    /// </summary>
    public class IntellisensePresenterControlViewModel : NotificationObject
    {
        /// <summary>
        /// This is the default text for the "context not found" MessageBox text
        /// </summary>
        private const string NoDataContextFoundText = "Context not found";

        /// <summary>
        /// Represents the collection of completions
        /// </summary>
        private ICollectionView m_completionsCollectionView;

        /// <summary>
        /// Represents the image for the show all button
        /// </summary>
        private ImageSource m_allFilterImage;

        /// <summary>
        /// Represents the toggle for the all filter
        /// </summary>
        private bool m_isAllFilterActive;

        /// <summary>
        /// Represents the color for the data context, white if found, red if not found
        /// </summary>
        private Brush m_dataContextFoundColor;

        /// <summary>
        /// Represents the notification message of the data context found
        /// Is null if data context was found
        /// </summary>
        private string m_dataContextNotFoundText;

        /// <summary>
        /// Represents the visibility of the "not found" label
        /// </summary>
        private Visibility m_dataContextNotFoundVisibility;

        /// <summary>
        /// Represents the image to be used for the is feature filter
        /// </summary>
        private ImageSource m_isFeatureFilterImage;

        /// <summary>
        /// Represents whether the is feature filter is active
        /// </summary>
        private bool m_isFeatureFilterActive;

        /// <summary>
        /// Represents the image to be used for the is extension filter
        /// </summary>
        private ImageSource m_isExtensionFilterImage;

        /// <summary>
        /// Represents whether the is extension filter is active
        /// </summary>
        private bool m_isExtensionFilterActive;

        /// <summary>
        /// Collection of the completion filter types
        /// </summary>
        private ObservableCollection<CompletionTypeFilter> m_completionTypeFilters = new ObservableCollection<CompletionTypeFilter>();

        /// <summary>
        /// Get the current completion session
        /// </summary>
        public ICompletionSession CompletionSession { get; }

        /// <summary>
        /// Gets or Sets the collection view for the Intellisense completions
        /// </summary>
        public ICollectionView CompletionsCollectionView
        {
            get { return this.m_completionsCollectionView; }
            set { this.SetAndRaise(ref this.m_completionsCollectionView, value); }
        }

        /// <summary>
        /// Gets or Sets the source image of the all filter button
        /// </summary>
        public ImageSource AllFilterImage
        {
            get { return this.m_allFilterImage; }
            set { this.SetAndRaise(ref this.m_allFilterImage, value); }
        }

        /// <summary>
        /// Gets or sets the property for the all filter toggle button
        /// </summary>
        public bool IsAllFilterActive
        {
            get { return this.m_isAllFilterActive; }
            set { this.SetAndRaise(ref this.m_isAllFilterActive, value); }
        }

        /// <summary>
        /// Gets or sets the data context found color
        /// </summary>
        public Brush DataContextFoundColor
        {
            get { return this.m_dataContextFoundColor; }
            set { this.SetAndRaise(ref this.m_dataContextFoundColor, value); }
        }

        /// <summary>
        /// Gets or sets the data context not found text (i.e. tool tip text)
        /// </summary>
        public string DataContextNotFoundText
        {
            get { return this.m_dataContextNotFoundText; }
            set { this.SetAndRaise(ref this.m_dataContextNotFoundText, value); }
        }

        /// <summary>
        /// Gets or sets the data context not found visibility
        /// </summary>
        public Visibility DataContextNotFoundVisibility
        {
            get { return this.m_dataContextNotFoundVisibility; }
            set { this.SetAndRaise(ref this.m_dataContextNotFoundVisibility, value); }
        }

        /// <summary>
        /// Gets or sets the collection of the completion type filters
        /// </summary>
        public ObservableCollection<CompletionTypeFilter> CompletionTypeFilters
        {
            get { return this.m_completionTypeFilters; }
            set { this.SetAndRaise(ref this.m_completionTypeFilters, value); }
        }

        /// <summary>
        /// Gets or sets the property for the is feature filter source image
        /// </summary>
        public ImageSource IsFeatureFilterImage
        {
            get { return this.m_isFeatureFilterImage; }
            set { this.SetAndRaise(ref this.m_isFeatureFilterImage, value); }
        }

        /// <summary>
        /// Gets or sets the property for the is feature filter toggle button
        /// </summary>
        public bool IsFeatureFilterActive
        {
            get { return this.m_isFeatureFilterActive; }
            set { this.SetAndRaise(ref this.m_isFeatureFilterActive, value); }
        }

        /// <summary>
        /// Gets or sets the property for the is extension filter source image
        /// </summary>
        public ImageSource IsExtensionFilterImage
        {
            get { return this.m_isExtensionFilterImage; }
            set { this.SetAndRaise(ref this.m_isExtensionFilterImage, value); }
        }

        /// <summary>
        /// Gets or sets the property for the is extension toggle button
        /// </summary>
        public bool IsExtensionFilterActive
        {
            get { return this.m_isExtensionFilterActive; }
            set { this.SetAndRaise(ref this.m_isExtensionFilterActive, value); }
        }

        /// <summary>
        /// Gets the current substring for filtering the intellisense hints 
        /// </summary>
        public string UserText
        {
            get
            {
                // This is the applicable span's current text in lower case, or null when no set is
                // selected; DoFiltering and selection compare it with lower-cased display text.
                return CompletionSession.SelectedCompletionSet?.ApplicableTo.GetText(CompletionSession.SelectedCompletionSet.ApplicableTo.TextBuffer.CurrentSnapshot)?.ToLower();
            }
        }

        /// <summary>
        /// Gets or Sets the scroll event 
        /// </summary>
        public event ScrollEventHandler ScrollEvent;

        /// <summary>
        /// Gets or Sets the custom auto complete tool tip event
        /// </summary>
        public event ToolTipEventHandler ToolTipEvent;

        /// <summary>
        /// Gets or Sets the command for the toggle all filter button
        /// </summary>
        public IDelegateCommand AllFilterCommand { get; private set; }

        /// <summary>
        /// Gets or Sets the command for the toggle is feature filter button
        /// </summary>
        public IDelegateCommand IsFeatureFilterCommand { get; private set; }

        /// <summary>
        /// Gets or Sets the command for the toggle is extension filter button
        /// </summary>
        public IDelegateCommand IsExtensionFilterCommand { get; private set; }

        /// <summary>
        /// Ctor for the ViewModel class
        /// </summary>
        /// <param name="completionSession"></param>
        public IntellisensePresenterControlViewModel(ICompletionSession completionSession)
        {
            // Must be check when a method is called from UI thread
            ThreadHelper.ThrowIfNotOnUIThread();

            // Setup delegate commands
            this.AllFilterCommand = DelegateCommand.Create(this.SetAllFilterActive);
            this.IsFeatureFilterCommand = DelegateCommand.Create(this.SetIsFeatureFilterActive);
            this.IsExtensionFilterCommand = DelegateCommand.Create(this.SetIsExtensionFilterActive);

            // Setup data context found
            var dataContextFound = EntityParser.Instance.DataContextFound;
            // These three properties all come from the same flag: white, no text and collapsed
            // when a data context was found; dark red, the message and visible when none was.
            this.DataContextFoundColor = dataContextFound ? Brushes.White : Brushes.DarkRed;
            this.DataContextNotFoundText = dataContextFound ? null : NoDataContextFoundText;
            this.DataContextNotFoundVisibility = dataContextFound ? Visibility.Collapsed : Visibility.Visible;

            this.CompletionSession = completionSession;
            this.CompletionSession.Dismissed += this.CompletionSessionDismissed;

            // The view wraps a copy of the set's completions made once here, so later changes to
            // the set are not shown in it.
            var completionsList = this.CompletionSession.SelectedCompletionSet.Completions.ToList();
            this.CompletionsCollectionView = CollectionViewSource.GetDefaultView(completionsList);

            // Setup image sources for filter buttons
            this.AllFilterImage = Resources.ToImageSourceStatic(BrariTro.Properties.Resources.all);
            this.IsFeatureFilterImage = Resources.ToImageSourceStatic(BrariTro.Properties.Resources.isfeature);
            this.IsExtensionFilterImage = Resources.ToImageSourceStatic(BrariTro.Properties.Resources.isextension);

            // Setup button states
            this.IsAllFilterActive = true;
            this.IsExtensionFilterActive = false;
            this.IsFeatureFilterActive = false;

            //Setup Completion types collection view
            this.CompletionTypeFilters = new ObservableCollection<CompletionTypeFilter>(from item in completionsList
                                                                                        group item by item.IconAutomationText into grp
                                                                                        select new CompletionTypeFilter(grp.Key, grp.First().IconSource, false));

            this.CompletionsCollectionView.Filter = this.DoFiltering;
            // Moving the current item updates the session's selection, so Commit inserts the
            // highlighted entry.
            this.CompletionsCollectionView.CurrentChanged += this.CompletionsCollectionView_CurrentChanged;

            foreach (var filterType in this.CompletionTypeFilters)
            {
                filterType.PropertyChanged += this.FilterPropertyChanged;
            }

            //This highlights the correct item based on what has been typed by the user
            this.SelectItemBasedOnTextFiltering();

            // Setup handlers
            this.CompletionSession.TextView.TextBuffer.Changed += TextBufferChanged;
        }

        private void CompletionsCollectionView_CurrentChanged(object sender, EventArgs e)
        {            
            var item = this.CompletionsCollectionView.CurrentItem;
            if (item != null)
            {
                try
                {
                    if (this.CompletionSession.SelectedCompletionSet != null)
                    {
                        // The selection is both marked as selected and marked as unique.
                        this.CompletionSession.SelectedCompletionSet.SelectionStatus = new CompletionSelectionStatus(item as Completion, true, true);
                    }
                }
                catch{}
            }
        }

        /// <summary>
        /// This is a notify property change event that is raised when the filter types are toggled on or off
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FilterPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Setup toggle state of all filter
            if ((sender as CompletionTypeFilter).Enabled)
            {
                this.IsAllFilterActive = false;
            }
            else if (this.CompletionTypeFilters.All(c => !c.Enabled))
            {
                this.IsAllFilterActive = true;
            }

            this.CompletionsCollectionView.Refresh();
        }

        /// <summary>
        /// This is the main filtering method, it returns true or false when an item in the collection is 
        /// referenced and executes the filter on them
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private bool DoFiltering(object obj)
        {
            // Must be check when a method is called from UI thread
            ThreadHelper.ThrowIfNotOnUIThread();

            var completion = (Completion)obj;
            var userText = this.UserText;
            // An empty or dot-only prefix filters nothing, so a list opened just after a dot shows
            // every entry.
            if (userText != null && userText != "." && !string.IsNullOrWhiteSpace(userText))
            {
                if (completion.DisplayText?.ToLower()?.StartsWith(userText) != true)
                {
                    return false;
                }
            }

            // Get a list of the enabled filter types
            var activeFilters = (from f in this.CompletionTypeFilters where f.Enabled select f).ToList();
            var completionComparer = EntityParser.Instance.CompletionComparer;

            // Setup Name filter line
            if (this.IsExtensionFilterActive && completionComparer.ContainsKey(completion))
            {
                // Item2 of the comparer entry is compared against the current extension's name;
                // entries with no name pass this filter.
                var attributeName = completionComparer[completion].Item2;
                var viewName = ParserUtils.GetNameFromPath(EntityParser.Instance.CurrentExtension);
                
                if (attributeName != null && NameViewComparer(viewName, attributeName) == false)
                {
                    return false;
                }
            }

            if (this.IsFeatureFilterActive && completionComparer.ContainsKey(completion))
            {
                var feature = completionComparer[completion].Item1;
                // With the feature filter on, an entry with no feature is hidden; otherwise it
                // must belong to the current feature or to one of that feature's ancestors.
                if (feature == null || !IsInParentFeatureFilter(feature, EntityParser.Instance.CurrentFeature))
                {
                    return false;
                }
            }

            // The type filters only apply when All is off and at least one type is enabled;
            // otherwise every entry left after the checks above is shown.
            return this.IsAllFilterActive || activeFilters.Count() == 0 || activeFilters.FirstOrDefault( filt => filt.CompletionFilterType == completion.IconAutomationText) != null;
        }

        //Splits a string on each capital letter
        private string[] SplitCamelCase(string source)
        {
            // The lookahead splits before each capital except at the start, e.g. "SalesOrder"
            // becomes "Sales", "Order".
            return Regex.Split(source, @"(?<!^)(?=[A-Z])");
        }

        private bool NameViewComparer(string viewName, string entityName)
        {
            // The suffix words are removed before splitting, so e.g. a view "SalesOrderCard" and
            // an entity "SalesOrderEntity" both become "Sales", "Order" and match.
            var viewArrayName = SplitCamelCase(viewName
                .Replace("Card","")
                .Replace("Register","")
                .Replace("View","")
                .Replace("Entity", ""));

            var entityArrayName = SplitCamelCase(entityName
                .Replace("Card", "")
                .Replace("Register", "")
                .Replace("View", "")
                .Replace("Entity", ""));

            return viewArrayName.SequenceEqual(entityArrayName);
        }

        private bool IsInParentFeatureFilter(string feature, string contextFeature)
        {
            // Must be check when a method is called from UI thread
            ThreadHelper.ThrowIfNotOnUIThread();

            var features = EntityParser.Instance.CompletionData.Features;

            // The current feature may list several names separated by commas; each one and all of
            // its ancestors count as matches.
            var featureList = GetParentFeatures(contextFeature.Split(',').ToHashSet(), features);

            foreach (var f in featureList)
            {
                if (feature == f)
                {
                    return true;
                }
            }
            return false;
        }

        private HashSet<string> GetParentFeatures(HashSet<string> featuresList, Dictionary<string, Feature> allFeatures)
        {
            // A list of all of the features that participate in the completion filter
            var featuresFilterList = new HashSet<string>();

            foreach (var item in featuresList)
            {
                if (allFeatures.ContainsKey(item))
                {
                    featuresFilterList.Add(allFeatures[item].Name);

                    if (allFeatures[item].ParentFeatureName is string parentFeatures)
                    {
                        // Parents can also be comma-separated lists and are followed recursively;
                        // a cycle in the parent links would never end.
                        featuresFilterList.UnionWith(GetParentFeatures(parentFeatures.Split(',').ToHashSet(), allFeatures));
                    }
                }
            }

            return featuresFilterList;
        }

        private bool CheckParentFeatures(string[] featuresList, string contextFeature, Dictionary<string, Feature> allFeatures)
        {
            foreach (var feature in featuresList)
            {
                if (feature == contextFeature)
                    return true;
                if (allFeatures.ContainsKey(feature))
                {
                    if (allFeatures[feature].ParentFeatureName is string parentFeatures)
                    {
                        return CheckParentFeatures(parentFeatures.Split(','), contextFeature, allFeatures);
                    }
                }
            }
            return false;
        }

        // Checks whether the context feature name matches the many features of a retrieved entity (entity complex completions)
        private bool IsParentFeatureFilter(string features, string contextFeature)
        {
            // Must be check when a method is called from UI thread
            ThreadHelper.ThrowIfNotOnUIThread();

            bool isOfParentFeature = false;

            var allFeatures = EntityParser.Instance.CompletionData.Features;

            if (features != contextFeature)
            {
                if (allFeatures.ContainsKey(contextFeature))
                {
                    for (var parentFeatures = allFeatures[contextFeature].ParentFeatureName; parentFeatures != null; parentFeatures = allFeatures[parentFeatures]?.ParentFeatureName)
                    {
                        if (allFeatures[parentFeatures]?.Name == features)
                        {
                            isOfParentFeature = true;
                            break;
                        }
                    }
                }
            }
            else
            {
                isOfParentFeature = true;
            }

            return isOfParentFeature;
        }

        private void GetParentFeature()
        {

        }

        /// <summary>
        /// This method is used to dispose of the session and event handlers when the session is
        /// dismissed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CompletionSessionDismissed(object sender, EventArgs e)
        {
            // Both handlers are removed here so the buffer no longer calls this view model after
            // the session closes.
            this.CompletionSession.TextView.TextBuffer.Changed -= TextBufferChanged;
            this.CompletionSession.Dismissed -= this.CompletionSessionDismissed;
        }

        /// <summary>
        /// This method sets the selected item in the completion set
        /// displayed in the presenter
        /// </summary>
        /// <param name="completionItem"></param>
        public void SelectItem(Completion completionItem)
        {
            this.CompletionsCollectionView.MoveCurrentTo(completionItem);
        }

        /// <summary>
        /// This method selects an item based on filtering what the user has already typed, so
        /// it will find an item that most closely matches what they have typed
        /// </summary>
        private void SelectItemBasedOnTextFiltering()
        {
            var userText = this.UserText;
            var itemSelected = false;

            if (!string.IsNullOrEmpty(userText))
            {
                foreach (Completion completion in this.CompletionsCollectionView)
                {
                    if (completion.DisplayText?.ToLower().StartsWith(userText) == true)
                    {
                        this.SelectItem(completion);
                        itemSelected = true;
                        break;
                    }
                }
            }

            if (!itemSelected)
            {
                this.CompletionsCollectionView.MoveCurrentToFirst();
            }

            this.ScrollEvent?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// This method is called whenever the buffer changes, it will reload the collection view
        /// and then filter based on the user's text
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBufferChanged(object sender, TextContentChangedEventArgs e)
        {
            // A single typed space does not change the filtering
            if(e.Changes.Count == 1 && e.Changes[0].NewText == " ")
            {
                return;
            }

            this.CompletionsCollectionView.Refresh();
            this.SelectItemBasedOnTextFiltering();
        }

        /// <summary>
        /// This is a method that moves the collection view's selected index by a relative amount
        /// </summary>
        /// <param name="relativeIndex"></param>
        public void MoveCurrentByIdx(int relativeIndex)
        {
            var newIdx = this.CompletionsCollectionView.CurrentPosition + relativeIndex;

            var itemCount = 0;
            // ICollectionView has no count property, so the filtered entries are counted by
            // walking the view.
            foreach (var item in this.CompletionsCollectionView)
                itemCount++;

            if (itemCount == 0)
            {
                return;
            }

            // The new position is clamped to the filtered range, e.g. moving down 5 from position
            // 3 in a view of 6 entries lands on position 5.
            if (newIdx >= itemCount)
            {
                newIdx = itemCount - 1;
            }
            if (newIdx < 0)
            {
                newIdx = 0;
            }

            this.CompletionsCollectionView.MoveCurrentToPosition(newIdx);
            this.ScrollEvent?.Invoke(this, new EventArgs());
            this.ToolTipEvent?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// This method will move the current selected item in the collection view to the first position
        /// </summary>
        public void MoveCurrentToFirst()
        {
            this.CompletionsCollectionView.MoveCurrentToFirst();
        }

        /// <summary>
        /// This method will move the current selected item in the collection view to the last position
        /// </summary>
        public void MoveCurrentToLast()
        {
            this.CompletionsCollectionView.MoveCurrentToLast();
        }

        /// <summary>
        /// This method contains the logic for setting the tool tip
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="toolTip"></param>
        public CustomToolTip SetToolTip(CustomToolTip toolTip, object sender, ListView listView)
        {
            // Set up tool tip properties
            var context = toolTip.DataContext as CustomToolTipViewModel;

            if (context != null)
            {
                if (sender is Grid grid)
                {
                    if (grid.DataContext is Completion item)
                    {
                        context.ToolTipText = item.Description;
                        context.PlacementTarget = grid;
                    }
                }
                else
                {
                    // When the sender is not a grid, the tooltip follows the list's selected item;
                    // this assumes an item is selected.
                    context.ToolTipText = (listView.SelectedItem as Completion).Description;
                    context.PlacementTarget = (ListViewItem)listView.ItemContainerGenerator.ContainerFromItem(listView.SelectedItem as Completion);
                }

                context.IsOpen = true;
            }

            return toolTip;
        }

        /// <summary>
        /// This method is used by the filter all button to toggle the state of the button, it also unchecks or checks
        /// all of the other filter values based on the current state of the all filter button
        /// </summary>
        private void SetAllFilterActive()
        {
            this.IsAllFilterActive = !this.IsAllFilterActive;

            foreach (var filter in this.CompletionTypeFilters)
            {
                // Turning All on disables every type filter, and turning it off enables all of
                // them.
                filter.Enabled = !this.IsAllFilterActive;
            }
        }

        /// <summary>
        /// This method is used by the filter feature button to toggle the state of the button
        /// </summary>
        private void SetIsFeatureFilterActive()
        {
            this.IsFeatureFilterActive = !this.IsFeatureFilterActive;
            this.CompletionsCollectionView.Refresh();
        }

        /// <summary>
        /// This method is used by the filter extension button to toggle the state of the button
        /// </summary>
        private void SetIsExtensionFilterActive()
        {
            this.IsExtensionFilterActive = !this.IsExtensionFilterActive;
            this.CompletionsCollectionView.Refresh();
        }

        #region Delegates

        /// <summary>
        /// ScrollEventHandler delegate
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public delegate void ScrollEventHandler(object sender, EventArgs args);

        /// <summary>
        /// ToolTipEventHandler delegate
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public delegate void ToolTipEventHandler(object sender, EventArgs args);

        #endregion
    }
}
