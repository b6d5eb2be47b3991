/*
 * Holds the latest LicenseUpdate for data binding and raises a change notification for each
 * derived property whenever it is replaced. Before the first update it reads as Invalid with
 * OtherCryptoLicenseFail and empty details.
 */
using Galroza.Util;

namespace Galroza.Services.Licensing
{
    public class LicenseStatus : BindableBase
    {
        private LicenseUpdate _update;
        private bool _closedAlready;

        public LicenseValidity Validity => _update?.Validity ?? LicenseValidity.Invalid;

        public LicenseFailReason FailureReason => _update?.FailureReason ?? LicenseFailReason.OtherCryptoLicenseFail;

        public string Details => _update?.Details ?? string.Empty;

        public void UpdateStatus(LicenseUpdate update)
        {
            _update = update;
            NotifyPropertyChanged(nameof(Validity));
            NotifyPropertyChanged(nameof(Details));
            NotifyPropertyChanged(nameof(FailureReason));
            
        }

        /// <summary>
        /// ClosedAlready is separate from the license update and raises only its own change
        /// notification.
        /// </summary>
        public bool ClosedAlready
        {
            get => _closedAlready;
            set
            {
                _closedAlready = value;
                NotifyPropertyChanged(nameof(ClosedAlready));
            }
        }
    }
}
