/*
 * Holds the current license code in a property that raises PropertyChanged on every assignment.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Galroza.Config
{
    public interface ILicenseCodeStatus : INotifyPropertyChanged
    {
        string LicenseCode { get; set; }
    }

    public class LicenseCodeStatus : ILicenseCodeStatus
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private string _licenseCode;

        public string LicenseCode
        {
            get => _licenseCode;
            set
            {
                // The event fires even when the new value equals the old one.
                _licenseCode = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// CallerMemberName fills in "LicenseCode" when this is called from the setter.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName]string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
