/*
 * Filter entry with a name, an icon and an enabled flag, where every setter stores its value
 * through SetAndRaise of the NotificationObject base.
 */
using System.Windows.Media;

namespace BrariTro.Common
{
    public class ContextFilter : NotificationObject
    {
        private bool m_enabled;
        private string m_contextFilterName;
        private ImageSource m_icon;

        public string ContextFilterName 
        { 
            get => m_contextFilterName;
            set => SetAndRaise(ref m_contextFilterName, value);
        }

        public ImageSource Icon 
        { 
            get => m_icon;
            set => SetAndRaise(ref m_icon, value);
        }

        public bool Enabled 
        { 
            get => m_enabled; 
            set => SetAndRaise(ref m_enabled, value);
        }

        public ContextFilter(string contextFilter, ImageSource icon, bool enabled)
        {
            ContextFilterName = contextFilter;
            // A null icon is not assigned, so Icon keeps its default null without a SetAndRaise
            // call.
            if (icon != null)
                Icon = icon;
            Enabled = enabled;
        }
    }
}
