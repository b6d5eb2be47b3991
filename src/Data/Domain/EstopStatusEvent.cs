/*
 * A persisted emergency-stop status record for a machine, holding plain get/set properties that
 * Json.NET serializes under the names given in the JsonProperty attributes. Several JSON names
 * differ from the C# names: CloudId goes out as uuid, DateCreated as lastLocalUpdate and
 * DateSynced as lastOnlineUpdate. The setters only store the value, and nothing in this class
 * raises PropertyChanged. Every member is virtual, so a subclass or proxy can override it.
 */
using Galroza.Services.ForceCell.Model;
using Newtonsoft.Json;
using System;
using System.ComponentModel;

namespace Galroza.Data.Domain
{
    public class EstopStatusEvent : PersistentObject<int>, INotifyPropertyChanged
    {
        #region Fields

        private string _cloudId;
        private string _machineGuid;
        private DateTime _dateCreated;
        private DateTime _dateSynced;
        private EstopStatus _status;
        private string _context;

        #endregion // Fields

        #region Public Properties

        /// <summary>
        /// This is written to JSON as uuid and is kept separate from whatever key the
        /// PersistentObject&lt;int&gt; base holds.
        /// </summary>
        [JsonProperty("uuid")]
        public virtual string CloudId
        {
            get
            {
                return _cloudId;
            }
            set
            {
                _cloudId = value;
            }
        }

        [JsonProperty("machineGuid")]
        public virtual string MachineGuid
        {
            get
            {
                return _machineGuid;
            }
            set
            {
                _machineGuid = value;
            }
        }

        [JsonProperty("lastLocalUpdate")]
        public virtual DateTime DateCreated
        {
            get
            {
                return _dateCreated;
            }
            set
            {
                _dateCreated = value;
            }
        }

        /// <summary>
        /// DateTime is not nullable, so a record that is never synced holds default(DateTime)
        /// unless a value is assigned.
        /// </summary>
        [JsonProperty("lastOnlineUpdate")]
        public virtual DateTime DateSynced
        {
            get
            {
                return _dateSynced;
            }
            set
            {
                _dateSynced = value;
            }
        }

        [JsonProperty("status")]
        public virtual EstopStatus Status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
            }
        }

        [JsonProperty("context")]
        public virtual string Context
        {
            get
            {
                return _context;
            }
            set
            {
                _context = value;
            }
        }

        #endregion // Public Properties
        
        public virtual event PropertyChangedEventHandler PropertyChanged;
    }
}
