using System;
using System.Windows.Media;

namespace BrariTro.Common
{
    public class CompletionTypeFilter : NotificationObject
    {
        #region Private Fields
        
        private string m_completionFilterType;
        private ImageSource m_icon;
        private bool m_enabled;

        #endregion
      
        /*##########################################
          #                Properties              #
          ##########################################*/
        #region Properties

        /// <summary>
        /// Completion Type
        /// </summary>
        public string CompletionFilterType
        {
            get { return m_completionFilterType; }
            private set { SetAndRaise(ref m_completionFilterType, value); }
        }

        /// <summary>
        /// Icon
        /// </summary>
        public ImageSource Icon
        {
            get { return m_icon; }
            private set { SetAndRaise(ref m_icon, value); }
        }

        /// <summary>
        /// Enabled
        /// </summary>
        public bool Enabled
        {
            get { return m_enabled; }
            set { SetAndRaise(ref m_enabled, value); }
        }

        #endregion

        #region Constructors

        public CompletionTypeFilter(string completionFilterType, ImageSource icon, bool enabled)
        {
            CompletionFilterType = completionFilterType;
            if (icon != null)
            {
                Icon = icon;
            }
            Enabled = enabled;
        }

        #endregion
    }
}
