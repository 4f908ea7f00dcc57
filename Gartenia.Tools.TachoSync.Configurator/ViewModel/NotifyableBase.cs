/*
 * Base class for bindable objects: NotifyPropertyChanged raises PropertyChanged using the calling
 * member's name unless a name is given. VerifyPropertyName looks the name up in the property
 * descriptors and discards the result, and because of Conditional("DEBUG") its calls exist only in
 * DEBUG builds.
 */
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.ComponentModel;

namespace Gartenia.Tools.TachoSync.Configurator.ViewModel
{
    public class NotifyableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public void VerifyPropertyName(string propertyName)
        {
            _ = TypeDescriptor.GetProperties(this)[propertyName];
        }

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
