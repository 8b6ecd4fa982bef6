using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrariTro.Common
{
    /// <summary>
    /// Base for settings objects whose properties notify bound screen elements through SetAndRaise.
    /// </summary>
    public class NotificationObject : INotifyPropertyChanged
    {
        #region Public Events

        /// <summary>
        /// Property Changed
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Public Methods

        /// <summary>
        /// Set and Raise
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="field"></param>
        /// <param name="value"></param>
        /// <param name="callerMemberName"></param>
        public void SetAndRaise<T>(ref T field, T value, [CallerMemberName]string callerMemberName = null)
        {
            // The field is always assigned and the event always raised, even when the value is
            // unchanged, so listeners may refresh needlessly.
            field = value;
            RaisePropertyChanged(callerMemberName);
        }

        /// <summary>
        /// Raise Property Changed
        /// </summary>
        /// <param name="propertyName"></param>
        public void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
