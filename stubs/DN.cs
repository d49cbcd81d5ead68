// Stand-in for the phone system's directory numbers (namespace TCX.Configuration): queues and
// extensions. Each object has an ID for life; every copy of it hashes to that ID.
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TCX.Configuration
{
    public enum QueueStatusType
    {
        LoggedIn,
        LoggedOut
    }

    public enum PropertyType
    {
        HiddenFromUI
    }

    public class DN
    {
        static int s_lastID;

        public DN()
        {
            ID = Interlocked.Increment(ref s_lastID);
        }

        internal int ID { get; }

        public string Number { get; set; }

        /// <summary>
        /// The saved queues that list this DN among their members.
        /// </summary>
        public Queue[] GetQueues() => PhoneSystem.Root.QueuesWhere(q => q.MemberIDs.Contains(ID));

        public void Save() => PhoneSystem.Root.Save(this);

        public void Delete() => PhoneSystem.Root.Delete(this);

        internal virtual DN Copy() => (DN)MemberwiseClone();

        public override int GetHashCode() => ID;

        public override string ToString() => Number;
    }

    public class Queue : DN
    {
        internal int[] MemberIDs { get; private set; } = new int[0];

        /// <summary>
        /// The members as they are saved now; a member that was deleted is left out.
        /// </summary>
        public DN[] Members
        {
            get => MemberIDs.Select(PhoneSystem.Root.Find).Where(dn => dn != null).ToArray();
            set => MemberIDs = value.Select(dn => dn.ID).ToArray();
        }
    }

    public class Extension : DN
    {
        Dictionary<string, DNProperty> _properties = new Dictionary<string, DNProperty>();

        public QueueStatusType QueueStatus { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public Profile CurrentProfile { get; set; }

        public DNProperty GetPropertyByName(string name) => _properties.TryGetValue(name, out DNProperty prop) ? prop : null;

        public void SetProperty(string name, string value, PropertyType type, string description)
        {
            _properties[name] = new DNProperty(name, value);
        }

        public void DeleteProperty(string name) => _properties.Remove(name);

        /// <summary>
        /// Drops the unsaved changes: the extension is read again as it is saved.
        /// </summary>
        public void Refresh()
        {
            if (PhoneSystem.Root.Find(ID) is Extension saved)
            {
                Number = saved.Number;
                QueueStatus = saved.QueueStatus;
                FirstName = saved.FirstName;
                LastName = saved.LastName;
                CurrentProfile = saved.CurrentProfile;
                _properties = saved._properties;
            }
        }

        internal override DN Copy()
        {
            var copy = (Extension)base.Copy();
            copy._properties = new Dictionary<string, DNProperty>(_properties);
            return copy;
        }
    }

    public class DNProperty
    {
        public DNProperty(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }
    }

    /// <summary>
    /// The extension's current forwarding profile.
    /// </summary>
    public class Profile
    {
        public string Name { get; set; }
        public ForwardingRule[] ForwardingRules { get; set; } = new ForwardingRule[0];
    }

    public class ForwardingRule
    {
        public Destination Forward { get; set; }
    }

    public class Destination
    {
        public string External { get; set; }
    }
}
