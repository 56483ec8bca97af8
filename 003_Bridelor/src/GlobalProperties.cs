/*
 * Observable settings holder. MoreFluidInfo raises a change notification on every set, even when
 * the value is unchanged, while Features is a plain field that Globals fills and searches.
 */
using Humanizer;
using System.Collections.Generic;

namespace Bridelor
{
    public class GlobalProperties : PropertyChangedBase
    {
        bool _MoreFluidInfo;
        /// <summary>
        /// Increase or decrease fluid list detail
        /// </summary>
        public bool MoreFluidInfo
        {
            get
            {
                return _MoreFluidInfo;
            }
            set
            {
                _MoreFluidInfo = value;
                OnPropertyChanged("MoreFluidInfo");
            }
        }

        public List<Feature> Features = new List<Feature> { };
  
    }
}
