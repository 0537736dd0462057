/*
 * Plain data holders: Handles pairs a server handle and a client handle, both defaulting to zero,
 * and Item adds a name and an optional value.
 */
namespace TORNERIA.OPC
{
    public class Handles
    {
        public Handles(int hServer = 0, int hClient = 0)
        {
            this.ServerHandle = hServer;
            this.ClientHandle = hClient;
        }

        public int ServerHandle { get; set; }
        public int ClientHandle { get; set; }
    }

    public class Item : Handles
    {
        public Item(string name, int hServer, int hClient, object val = null) : base(hServer, hClient)
        {
            this.Name = name;
            this.Value = val;
        }

        public string Name { get; set; }
        public object Value { get; set; }
    }
}
