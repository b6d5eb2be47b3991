using System;
using System.ComponentModel;

namespace Galroza.Data.Domain
{
    /// <summary>
    /// Members are virtual so NHibernate can proxy this class. UserMap persists only some of these
    /// properties.
    /// </summary>
    public class User : PersistentObject<int>, INotifyPropertyChanged
    {
        /// <summary>
        /// Both dates start at local construction time. ModifyDate is the mapped version column, so
        /// NHibernate maintains it on save.
        /// </summary>
        private DateTime _createDate = DateTime.Now;
        private DateTime _modifyDate = DateTime.Now;
        private DateTime _birthDate;
        private string _clientId; // used to be Username in DB, now "ClientId" (used to be called a "username" or "practitioner id")
        private int _height;
        private bool _waiver;
        private string _gender;
        private string _firstName;
        private string _lastName;
        private string _cloudId;
        private DateTime _lastPastUserDataUpdate;
        private DateTime _onlineMatchDate;
        private string _tokenCode;
        private DateTime _lastDataDownloaded;
        private bool _deleted;

        public virtual DateTime CreateDate
        {
            get => _createDate;
            set => _createDate = value;
        }

        /// <summary>
        /// Setting this by hand on a loaded user changes the version value that the next update
        /// checks against.
        /// </summary>
        public virtual DateTime ModifyDate // Modify Timestamp
        {
            get => _modifyDate;
            set => _modifyDate = value;
        }

        /// <summary>
        /// Reads as DateTime.MinValue until it is set.
        /// </summary>
        public virtual DateTime BirthDate
        {
            get => _birthDate;
            set => _birthDate = value;
        }

        /// <summary>
        /// The "username" used to be called the "practitioner id." It is now the "client ID" since (sometimes) the client will login to their own system
        /// post-session (at their machine, at their home, or whatever). In that case, the client is logging in to is their own data.
        /// </summary>
        public virtual string ClientId
        {
            get => _clientId;
            set => _clientId = value;
        }

        /// <summary>
        /// When this is null or empty, DisplayName falls back to the client id, for example "Client
        /// #42". Name then starts with a space.
        /// </summary>
        public virtual string FirstName
        {
            get => _firstName;
            set => _firstName = value;
        }

        public virtual string LastName
        {
            get => _lastName;
            set => _lastName = value;
        }

        /// <summary>
        /// Only use for display purposes (not searching, linq expressions, or persisting)
        /// </summary>
        public virtual string Name => _firstName + " " + _lastName;

        /// <summary>
        /// Only use for display purposes : If _firstName is not empty then use that, otherwise use the practitioner id
        /// </summary>
        public virtual string DisplayName => string.IsNullOrEmpty(_firstName) ? "Client #" + ClientId : Name;

        public virtual int Height
        {
            get => _height;
            set => _height = value;
        }

        public virtual bool Waiver
        {
            get => _waiver;
            set => _waiver = value;
        }

        /// <summary>
        /// Mapped with a length of 1, so only a single character fits.
        /// </summary>
        public virtual string Gender
        {
            get => _gender;
            set => _gender = value;
        }

        public virtual string CloudId
        {
            get => _cloudId;
            set => _cloudId = value;
        }

        public virtual DateTime LastPastUserDataUpdate
        {
            get => _lastPastUserDataUpdate;
            set => _lastPastUserDataUpdate = value;
        }

        public virtual DateTime OnlineMatchDate
        {
            get => _onlineMatchDate;
            set => _onlineMatchDate = value;
        }
        public virtual string TokenCode
        {
            get => _tokenCode;
            set => _tokenCode = value;
        }

        public virtual DateTime LastDataDownloaded
        {
            get => _lastDataDownloaded;
            set => _lastDataDownloaded = value;
        }

        public virtual bool Deleted
        {
            get => _deleted;
            set => _deleted = value;
        }

        public virtual event PropertyChangedEventHandler PropertyChanged;
    }
}
