/*
 * Completion popup that binds an IntellisensePresenterControlViewModel built from the session and
 * hands the editor's navigation keys to it. The editor calls ExecuteKeyboardCommand, which moves
 * the view model's current item. The view model then raises ScrollEvent or ToolTipEvent, and the
 * control answers by scrolling the list or positioning the shared tooltip. Mouse-enter on an item
 * also places the tooltip, and a double click commits the session. When the session's Dismissed
 * event fires, the tooltip is closed.
 */
using BrariTro.Intellisense.ViewModel;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Adornments;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrariTro.Intellisense.View
{
    /// <summary>
    /// The completion popup; it presents an IntellisensePresenterControlViewModel and moves its
    /// selection on the navigation keys.
    /// </summary>
    public partial class IntellisensePresenterControl : UserControl, IPopupIntellisensePresenter, IIntellisenseCommandTarget
    {
        /// <summary>
        /// Number of items PageUp and PageDown move by
        /// </summary>
        private const int PageSize = 10;

        /// <summary>
        /// Supplies the presentation span through SelectedCompletionSet and the Dismissed event,
        /// and is committed on double click.
        /// </summary>
        private readonly ICompletionSession m_session;
        private readonly IntellisensePresenterControlViewModel m_viewModel;
        /// <summary>
        /// A single tooltip instance is reused for every item. Its DataContext is cast to
        /// CustomToolTipViewModel when the session is dismissed, so the resource must carry one.
        /// </summary>
        private readonly CustomToolTip m_toolTip;

        public IntellisensePresenterControl(ICompletionSession session)
        {
            // Loads the XAML first, because CompletionsListView and the resources that
            // FindResource searches exist only after this call. FindResource throws if
            // "CustomToolTip" is not found.
            InitializeComponent();

            m_session = session;
            m_viewModel = new IntellisensePresenterControlViewModel(session);
            DataContext = m_viewModel;
            m_toolTip = (CustomToolTip)FindResource("CustomToolTip");

            m_viewModel.ScrollEvent += ViewModel_ScrollEvent;
            m_viewModel.ToolTipEvent += ViewModel_ToolTipEvent;
            m_session.Dismissed += Session_Dismissed;
        }

        public UIElement SurfaceElement => this;

        /// <summary>
        /// Null when no completion set is selected.
        /// </summary>
        public ITrackingSpan PresentationSpan => m_session.SelectedCompletionSet?.ApplicableTo;

        public PopupStyles PopupStyles => PopupStyles.PositionClosest;

        public string SpaceReservationManagerName => "completion";

        public IIntellisenseSession Session => m_session;

        /// <summary>
        /// These accessors discard every subscription, so this control never raises a change
        /// notification.
        /// </summary>
        public event EventHandler SurfaceElementChanged { add { } remove { } }

        public event EventHandler PresentationSpanChanged { add { } remove { } }

        public event EventHandler<ValueChangedEventArgs<PopupStyles>> PopupStylesChanged { add { } remove { } }

        /// <summary>
        /// Returns true only for the six navigation keys, which tells the editor the key is
        /// consumed. For example, PageDown asks the view model to move by +10; any clamping at the
        /// list ends is left to MoveCurrentByIdx.
        /// </summary>
        public bool ExecuteKeyboardCommand(IntellisenseKeyboardCommand command)
        {
            switch (command)
            {
                case IntellisenseKeyboardCommand.Up:
                    m_viewModel.MoveCurrentByIdx(-1);
                    return true;
                case IntellisenseKeyboardCommand.Down:
                    m_viewModel.MoveCurrentByIdx(1);
                    return true;
                case IntellisenseKeyboardCommand.PageUp:
                    m_viewModel.MoveCurrentByIdx(-PageSize);
                    return true;
                case IntellisenseKeyboardCommand.PageDown:
                    m_viewModel.MoveCurrentByIdx(PageSize);
                    return true;
                case IntellisenseKeyboardCommand.TopLine:
                    m_viewModel.MoveCurrentToFirst();
                    return true;
                case IntellisenseKeyboardCommand.BottomLine:
                    m_viewModel.MoveCurrentToLast();
                    return true;
                default:
                    // Enter, Escape and the rest are handled by the CompletionCommandHandler.
                    return false;
            }
        }

        /// <summary>
        /// ScrollIntoView needs an item, so nothing happens while the list has no selection.
        /// </summary>
        private void ViewModel_ScrollEvent(object sender, EventArgs args)
        {
            if (CompletionsListView.SelectedItem != null)
            {
                CompletionsListView.ScrollIntoView(CompletionsListView.SelectedItem);
            }
        }

        /// <summary>
        /// Passes the event's sender through, so SetToolTip receives whatever object raised
        /// ToolTipEvent.
        /// </summary>
        private void ViewModel_ToolTipEvent(object sender, EventArgs args)
        {
            m_viewModel.SetToolTip(m_toolTip, sender, CompletionsListView);
        }

        /// <summary>
        /// Closes the tooltip through its view model so it does not stay on screen after the popup
        /// is gone.
        /// </summary>
        private void Session_Dismissed(object sender, EventArgs args)
        {
            ((CustomToolTipViewModel)m_toolTip.DataContext).IsOpen = false;
        }

        /// <summary>
        /// Here the sender is the item element under the mouse, so the tooltip follows the hovered
        /// item rather than the selection.
        /// </summary>
        private void CompletionItem_MouseEnter(object sender, MouseEventArgs e)
        {
            m_viewModel.SetToolTip(m_toolTip, sender, CompletionsListView);
        }

        private void CompletionsListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Commits the session's current selection, the same result that committing from the
            // keyboard would give.
            m_session.Commit();
        }
    }
}
