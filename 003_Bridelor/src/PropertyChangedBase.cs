using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Bridelor
{
    /// <summary>
    /// Base of the observable model classes (Fluid, Plate, Well, Protocol, RunUX ...).
    /// </summary>
    public class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
