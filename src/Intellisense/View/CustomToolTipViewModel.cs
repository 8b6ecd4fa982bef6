using BrariTro.Common;
using System.Windows;

namespace BrariTro.Intellisense.View
{
    /// <summary>
    /// Backs the CustomToolTip; the view model of the presenter sets its text, target and state.
    /// </summary>
    public class CustomToolTipViewModel : NotificationObject
    {
        private string m_toolTipText;
        private UIElement m_placementTarget;
        private bool m_isOpen;

        public string ToolTipText
        {
            get => m_toolTipText;
            set => SetAndRaise(ref m_toolTipText, value);
        }

        public UIElement PlacementTarget
        {
            get => m_placementTarget;
            set => SetAndRaise(ref m_placementTarget, value);
        }

        public bool IsOpen
        {
            get => m_isOpen;
            set => SetAndRaise(ref m_isOpen, value);
        }
    }
}
