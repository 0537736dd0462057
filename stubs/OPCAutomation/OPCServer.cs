// Stand-in for the OPC Automation wrapper and the OPC DA server behind it (COM components that
// cannot be had here). It serves the address spaces of tags.txt beside it. Not the vendor's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace OPCAutomation
{
    public enum OPCDataSource
    {
        OPCCache = 1,
        OPCDevice = 2,
    }

    public interface IOPCAutoServer
    {
        OPCGroups OPCGroups { get; }
        void Connect(string ProgID, string Node);
        void Disconnect();
        OPCBrowser CreateBrowser();
        object GetOPCServers(string Node);
    }

    /// <summary>
    /// One server's tags: each tag name with its element type, and the value of each item, an item
    /// being a scalar tag or one element "Tag[i][j]" of an array tag.
    /// </summary>
    class AddressSpace
    {
        static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>
        {
            { "BOOL", typeof(bool) }, { "SINT", typeof(sbyte) }, { "INT", typeof(short) },
            { "DINT", typeof(int) }, { "REAL", typeof(float) }, { "STRING", typeof(string) },
        };

        /// <summary>
        /// Each server of tags.txt by its ProgID, read once and shared as one server process is.
        /// </summary>
        internal static readonly Dictionary<string, AddressSpace> Servers = Load();

        internal readonly List<string> Tags = new List<string>();
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        readonly Dictionary<string, Type> _itemTypes = new Dictionary<string, Type>();

        static Dictionary<string, AddressSpace> Load()
        {
            var servers = new Dictionary<string, AddressSpace>();
            AddressSpace space = null;
            foreach (var line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tags.txt")).Select(l => l.Trim()))
            {
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("["))
                {
                    servers[line.Trim('[', ']')] = space = new AddressSpace();
                    continue;
                }
                var parts = line.Split(new[] { ' ', '[', ',', ']' }, StringSplitOptions.RemoveEmptyEntries);
                space.AddTag(parts[0], Types[parts[1]], parts.Skip(2).Select(int.Parse).ToArray());
            }
            return servers;
        }

        void AddTag(string name, Type type, int[] bounds)
        {
            Tags.Add(name);
            IEnumerable<string> items = new[] { name };
            foreach (var bound in bounds)
                items = items.SelectMany(item => Enumerable.Range(0, bound).Select(i => item + "[" + i + "]")).ToList();
            foreach (var item in items)
            {
                _itemTypes[item] = type;
                Values[item] = type == typeof(string) ? (object)string.Empty : Activator.CreateInstance(type);
            }
        }

        internal bool HasItem(string itemId)
        {
            return _itemTypes.ContainsKey(itemId);
        }

        /// <summary>
        /// Stores the value converted to the item's type; a value that does not convert throws.
        /// </summary>
        internal void Write(string itemId, object value)
        {
            lock (Values)
                Values[itemId] = Convert.ChangeType(value, _itemTypes[itemId]);
        }
    }

    public class OPCServer : IOPCAutoServer
    {
        const int CO_E_CLASSSTRING = unchecked((int)0x800401F3);
        const int E_FAIL = unchecked((int)0x80004005);

        internal AddressSpace Space;
        readonly OPCGroups _groups;

        public OPCServer()
        {
            _groups = new OPCGroups(this);
        }

        internal AddressSpace Connected()
        {
            if (Space == null)
                throw new COMException("The server is not connected.", E_FAIL);
            return Space;
        }

        public OPCGroups OPCGroups
        {
            get { return _groups; }
        }

        /// <summary>
        /// Node is ignored in this stub: any node name, null included, leads to the address spaces
        /// of tags.txt, while OPC Automation connects to the server on the node it is given.
        /// </summary>
        public void Connect(string ProgID, string Node)
        {
            AddressSpace space;
            if (ProgID == null || !AddressSpace.Servers.TryGetValue(ProgID, out space))
                throw new COMException("Invalid class string: " + ProgID, CO_E_CLASSSTRING);
            Space = space;
        }

        public void Disconnect()
        {
            Space = null;
            _groups.Groups.Clear();
        }

        public OPCBrowser CreateBrowser()
        {
            return new Browser(Connected());
        }

        /// <summary>
        /// The ProgIDs served on this machine, the only node there is.
        /// </summary>
        public object GetOPCServers(string Node)
        {
            return AddressSpace.Servers.Keys.ToArray();
        }

        /// <summary>
        /// Raises DataChange on each active group that holds the item.
        /// </summary>
        internal void Write(string itemId, object value)
        {
            // DataChange is raised here, on the writing thread and before Write returns, and only
            // for groups of this server object, though the address spaces are shared by every
            // OPCServer. An OPC DA server sends DataChange at the group's update rate and also for
            // changes made by other clients.
            Connected().Write(itemId, value);
            foreach (var group in _groups.Groups.Where(g => g.IsActive))
            {
                Array handles = group.Items.ItemList.Where(i => i.ItemID == itemId).Select(i => i.ClientHandle).ToArray();
                if (handles.Length == 0)
                    continue;
                Array values = Enumerable.Repeat(Space.Values[itemId], handles.Length).ToArray();
                Array qualities = Enumerable.Repeat((short)192, handles.Length).ToArray();
                Array timeStamps = Enumerable.Repeat(DateTime.Now, handles.Length).ToArray();
                group.RaiseDataChange(handles.Length, handles, values, qualities, timeStamps);
            }
        }
    }

    public class OPCGroups : IEnumerable
    {
        readonly OPCServer _server;
        internal readonly List<OPCGroup> Groups = new List<OPCGroup>();

        internal OPCGroups(OPCServer server)
        {
            _server = server;
        }

        public bool DefaultGroupIsActive { get; set; }
        /// <summary>
        /// This value is only stored, and no group reads it, so every write raises DataChange
        /// however small the change. An OPC DA server leaves out analog changes smaller than the
        /// deadband.
        /// </summary>
        public float DefaultGroupDeadband { get; set; }

        public OPCGroup Add(string Name)
        {
            _server.Connected();
            if (Groups.Any(g => g.Name == Name))
                throw new COMException("A group named " + Name + " exists.", unchecked((int)0xC004000C));
            var group = new OPCGroup(_server, Name) { IsActive = DefaultGroupIsActive };
            Groups.Add(group);
            return group;
        }

        public IEnumerator GetEnumerator()
        {
            return Groups.GetEnumerator();
        }
    }

    public class OPCGroup
    {
        static int _transactionId;

        internal readonly Items Items;

        internal OPCGroup(OPCServer server, string name)
        {
            Name = name;
            Items = new Items(server);
        }

        public string Name { get; set; }
        public bool IsActive { get; set; }

        public OPCItems OPCItems
        {
            get { return Items; }
        }

        public event DIOPCGroupEvent_DataChangeEventHandler DataChange;

        internal void RaiseDataChange(int count, Array handles, Array values, Array qualities, Array timeStamps)
        {
            var handler = DataChange;
            if (handler != null)
                handler(++_transactionId, count, ref handles, ref values, ref qualities, ref timeStamps);
        }
    }

    class Items : OPCItems
    {
        static int _serverHandleCounter;

        readonly OPCServer _server;
        internal readonly List<Item> ItemList = new List<Item>();

        internal Items(OPCServer server)
        {
            _server = server;
        }

        public string DefaultAccessPath { get; set; }

        /// <summary>
        /// With DefaultAccessPath set, the item is looked up under that topic.
        /// </summary>
        public OPCItem AddItem(string ItemID, int ClientHandle)
        {
            var itemId = string.IsNullOrEmpty(DefaultAccessPath) ? ItemID : DefaultAccessPath + "." + ItemID;
            if (!_server.Connected().HasItem(itemId))
                throw new COMException("The item ID " + itemId + " is not in the server address space.", unchecked((int)0xC0040007));
            var item = new Item(_server, itemId, ++_serverHandleCounter, ClientHandle);
            ItemList.Add(item);
            return item;
        }

        public OPCItem GetOPCItem(int ServerHandle)
        {
            var item = ItemList.FirstOrDefault(i => i.ServerHandle == ServerHandle);
            if (item == null)
                throw new COMException("Invalid server handle.", unchecked((int)0xC0040001));
            return item;
        }

        public IEnumerator GetEnumerator()
        {
            return ItemList.GetEnumerator();
        }
    }

    class Item : OPCItem
    {
        readonly OPCServer _server;

        internal Item(OPCServer server, string itemId, int serverHandle, int clientHandle)
        {
            _server = server;
            ItemID = itemId;
            ServerHandle = serverHandle;
            ClientHandle = clientHandle;
        }

        internal string ItemID { get; private set; }
        internal int ClientHandle { get; private set; }
        public int ServerHandle { get; private set; }

        public void Read(short Source, out object Value, out object Quality, out object TimeStamp)
        {
            // Source is ignored in this stub. Cache and device reads alike return the stored value
            // with the fixed quality 192 and the current time, while OPC Automation goes to the
            // device only when OPCDevice is asked for.
            var space = _server.Connected();
            lock (space.Values)
                Value = space.Values[ItemID];
            Quality = (short)192;
            TimeStamp = DateTime.Now;
        }

        public void Write(object Value)
        {
            _server.Write(ItemID, Value);
        }
    }

    /// <summary>
    /// Walks the dotted tag names as a tree: the parts before the last dot are branches, a root
    /// branch being a topic, and the tags are its leaves.
    /// </summary>
    class Browser : OPCBrowser
    {
        readonly AddressSpace _space;
        string _position = string.Empty;
        List<string> _list = new List<string>();

        internal Browser(AddressSpace space)
        {
            _space = space;
        }

        /// <summary>
        /// 1: hierarchical.
        /// </summary>
        public int Organization
        {
            get { return 1; }
        }

        public string CurrentPosition
        {
            get { return _position; }
        }

        public int Count
        {
            get { return _list.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        public string Item(object ItemSpecifier)
        {
            return _list[Convert.ToInt32(ItemSpecifier) - 1];
        }

        /// <summary>
        /// The tag names below the current position, without it.
        /// </summary>
        IEnumerable<string> Below()
        {
            var prefix = _position.Length == 0 ? string.Empty : _position + ".";
            return _space.Tags.Where(t => t.StartsWith(prefix)).Select(t => t.Substring(prefix.Length));
        }

        public void ShowBranches()
        {
            _list = Below().Where(t => t.Contains('.')).Select(t => t.Split('.')[0]).Distinct().ToList();
        }

        /// <summary>
        /// Flat lists every tag below the current position by its full name; otherwise the tags at
        /// the position by their own names.
        /// </summary>
        public void ShowLeafs(object Flat)
        {
            var prefix = _position.Length == 0 ? string.Empty : _position + ".";
            _list = Flat is bool && (bool)Flat
                ? Below().Select(t => prefix + t).ToList()
                : Below().Where(t => !t.Contains('.')).ToList();
        }

        public void MoveToRoot()
        {
            _position = string.Empty;
        }

        public void MoveDown(string Branch)
        {
            if (!Below().Any(t => t.StartsWith(Branch + ".")))
                throw new COMException("No branch " + Branch + " at " + _position + ".", unchecked((int)0x80070057));
            _position = _position.Length == 0 ? Branch : _position + "." + Branch;
        }
    }
}
