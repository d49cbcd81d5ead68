// Stand-in for the phone system's configuration API (namespace TCX.Configuration): it plays the
// server's part for the example and the tests. It keeps the saved objects, statistics and
// parameters, hands out copies of them, and tells its subscribers what was inserted, updated or
// deleted, as the server does.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TCX.Configuration
{
    public delegate void NotificationEventHandler(object sender, NotificationEventArgs e);

    public class NotificationEventArgs : EventArgs
    {
        public NotificationEventArgs(object confObject, string entityName)
        {
            ConfObject = confObject;
            EntityName = entityName;
        }

        public object ConfObject { get; }
        public string EntityName { get; }
    }

    public class PhoneSystem
    {
        readonly object _lock = new object();
        readonly Dictionary<int, DN> _dns = new Dictionary<int, DN>();
        readonly Dictionary<string, Statistics> _statistics = new Dictionary<string, Statistics>();
        readonly Dictionary<string, Parameter> _parameters = new Dictionary<string, Parameter>();

        public static PhoneSystem Root { get; } = new PhoneSystem();

        public event NotificationEventHandler Inserted;
        public event NotificationEventHandler Updated;
        public event NotificationEventHandler Deleted;

        public Parameter GetParameterByName(string name)
        {
            lock (_lock)
                return _parameters.TryGetValue(name, out Parameter prm) ? prm : null;
        }

        public Statistics[] InitializeStatistics()
        {
            lock (_lock)
                return _statistics.Values.Select(s => s.Copy()).ToArray();
        }

        /// <summary>
        /// The statistic of that name as last published, or an empty one when none was.
        /// </summary>
        public Statistics CreateStatistics(string name)
        {
            lock (_lock)
                return _statistics.TryGetValue(name, out Statistics stat) ? stat.Copy() : new Statistics(name);
        }

        /// <summary>
        /// One tenant, which holds every saved queue.
        /// </summary>
        public Tenant[] GetTenants() => new[] { new Tenant() };

        public DN GetDNByNumber(string number)
        {
            lock (_lock)
                return _dns.Values.FirstOrDefault(dn => dn.Number == number)?.Copy();
        }

        internal DN Find(int id)
        {
            lock (_lock)
                return _dns.TryGetValue(id, out DN dn) ? dn.Copy() : null;
        }

        internal Queue[] QueuesWhere(Func<Queue, bool> test)
        {
            lock (_lock)
                return _dns.Values.OfType<Queue>().Where(test).Select(q => (Queue)q.Copy()).ToArray();
        }

        /// <summary>
        /// A queue whose members changed also changes those extensions, so each of them is sent as
        /// updated after the queue.
        /// </summary>
        internal void Save(DN dn)
        {
            var changedMembers = new HashSet<int>((Find(dn.ID) as Queue)?.MemberIDs ?? new int[0]);
            Keep(_dns, dn.ID, dn.Copy(), dn.Copy());
            if (dn is Queue queue)
            {
                changedMembers.SymmetricExceptWith(queue.MemberIDs);
                foreach (DN member in changedMembers.Select(Find).OfType<Extension>())
                    Raise(Updated, member);
            }
        }

        internal void Delete(DN dn)
        {
            bool removed;
            lock (_lock)
                removed = _dns.Remove(dn.ID);
            if (removed)
                Raise(Deleted, dn.Copy());
        }

        internal void Publish(Statistics stat) => Keep(_statistics, stat.GetName(), stat.Copy(), stat.Copy());

        internal void Save(Parameter prm) => Keep(_parameters, prm.Name, prm, prm);

        void Keep<TKey, T>(Dictionary<TKey, T> store, TKey key, T kept, object sent)
        {
            NotificationEventHandler handler;
            lock (_lock)
            {
                handler = store.ContainsKey(key) ? Updated : Inserted;
                store[key] = kept;
            }
            Raise(handler, sent);
        }

        void Raise(NotificationEventHandler handler, object confObject)
        {
            handler?.Invoke(this, new NotificationEventArgs(confObject, confObject.GetType().Name.ToUpperInvariant()));
        }
    }

    public class Tenant
    {
        public Queue[] GetQueues() => PhoneSystem.Root.QueuesWhere(q => true);
    }

    public class Parameter
    {
        public Parameter(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }

        public void Save() => PhoneSystem.Root.Save(this);
    }

    public class Statistics
    {
        readonly string _name;

        public Statistics(string name)
        {
            _name = name;
        }

        public string GetName() => _name;

        public Dictionary<string, string> Content { get; private set; } = new Dictionary<string, string>();

        /// <summary>
        /// Sends the content to every subscriber: inserted the first time, updated after.
        /// </summary>
        public void Publish() => PhoneSystem.Root.Publish(this);

        internal Statistics Copy() => new Statistics(_name) { Content = new Dictionary<string, string>(Content) };
    }
}
