/*
 * Stores a PIN for a user, persisted with an integer Id through PersistentObject; both properties
 * are plain virtual accessors over their fields.
 */
using System.ComponentModel;
using Galroza.Util;

namespace Galroza.Data.Domain
{
    public class PinAuth : PersistentObject<int>, INotifyPropertyChanged
    {
        private User _user;
        private string _pin;

        public virtual User User
        {
            get => _user;
            set => _user = value;
        }
        public virtual string Pin
        {
            get => _pin;
            set => _pin = value;
        }
        public virtual event PropertyChangedEventHandler PropertyChanged;
    }
}
