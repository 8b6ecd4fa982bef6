using System.Windows.Controls;

namespace BrariTro.Intellisense.View
{
    /// <summary>
    /// Tooltip beside the completion list; its DataContext is a CustomToolTipViewModel.
    /// </summary>
    public partial class CustomToolTip : ToolTip
    {
        public CustomToolTip()
        {
            InitializeComponent();
        }
    }
}
