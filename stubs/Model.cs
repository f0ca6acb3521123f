// Stand-in for the WAF library's Model (System.Waf.Core), which no registry here serves: the change
// notification that CanonLiveViewCamera raises, and nothing more.
using System.ComponentModel;

namespace System.Waf.Foundation
{
    public abstract class Model : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
